/*
 * Exception that keeps its text in its own Msg property; the base Message is not set from it.
 */
using System;
namespace Figure_JalnoVia.SELTERIO.FigureCloud
{
	[System.Runtime.InteropServices.ComVisible(false)]
	public class SELTERIOException : System.Exception
	{
		private string _msg;
		public string Msg
		{
			get
			{
				return _msg;
			}
			set
			{
				_msg = value;
			}
		}
		public SELTERIOException(string msg)
		{
			_msg = msg;
		}
	}
}
