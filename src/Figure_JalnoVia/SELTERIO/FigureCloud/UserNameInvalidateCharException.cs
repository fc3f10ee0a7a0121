namespace Figure_JalnoVia.SELTERIO.FigureCloud
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class UserNameInvalidateCharException : SELTERIOException
    {
        public UserNameInvalidateCharException(string value)
            : base("含有非法字符：" + value)
        {
        }
    }
}
