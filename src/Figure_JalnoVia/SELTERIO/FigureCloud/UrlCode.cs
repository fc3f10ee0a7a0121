using System;

namespace Figure_JalnoVia.SELTERIO.FigureCloud
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class UrlCode
    {
        // UTF-8 percent-encoding: Base64's '+', '/' and '=' and non-ASCII names pass a form body or cookie intact.
        public static string URLEncode(string text)
        {
            return Uri.EscapeDataString(text);
        }
    }
}
