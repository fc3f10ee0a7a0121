using System;
using System.IO;
using System.Net;
using System.Text;

namespace Figure_JalnoVia.SELTERIO.FigureCloud.Utils
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class WebUtil
    {
        // Sends postData (a form body, as given) with the cookie; 0 with the reply in backContent,
        // else 4 with the error in errMsg.
        public static int WebMessageEx(string url, string cookie, ref string backContent, ref string errMsg, string method, string postData)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                request.KeepAlive = false;
                request.Headers.Add("Cookie", cookie);
                if (!string.IsNullOrEmpty(postData))
                {
                    byte[] data = Encoding.UTF8.GetBytes(postData);
                    request.ContentType = "application/x-www-form-urlencoded";
                    request.ContentLength = data.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    backContent = reader.ReadToEnd();
                }
                return 0;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return 4;
            }
        }
    }
}
