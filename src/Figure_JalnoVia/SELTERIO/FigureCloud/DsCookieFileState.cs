namespace Figure_JalnoVia.SELTERIO.FigureCloud
{
    public partial class DsCookie
    {
        public enum TDSCookieFileState
        {
            CookieSharedMemoryNotExist = 0,
            CookieSharedMemoryAlreadyExist = 1,
            GetMemoryFileHandleFailed = -2,
            MapMemoryFileHandleFailed = -3
        }
    }
}
