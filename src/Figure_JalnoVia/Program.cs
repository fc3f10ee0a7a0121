using System.IO;

namespace Figure_JalnoVia
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public static class Program
    {
        // The plug-in's temp folder: downloads, thumbnails read by Upload_Aliyun.WriteData, the log.
        public static string tempPath = Path.Combine(Path.GetTempPath(), "Figure_JalnoVia");
    }
}
