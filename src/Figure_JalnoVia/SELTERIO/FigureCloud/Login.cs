/*
 * Logs a user in by POSTing a form to the given URL: the password is RSA-encrypted with the
 * embedded public key, and the MAC address of the first IP-enabled adapter is sent with it. The
 * parsed reply is kept in the static result field. On success, the person, identity and token
 * values are copied into JalnoVia.cookie and saved. On failure, the server's info text is returned
 * through retMsg. The two interface helpers stand apart from this login path.
 */
using System;
using System.IO;
using System.Net;
namespace Figure_JalnoVia.SELTERIO.FigureCloud
{
	[System.Runtime.InteropServices.ComVisible(false)]
	internal class Login : HttpResponse
	{
		/// <summary>
		/// Passing false selects PKCS#1 v1.5 padding, so the UTF-8 bytes must fit within the key
		/// size minus 11 bytes. The ciphertext is Base64-encoded and then URL-encoded so it can
		/// travel as a form field.
		/// </summary>
		public static string Encrypt(string strText, string strPublicKey)
		{
			System.Security.Cryptography.RSACryptoServiceProvider rsa = new System.Security.Cryptography.RSACryptoServiceProvider();
			rsa.FromXmlString(strPublicKey);
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(strText);
			byte[] encrypted = rsa.Encrypt(bytes, false);
			return UrlCode.URLEncode(System.Convert.ToBase64String(encrypted));
		}
		public static string publicKey = "<RSAKeyValue><Modulus>otLYTz+ZWWwadc1hoRy5xJAHF3gVZM+Elv+4K2VnbAmuEFY0/2M2yxPC4/L9l26ziHK5As+AGT6zPZ/Vbe54s8E1C1cqQZIS+HDh2wFmobWxJIFRi5G9yZP6bzvkduKZZX5DnrXqPNhZ0dXwq8fv/lWuopf9FYIM4aQyhHAW5ms=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
		public static ProtocolLogin.Result result;
		public static bool Begin(string url, string user, string pwd, ref string retMsg)
		{
			var managementClass = new System.Management.ManagementClass("Win32_NetworkAdapterConfiguration");
			var instances = managementClass.GetInstances();
			// The loop stops at the first IP-enabled adapter, so userMac holds one address
			// followed by a trailing space. It stays empty if no adapter is enabled.
			string userMac = "";
			foreach (System.Management.ManagementObject managementObject in instances)
			{
				if ((bool)managementObject["IPEnabled"])
				{
					userMac = userMac + managementObject["MacAddress"].ToString() + " ";
					break;
				}
			}
			var encoding = System.Text.Encoding.GetEncoding("utf-8");
			System.Collections.Generic.IDictionary<string, string> dictionary = new System.Collections.Generic.Dictionary<string, string>();
			dictionary.Add("user", user);
			dictionary.Add("pwd", Encrypt(pwd, publicKey));
			dictionary.Add("sys_type", "29");
			dictionary.Add("user_mac", userMac);
			try
			{
				HttpWebResponse httpWebResponse = HttpResponse.CreatePostHttpResponse(url, dictionary, encoding, true, "POST");
				Stream responseStream = httpWebResponse.GetResponseStream();
				var streamReader = new StreamReader(responseStream);
				string reply = streamReader.ReadToEnd();
				// Closed, so that the connection is free for the next attempt.
				httpWebResponse.Close();
				// Each call that gets a reply overwrites result; if an exception is thrown, result
				// keeps the previous value.
				result = ProtocolLogin.Parse(reply);
				if (result.success)
				{
					JalnoVia.cookie.person_id = result.person_id;
					JalnoVia.cookie.person_name = result.person_name;
					JalnoVia.cookie.identity_id = result.identity;
					JalnoVia.cookie.token = result.token;
					JalnoVia.cookie.Save();
					return true;
				}
				retMsg = result.info;
				return false;
			}
			catch (System.Exception ex)
			{
				// Any exception, whether from the network or from parsing, is logged with a
				// timestamp and shown to the user, and retMsg is left unchanged.
				InfoLog.Write(string.Format("{0} {1}", DateTime.Now, ex.Message), false);
				System.Windows.Forms.MessageBox.Show("网络运行不稳定，登录失败，程序将关闭!", "错误");
				return false;
			}
		}
		public static System.Net.NetworkInformation.NetworkInterface[] NetCardInfo()
		{
			return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
		}
		public static System.Collections.Generic.List<string> GetMacByNetworkInterface()
		{
			System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
			System.Net.NetworkInformation.NetworkInterface[] allNetworkInterfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
			foreach (System.Net.NetworkInformation.NetworkInterface networkInterface in allNetworkInterfaces)
			{
				// Each interface adds one entry, even one with an empty address;
				// PhysicalAddress.ToString gives uppercase hex with no separators.
				list.Add(networkInterface.GetPhysicalAddress().ToString());
			}
			return list;
		}
	}
}
