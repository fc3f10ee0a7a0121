using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Figure_JalnoVia.SELTERIO.FigureCloud
{
    [System.Runtime.InteropServices.ComVisible(false)]
    internal class HttpResponse
    {
        // Posts the pairs as a form body; values go as given (callers encode what needs it).
        public static HttpWebResponse CreatePostHttpResponse(string url, IDictionary<string, string> parameters, Encoding requestEncoding, bool keepAlive, string method)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.KeepAlive = keepAlive;
            request.ContentType = "application/x-www-form-urlencoded";
            var body = new StringBuilder();
            foreach (KeyValuePair<string, string> pair in parameters)
            {
                body.Append(body.Length > 0 ? "&" : "").Append(pair.Key).Append('=').Append(pair.Value);
            }
            byte[] data = requestEncoding.GetBytes(body.ToString());
            request.ContentLength = data.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            return (HttpWebResponse)request.GetResponse();
        }
    }
}
