/*
 * Holds a user name and password and checks both against the static regular expressions in the
 * constructor, so an invalid pair throws instead of producing an instance. The property setters do
 * not check again.
 */
using System.Text.RegularExpressions;
namespace Figure_JalnoVia.SELTERIO.FigureCloud
{
	[System.Runtime.InteropServices.ComVisible(false)]
	public class LoginInfo
	{
		/// <summary>
		/// \w+ needs at least one word character, so an empty name fails the match.
		/// </summary>
		public static string regularExpressionUserName = "^\\w+$";
		public static string regularExpressionPWD = "^[0-9a-zA-Z`~!@#$%\\^&*()_+-={}|\\[\\]:\";'<>?,.]{6,20}$";
		private string _userName;
		private string _pwd;
		public string PWD
		{
			get
			{
				return _pwd;
			}
			set
			{
				_pwd = value;
			}
		}
		public string UserName
		{
			get
			{
				return _userName;
			}
			set
			{
				_userName = value;
			}
		}
		public LoginInfo(string userName, string pwd)
		{
			_userName = userName;
			_pwd = pwd;
			if (!Regex.IsMatch(_userName, regularExpressionUserName))
			{
				throw new UserNameInvalidateCharException(_userName);
			}
			if (!Regex.IsMatch(_pwd, regularExpressionPWD))
			{
				throw new UserNameInvalidateCharException(_pwd);
			}
		}
	}
}
