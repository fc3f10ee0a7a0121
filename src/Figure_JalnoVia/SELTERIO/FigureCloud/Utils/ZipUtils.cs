using System.IO;
using System.IO.Compression;
using System.Text;

namespace Figure_JalnoVia.SELTERIO.FigureCloud.Utils
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class ZipUtils
    {
        // Gzip bytes of the UTF-8 text.
        public static byte[] GZipCompressString2(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            using (MemoryStream output = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    gzip.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }
    }
}
