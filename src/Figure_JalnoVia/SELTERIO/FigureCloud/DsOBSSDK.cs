/*
 * Uploads local files to an OBS-style object store over HTTP, but never computes a signature
 * itself: every request first sends its string-to-sign pieces to a server endpoint and uses the
 * signature and time string that come back. Construction fetches the access key id, the bucket
 * list and the bucket domain (BaseURL) from an info endpoint. uploadFile then either sends one
 * signed PUT or, above 1 GiB, runs the multipart sequence: get_uploadID, then uploadPart for each
 * 50 MiB range, then completeUpload with an XML list of part numbers and ETags. Each request
 * carries CookieInfo as a Cookie header when it is set, and failures inside the request steps come
 * back as false, "" or -1 with text in the errMsg ref parameter.
 */
using System;
using System.Text;
using System.Net;
using System.Threading;
using System.Timers;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using System.Security.Cryptography;
using Figure_JalnoVia.SELTERIO.FigureCloud.Utils;
using System.Globalization;

namespace Figure_JalnoVia.SELTERIO.FigureCloud
{
    class DsOBSSDK
    {
        System.Timers.Timer timer1 = new System.Timers.Timer(1000);
        /// <summary>
        /// Sent as the Content-Type header and also written into each string-to-sign verb line, so
        /// the value sent and the value signed are the same string.
        /// </summary>
        string contentType = "application/octet-stream";

        /// <summary>
        /// Endpoint for one signature per request, used by the private get_assign; the constructor
        /// derives it from ossActionBaseURI.
        /// </summary>
        public string OBSSignatureURL {
            get { return _OBSSignatureURL; }
            set { _OBSSignatureURL = value; }
        }
        /// <summary>
        /// Endpoint used only by the public batch overload of get_assign.
        /// </summary>
        public string BatchSignatureURL;
        /// <summary>
        /// get_OSSInfo reads this property, while get_OBSInfo reads the backing field; both use the
        /// same value.
        /// </summary>
        public string ObsInfoURL {
            get { return _obsInfoURL; }
            set { _obsInfoURL = value; }
        }

        private string _OBSSignatureURL = "";

        private string _obsInfoURL = "";


		/// <summary>
		/// Placed before the colon in every Authorization header, in the form "OBS id:signature".
		/// </summary>
		private string _OBSAccessKeyId = "";

        public string OBSAccessKeyId 
        {
            get { return _OBSAccessKeyId; }
            set { _OBSAccessKeyId = value; }
        }

		/// <summary>
		/// Bucket domain that every upload URI is built on; a value starting with "https" in any
		/// letter case makes each request use HTTP/1.0.
		/// </summary>
		private string _baseURL = "";
		public string BaseURL 
		{
			get { return _baseURL; }
			set { _baseURL = value; }
		}
		
		/// <summary>
		/// Used only in the canonical resource "/bucket/object" that is sent for signing; the
		/// request URIs take the bucket from BaseURL instead.
		/// </summary>
		private string _OBSbucketName = "";

		public string OBSBucketName 
		{
			get { return _OBSbucketName; }
			set { _OBSbucketName = value; }
		}
		
		/// <summary>
		/// When not null, it is added as a Cookie header to every request, including the signature
		/// and info requests.
		/// </summary>
		public string CookieInfo { set; get; }

        public bool bExitUpLoad = false;

        /// <summary>
        /// Holds true only when the constructor's get_OSSInfo call returned 0.
        /// </summary>
        private bool _succGetInfo = false;

        public bool SuccGetInfo 
        {
            get { return _succGetInfo; }
            set { _succGetInfo = value; }
        }
		
		/// <summary>
		/// Builds the three endpoint URLs by appending fixed paths to ossActionBaseURI; for a base
		/// of "srv", the signature URL becomes "srv/evredor_yy/ypt/uploadres/getSignature". The
		/// info path has no "ypt" segment, unlike the two signature paths.
		/// </summary>
		public DsOBSSDK(string host = "", string ossActionBaseURI = "", string protocol = "http://")
		{
            OBSSignatureURL = ossActionBaseURI + "/evredor_yy/ypt/uploadres/getSignature";
            BatchSignatureURL = ossActionBaseURI + "/evredor_yy/ypt/uploadres/batchGetSignature";
            ObsInfoURL = ossActionBaseURI + "/evredor_yy/uploadres/getOssInfo";
			string errMsg = "";
			// Runs a blocking network call inside the constructor, choosing bucket index 0; it
			// fills OBSAccessKeyId, BaseURL and OBSBucketName, which can stay empty or null when
			// it fails, as SuccGetInfo then tells.
			SuccGetInfo = get_OSSInfo(ref errMsg, 0) == 0;
		}

		/// <summary>
		/// OBSSDK 文件上传
		/// </summary>
		/// <param name="localFile">本地上传文件</param>
		/// <param name="targetObject">远端上传目标对象</param>
		/// <param name="form">父类窗体（显示进度用）</param>
		/// <param name="errMsg">返回错误信息</param>
		/// <returns>上传是否成功</returns>
        public bool uploadFile(string localFile, string targetObject, Control form, ref string errMsg, string preSignature = "", string sigTime = "")
        {
            bExitUpLoad = false;
            // The file is opened only to learn its length here; the multipart branch closes it
            // again and each part reopens it by name.
            FileStream fileStream = new FileStream(localFile, FileMode.Open, FileAccess.Read);
            // The limit is 1,073,741,824 bytes, so a file of exactly 1 GiB still goes through the
            // single PUT below.
            if (fileStream.Length > 1 * 1024 * 1024 * 1024)
            {
                fileStream.Close();
                return uploadLargeFile(localFile, targetObject, ref errMsg);
            }
            else
            {

                // The verb line, an empty Content-MD5 line and the content type form the head of
                // the string to sign; the date is not sent, because the signing server returns the
                // time it used, and that time becomes the Date header.
                string strVerb = string.Format("PUT\n{0}\n{1}\n", "", contentType);
                // The leading newline ends the date line that falls between the two pieces; the
                // result for this piece is "\n/bucket/object".
                string strResource = string.Format("\n/{0}/{1}", _OBSbucketName, targetObject);
                string signatureDate = "";
                string obsSignature = string.Empty;

                if (string.IsNullOrEmpty(preSignature))
                {
                    // get_assign returns "" on any failure, and then this method returns false
                    // while leaving errMsg as it was.
                    obsSignature = get_assign(strVerb, strResource, ref signatureDate);
                    if (string.IsNullOrEmpty(obsSignature))
                    {
                        if (fileStream != null) fileStream.Close();
                        return false;
                    }
                }
                else
                {
                    // A caller-supplied signature skips the server round trip; with no sigTime,
                    // the current UTC time in RFC 1123 form ("R") becomes the Date.
                    obsSignature = preSignature;
                    if (!string.IsNullOrEmpty(sigTime)) signatureDate = sigTime;
                    else signatureDate = string.Format("{0:R}", DateTime.UtcNow);
                }

                if (!string.IsNullOrEmpty(obsSignature))
                {

                    // Adds a slash only when BaseURL lacks one, so "host/root" with "a/b.gf"
                    // becomes "host/root/a/b.gf", and "host/root/" gives the same result.
                    string uploadUri = string.Format("{0}{1}{2}", BaseURL, BaseURL.EndsWith("/") ? "" : "/", targetObject);

                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uploadUri);
                    if (BaseURL.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                    {
                        req.ProtocolVersion = HttpVersion.Version10;
                    }

                    bool bGetStreamError = false;
                    Stream uploadRequestStream = null;
                    try
                    {
                        try
                        {
                            // ContentLength must be set before GetRequestStream is called; it
                            // equals the whole file length because the entire file is the body.
                            req.ContentLength = fileStream.Length;

                            req.KeepAlive = false;

                            // The Date header must carry the same time the server signed with; a
                            // null or malformed time throws here, and the catch below turns it
                            // into a failed upload.
                            req.Date = DateTime.Parse(signatureDate);
                            if (CookieInfo != null)
                            {
                                req.Headers.Add("Cookie", CookieInfo);
                            }
                            req.Method = "PUT";
                            req.ContentType = contentType;

                            req.Headers.Add("Authorization: OBS " + OBSAccessKeyId + ":" + obsSignature);

                            // Opening the request stream starts the connection, so all headers
                            // must already be set at this point.
                            uploadRequestStream = req.GetRequestStream();

                            int bufferSize = 1024 * 64;
                            byte[] readBytes = new byte[bufferSize];

                            long size;
                            double percent = 0;
                            long posNow = 0;

                            // The loop stops at the first short read, so a file of 131,072 bytes
                            // is read as 65,536, 65,536 and then 0, and the last pass writes zero
                            // bytes before breaking.
                            while (true)
                            {
                                size = fileStream.Read(readBytes, 0, bufferSize);
                                posNow += size;
                                // Truncates the progress to two decimals; after 65,536 of 200,000
                                // bytes, 0.32768 × 10,000 = 3,276.8 truncates to 3,276, which
                                // gives 32.76.
                                percent = Math.Truncate(posNow * 1.0 / fileStream.Length * 100 * 100) / 100d;
                                uploadRequestStream.Write(readBytes, 0, (int)size);
                                if (size < bufferSize)
                                {
                                    break;
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            // A failure while writing headers or the body is only recorded here;
                            // the finally block closes both streams first, and the method then
                            // returns false.
                            bGetStreamError = true;
                            errMsg = ex.Message;
                        }
                    }
                    finally
                    {
                        // Closing the request stream finishes the body. Errors from closing are
                        // swallowed so they cannot replace the result of the write loop.
                        try
                        {
                            if (fileStream != null) fileStream.Close();
                            if (uploadRequestStream != null)
                            {
                                try
                                {
                                    uploadRequestStream.Close();
                                }
                                catch
                                {

                                }
                            }
                        }
                        catch
                        {
                            
                        }
                    }
                    

                    // The response is awaited only after a clean write.
                    if (bGetStreamError)
                    {
                        return false;
                    }

                    string ETag = "";
                    HttpWebResponse rsp = null;
                    try
                    {
                        // GetResponse throws a WebException for non-success status codes, so the
                        // server's error body is read from the exception.
                        rsp = req.GetResponse() as HttpWebResponse;
                    }
                    catch (WebException wex)
                    {
                        // A null Response means no HTTP reply arrived at all, so only the
                        // exception message is available.
                        if (wex.Response == null)
                        {
                            errMsg = wex.Message;
                        }
                        else
                        {
                            Stream responseStream = wex.Response.GetResponseStream();
                            string backXmlStr = get_httpResult(responseStream);
                            // The server's error body is appended to errMsg rather than replacing
                            // it.
                            errMsg = errMsg + backXmlStr;
                        }
                        return false;
                    }
                    catch (Exception ex)
                    {
                        errMsg = errMsg + ex.Message;
                        return false;
                    }
                    {
                        if (rsp != null)
                        {
                            // The ETag header of a successful PUT identifies the stored object.
                            ETag = rsp.Headers.Get("ETag");
                            rsp.Close();

                            // An ETag header equal to the empty string counts as failure.
                            if (ETag == "")
                            {
                                errMsg = errMsg + "上传失败。";
                                return false;
                            }
                        }
                        else return false;
                    }

                    return true;
                }
                else
                    return false;


            }
        }

		/// <summary>
		/// Accepts only the exact RFC 1123 pattern ("r") with en-US names, and returns false
		/// instead of throwing on any other shape.
		/// </summary>
		public static bool GMTStrParse(string gmtStr, out DateTime gmtTime)
		{
			CultureInfo enUS = new CultureInfo("en-US");
			return DateTime.TryParseExact(gmtStr, "r", enUS, DateTimeStyles.None, out gmtTime);
		}

        public bool uploadLargeFile(string localFile, string targetObject, ref string errMsg)
        {
            // Only the length is needed here; uploadPart opens the file again for each part.
            FileInfo fileInfo = new FileInfo(localFile);
            long fSize = fileInfo.Length;

            string stepErrMsg = "";
            // Starts the multipart upload; an empty id means it failed, and stepErrMsg then holds
            // the reason.
            string uploadID = get_uploadID(targetObject, ref stepErrMsg);
            if (uploadID == "")
            {
                errMsg = stepErrMsg;
                return false;
            }

            // Parts are 52,428,800 bytes. A 1,610,612,736-byte file gives 30.72, which rounds up
            // to 31 parts, and the last part holds 37,748,736 bytes.
            long aliPartSize = 1024 * 1024 * 50;
            double fSizeDouble = Convert.ToDouble(fSize);
            double partSizeDouble = Convert.ToDouble(aliPartSize);
            int partCount = Convert.ToInt32(Math.Ceiling(fSizeDouble / partSizeDouble));
            string ETag = "";

            XmlDocument xml = new XmlDocument();
            xml.LoadXml("<CompleteMultipartUpload/>");
            XmlNode completeMultipartUpload = xml.SelectSingleNode("CompleteMultipartUpload");

            // One retry budget is shared by all parts: one failure on part 5 and two on part 9
            // make the third failure overall, and that ends the upload.
            int repeatCount = 3;
            for (int i = 0; i < partCount; i++)
            {
                // Multiplying the int index by the long part size is done in long arithmetic, so
                // offsets past 2 GiB do not overflow.
                long aliPartStartPos = i * aliPartSize;
                long aliPartEndPos = (i + 1) * aliPartSize - 1;
                // Clips the last part to the final byte; for the 31-part example, part index 30
                // covers 1,572,864,000 to 1,610,612,735.
                if (aliPartEndPos > fSize - 1) aliPartEndPos = fSize - 1;
                stepErrMsg = "";
                bool bResult = uploadPart(localFile, targetObject, uploadID, i, aliPartStartPos, aliPartEndPos, ref ETag, ref stepErrMsg);

                if (!bResult)
                {
                    // Stepping back cancels the loop's increment, so the same part is sent again.
                    i--;
                    repeatCount--;
                    if (repeatCount == 0)
                    {
                        errMsg = stepErrMsg;
                        return false;
                    }
                }
                else
                {
                    // PartNumber is 1-based to match the partNumber=i+1 that uploadPart sends, and
                    // each entry pairs it with that part's ETag.
                    XmlNode Part = xml.CreateElement("Part");
                    XmlNode PartNumber = xml.CreateElement("PartNumber");
                    PartNumber.InnerText = (i + 1).ToString();
                    XmlNode ETagNode = xml.CreateElement("ETag");
                    ETagNode.InnerText = ETag;
                    Part.AppendChild(PartNumber);
                    Part.AppendChild(ETagNode);
                    completeMultipartUpload.AppendChild(Part);
                }
            }
            // Serialises the completion document as indented UTF-8 into memory for the request
            // body.
            MemoryStream stream = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8);
            writer.Formatting = Formatting.Indented;

            xml.Save(writer);
            StreamReader sr = new StreamReader(stream, System.Text.Encoding.UTF8);
            // Save leaves the stream positioned at its end, so it must be rewound or ReadToEnd
            // would return nothing.
            stream.Position = 0;
            string xmlStr = sr.ReadToEnd();
            sr.Close();
            stream.Close();

            stepErrMsg = "";
            // The returned ETag is ignored; success is judged only by whether completeUpload wrote
            // anything into stepErrMsg.
            completeUpload(targetObject, uploadID, fSize, xmlStr, ref stepErrMsg);

            if (stepErrMsg != "")
            {
                errMsg = stepErrMsg;
                return false;
            }
			
			return true;
        }

        public string get_uploadID(string targetObject, ref string errMsg)
        {
            string uploadID = "";
            // The "uploads" query on the object URI is the multipart-initiate request, so the URI
            // becomes "base/object?uploads".
            string actionOnObject = "uploads";

            string uploadUri = string.Format("{0}{1}{2}?{3}",
                BaseURL, BaseURL.EndsWith("/") ? "" : "/", targetObject, actionOnObject);

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uploadUri);
			if (BaseURL.StartsWith("https", StringComparison.OrdinalIgnoreCase))
			{
				req.ProtocolVersion = HttpVersion.Version10;
			}
            if (CookieInfo != null)
            {
                req.Headers.Add("Cookie", CookieInfo);
            }

            req.KeepAlive = false;
            req.Method = "POST";
            req.ContentType = contentType;
			
			string strVerb = string.Format("POST\n{0}\n{1}\n", "", contentType);
            // The "?uploads" subresource must also appear in the signed resource, or the signature
            // would not match the request.
            string strResource = string.Format("\n/{0}/{1}?uploads", OBSBucketName, targetObject);
			string signatureTime = "";
			string obsSignature = get_assign(strVerb, strResource, ref signatureTime);
			if (string.IsNullOrEmpty(obsSignature))
			{
				errMsg = "获取签名失败。";
				return "";
			}
			// Unlike uploadFile, this parse sits outside any try block, so a null or malformed
			// time throws to the caller.
			req.Date = DateTime.Parse(signatureTime);
			// Added as a single "name:value" string; the header collection splits it at the first
			// colon.
			req.Headers.Add("Authorization:OBS " + OBSAccessKeyId + ":" + obsSignature);

            HttpWebResponse rsp = null;
            try
            {
                rsp = req.GetResponse() as HttpWebResponse;
            }
            catch (WebException wex)
            {
                // A connection error carries no response, only its message.
                if (wex.Response == null)
                {
                    errMsg = wex.Message;
                    return "";
                }
                Stream responseStream = wex.Response.GetResponseStream();

                string backXmlStr = get_httpResult(responseStream);
                errMsg = backXmlStr;

                return "";
            }

            {
                // On success, the reply body is read in full before the response is closed.
                System.IO.Stream responseStream = rsp.GetResponseStream();

                string backXmlStr = get_httpResult(responseStream);
                rsp.Close();


                // getTextFromXml matches only the root element name and returns its last child's
                // text, so this yields the UploadId only while that element comes last in the
                // reply.
                uploadID = getTextFromXml(backXmlStr, "//InitiateMultipartUploadResult/UploadId");
            }
            return uploadID;
        }

		public bool uploadPart(string localFile, string targetObject, string uploadID,
			int partNum, long startPos, long endPos, 
			ref string ETag, ref string errMsg)
        {
            string strContType = contentType;

            // The same header string is signed as a canonical header line and sent as a request
            // header; part index 1 gives "bytes=52428800-104857599".
            string aliUrCopyRange = string.Format("x-obs-copy-source-range:bytes={0}-{1}", startPos, endPos);

            //从服务器获取签名
            string strVerb = string.Format("PUT\n{0}\n{1}\n", "", strContType);
            // The resource piece is the range header line followed by
            // "/bucket/object?partNumber=N&uploadId=ID", where N is partNum + 1.
            string strResource = string.Format("\n{0}\n/{1}/{2}?partNumber={3}&uploadId={4}", aliUrCopyRange, _OBSbucketName, targetObject, partNum + 1, uploadID);
            string signatureDate = "";
			string obsSignature = get_assign(strVerb, strResource, ref signatureDate);
			if (string.IsNullOrEmpty(obsSignature))
			{
				errMsg = "获取签名失败。";
				return false;
			}

            string uploadUri = string.Format("{0}{1}{2}?partNumber={3}&uploadId={4}",
                BaseURL, BaseURL.EndsWith("/") ? "" : "/", targetObject, partNum + 1, uploadID);

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uploadUri);
			if (BaseURL.StartsWith("https", StringComparison.OrdinalIgnoreCase))
			{
				req.ProtocolVersion = HttpVersion.Version10;
			}

                req.KeepAlive = false;

            if (CookieInfo != null)
            {
                req.Headers.Add("Cookie", CookieInfo);
            }

            req.Method = "PUT";
            req.ContentType = strContType;
            // Must equal the time returned with the signature; a bad value throws to the caller
            // from here.
            req.Date = DateTime.Parse(signatureDate);
			
			req.Headers.Add(aliUrCopyRange);

			req.Headers.Add("Authorization:OBS " + OBSAccessKeyId + ":" + obsSignature);

            FileStream fileStream = null;
            try
            {
                // No ContentLength is set, so the body's length is fixed only when the request
                // stream is closed.
                Stream uploadStream = req.GetRequestStream();
                fileStream = new FileStream(localFile, FileMode.Open, FileAccess.Read);

                // Reads in 1 MiB chunks, starting at startPos after the seek below.
                int byteSize = 1024 * 1024;
                byte[] readBytes = new byte[byteSize];

                fileStream.Position = startPos;

                long size;
                while (true)
                {
                    size = fileStream.Read(readBytes, 0, byteSize);
                    // When a read crosses endPos, only the bytes up to endPos are kept. For the
                    // range 0 to 52,428,799, the 50th read leaves Position at 52,428,800, so size
                    // = 52,428,799 − 51,380,224 + 1 = 1,048,576.
                    if (fileStream.Position > endPos)
                    {
                        size = endPos - (fileStream.Position - size) + 1;
                    }
                    uploadStream.Write(readBytes, 0, (int)size);

                    // Stops at the end of the file or once the range has been covered.
                    if (size < byteSize || fileStream.Position > endPos)
                    {
                        break;
                    }
                }

                fileStream.Close();
                // Closing the upload stream completes the body before GetResponse is called.
                uploadStream.Close();
            }
            catch (Exception ex)
            {
                // A refused connection or a failed write is reported for the caller to retry.
                if (fileStream != null) fileStream.Close();
                errMsg = ex.Message;
                return false;
            }

            HttpWebResponse rsp = null;
            try
            {
                rsp = req.GetResponse() as HttpWebResponse;
            }
            catch (WebException wex)
            {
                if (wex.Response == null)
                {
                    errMsg = wex.Message;
                    return false;
                }
                Stream responseStream = wex.Response.GetResponseStream();

                string backXmlStr = get_httpResult(responseStream);
                errMsg = backXmlStr;
                return false;
            }

                // The ETag goes back through the ref parameter so uploadLargeFile can list it in
                // the completion XML.
                ETag = rsp.Headers.Get("ETag");
                rsp.Close();
                if (ETag == "") return false;
                else return true;
        }

        public string completeUpload(string targetObject, string uploadID, long fSize, string uploadXml, ref string errMsg)
        {
            string strContType = contentType;
			
			string strVerb = string.Format("POST\n{0}\n{1}\n", "", strContType);
            // Signs "/bucket/object?uploadId=ID" with the POST verb.
            string strResource = string.Format("\n/{0}/{1}?uploadId={2}",
                _OBSbucketName, targetObject, uploadID);
            string signatureDate = "";
			string obsSignature = get_assign(strVerb, strResource, ref signatureDate);	

			if (!string.IsNullOrEmpty(obsSignature))
			{
				string uploadUri = string.Format("{0}{1}{2}?&uploadId={3}",
                    BaseURL, BaseURL.EndsWith("/") ? "" : "/", targetObject, uploadID);

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uploadUri);
                if (BaseURL.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                {
                    req.ProtocolVersion = HttpVersion.Version10;
                }			
				// A 30-second timeout is set only on this completion request.
				req.Timeout = 30000;
				req.UserAgent ="User-Agent: Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)";
                req.Accept = "*/*";
                if (CookieInfo != null)
                {
                    req.Headers.Add("Cookie", CookieInfo);
                }
				
                req.KeepAlive = false;
                req.Date = DateTime.Parse(signatureDate);				
                req.Method = "POST";
                req.ContentType = strContType;
                req.Headers.Add("Authorization:OBS " + OBSAccessKeyId + ":" + obsSignature);
                req.Proxy = null;//要求不使用代理服务器
                // This is a process-wide setting, so it also affects every connection the process
                // opens after this line.
                System.Net.ServicePointManager.DefaultConnectionLimit = 50;

                // ContentLength uses the encoded byte count, which can differ from the string's
                // character count.
                byte[] completeXmlBytes = System.Text.Encoding.Default.GetBytes(uploadXml);
                req.ContentLength = completeXmlBytes.Length;

                Stream dataStream = req.GetRequestStream();
                dataStream.Write(completeXmlBytes, 0, completeXmlBytes.Length);
                dataStream.Close();

                HttpWebResponse rsp = null;
                try
                {
                    rsp = req.GetResponse() as HttpWebResponse;
                }
                catch (WebException wex)
                {
                    if (wex.Response == null)
                    {
                        errMsg = wex.Message;
                        // Returns null on a web error but "" on a signing failure; uploadLargeFile
                        // checks only errMsg, so both count as failure there.
                        return null;
                    }
                    Stream responseStream = wex.Response.GetResponseStream();

                    string backXmlStr = get_httpResult(responseStream);
                    errMsg = backXmlStr;

                    return null;
                }

                {
                    System.IO.Stream responseStream = rsp.GetResponseStream();
                    string backXmlStr = get_httpResult(responseStream);
                    rsp.Close();

                    // Subject to the same last-child rule as the UploadId lookup.
                    string ETag = getTextFromXml(backXmlStr, "//CompleteMultipartUploadResult/ETag");
                    return ETag;
                }
				
			}
			else
			{
				errMsg = "获取签名失败。";
				return "";
			}
            
        }

        /// <summary>
        /// Uses only the first segment of nodePath: "//R/UploadId" splits into ["R","UploadId"],
        /// and for "&lt;R&gt;&lt;B&gt;b&lt;/B&gt;&lt;UploadId&gt;u&lt;/UploadId&gt;&lt;/R&gt;" the
        /// result is "u" because UploadId is R's last child. Parse errors and other exceptions give
        /// "".
        /// </summary>
        private string getTextFromXml(string xmlStr, string nodePath)
        {
            string str = "";
            System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
            try
            {
                string[] arr = nodePath.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);

                xml.LoadXml(xmlStr);
                System.Xml.XmlNodeList nodes = xml.ChildNodes;

                foreach (System.Xml.XmlNode xn in nodes)
                {
                    if (xn.Name.Equals(arr[0]))
                    {
                        str = xn.LastChild.InnerText;
                    }
                }
            }
            catch (System.Exception) { }
            return str;
        }

        /// <summary>
        /// Reads the whole stream as UTF-8 in chunks of 256 characters; closing the reader also
        /// closes the stream passed in. Callers that discard the result use it to drain the body.
        /// </summary>
        private string get_httpResult(System.IO.Stream receiveStream)
        {
            Encoding encode = System.Text.Encoding.GetEncoding("utf-8");
            StreamReader reader = new System.IO.StreamReader(receiveStream, encode);
            Char[] read = new Char[256];

            int count = reader.Read(read, 0, 256);

            string str = "";
            while (count > 0)
            {
                str += new String(read, 0, count);
                count = reader.Read(read, 0, 256);
            }

            reader.Close();

            return str;
        }

        /// <summary>
        /// Works like get_OSSInfo but leaves BaseURL alone, and it requires BaseURL to be non-null
        /// for its https check. Returns 0 or -1.
        /// </summary>
        public int get_OBSInfo(ref string errMsg, int nType)
        {
            int nRet = 0;
            HttpWebRequest hwRQ = null;
            HttpWebResponse hwRP = null;
            Stream sReceive = null;

            string strAccessKeyAndBucket = string.Empty;
            string[] arrAccessKeyAndBucket = null;

            try
            {
                hwRQ = (HttpWebRequest)WebRequest.Create(_obsInfoURL);
				if (BaseURL.StartsWith("https", StringComparison.OrdinalIgnoreCase))
				{
					hwRQ.ProtocolVersion = HttpVersion.Version10;
				}
                hwRQ.KeepAlive = false;
                hwRQ.Method = "GET";
                hwRQ.Proxy = null;//要求不使用代理服务器
                if (CookieInfo != null)
                {
                    hwRQ.Headers.Add("Cookie", CookieInfo);
                }


                hwRP = hwRQ.GetResponse() as HttpWebResponse;
                sReceive = hwRP.GetResponseStream();
                // The body is discarded, because the key id and bucket list arrive as response
                // headers.
                get_httpResult(sReceive);

                // Assigned before the bucket list is checked, so it changes even when the method
                // returns -1.
                OBSAccessKeyId = hwRP.Headers["ID"];

                strAccessKeyAndBucket = hwRP.Headers["bucket"];

                if (!string.IsNullOrEmpty(strAccessKeyAndBucket))
                {
                    arrAccessKeyAndBucket = strAccessKeyAndBucket.Split(',');
                    // The bucket header is comma-separated and nType picks one entry: "b1,b2" with
                    // nType 1 gives "b2", and nType 2 gives -1.
                    if (nType < 0 || nType > arrAccessKeyAndBucket.Length - 1)
                    {
                        nRet = -1;
                    }
                    else
                    {
                        _OBSbucketName = arrAccessKeyAndBucket[nType];
                        
                    }
                }
                else
                {
                    nRet = -1;
                }

                
            }
            catch (Exception ex)
            {
                // Exception text is appended to errMsg, not written over it.
                errMsg += ex.Message;
                nRet = -1;
            }
            finally
            {
                if (hwRP != null) hwRP.Close();
            }

            return nRet;
        }

        /// <summary>
        /// Sends the two string-to-sign pieces URL-encoded in a form body, so the '&amp;' and '=' of
        /// a part's resource stay in their field; returns "" on any failure, which callers test for.
        /// </summary>
        private string get_assign(string policy_head, string policy_foot, ref string signatureTime, bool isUtf8 = false)
        {
            try
            {
                HttpWebRequest hwRQ = (HttpWebRequest)WebRequest.Create(OBSSignatureURL);
				if (BaseURL.StartsWith("https", StringComparison.OrdinalIgnoreCase))
				{
					hwRQ.ProtocolVersion = HttpVersion.Version10;
				}
                hwRQ.KeepAlive = false;
                if (CookieInfo != null)
                {
                    hwRQ.Headers.Add("Cookie", CookieInfo);
                }

                hwRQ.Method = "POST";
                hwRQ.ContentType = "application/x-www-form-urlencoded";

                string strParamPostValue = "policy_pre=" + UrlCode.URLEncode(policy_head) + "&policy_next=" + UrlCode.URLEncode(policy_foot);
                Stream reqStream = hwRQ.GetRequestStream();
                byte[] postBytes = Encoding.UTF8.GetBytes(strParamPostValue);
                reqStream.Write(postBytes, 0, postBytes.Length);
                reqStream.Close();
                HttpWebResponse hwRP = hwRQ.GetResponse() as HttpWebResponse;
                Stream sReceive = hwRP.GetResponseStream();
                // The body is drained and ignored; the signature and its time come from the
                // "Signature" and "DateTime" response headers.
                get_httpResult(sReceive);

                string obsSignature = hwRP.Headers["Signature"];
                // Set from the header even when that header is absent, in which case callers then
                // parse a null time.
                signatureTime = hwRP.Headers["DateTime"];
                hwRP.Close();
                return obsSignature;
            }
            catch (Exception)
            {
                // Any exception yields "" and leaves signatureTime as the caller passed it.
                return "";
            }
        }

        /// <summary>
        /// Returns 0 on success, 1 for empty content and 4 for any exception, with the reply text
        /// in signatureReturn.
        /// </summary>
        public int get_assign(string signatureContent, ref string signatureReturn, ref string errMsg,
            bool useGzip = false, bool useBase64 = false)
        {
            if (string.IsNullOrEmpty(signatureContent))
            {
                errMsg = "get_assign 批量: ErrorNullParameters";
                return 1;//ErrorNullParameters
            }

            HttpWebRequest hwRQ = null;
            HttpWebResponse hwRP = null;
            Stream reqStream = null;
            Stream sReceive = null;
            System.IO.Compression.GZipStream gzipStream = null;
            StreamReader reader = null;

            byte[] postBytes = null;
            byte[] postBytes3 = null;

            try
            {
                hwRQ = (HttpWebRequest)WebRequest.Create(BatchSignatureURL);

                if (BaseURL.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                {
                    hwRQ.ProtocolVersion = HttpVersion.Version10;
                }

                if (CookieInfo != null)
                {
                    hwRQ.Headers.Add("Cookie", CookieInfo);
                }

                hwRQ.Method = "POST";
                hwRQ.UserAgent = "User-Agent: Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)";
                hwRQ.Accept = "*/*";
                hwRQ.ContentType = "text/html";
                hwRQ.Proxy = null;//要求不使用代理服务器
                if (useGzip)
                {
                    hwRQ.Headers.Add(HttpRequestHeader.ContentEncoding, "gzip");
                }
                postBytes3 = System.Text.Encoding.UTF8.GetBytes(signatureContent);

                // gzip takes precedence: the content is Base64-encoded, prefixed with "sign_json="
                // and passed to ZipUtils. Otherwise useBase64 sends "sign_json=<Base64>", and with
                // neither flag the raw UTF-8 content is sent.
                if (useGzip)
                {
                    string str = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(signatureContent));
                    postBytes = ZipUtils.GZipCompressString2("sign_json=" + str);
                    
                }
                else
                {
                    if (useBase64)
                    {
                        postBytes = System.Text.Encoding.UTF8.GetBytes(string.Format("sign_json={0}", Convert.ToBase64String(postBytes3)));
                    }
                    else
                    {
                        postBytes = postBytes3;
                    }
                }


                hwRQ.ContentLength = postBytes.Length;

                reqStream = hwRQ.GetRequestStream();
                reqStream.Write(postBytes, 0, postBytes.Length);
                reqStream.Close();
                hwRP = hwRQ.GetResponse() as HttpWebResponse;
                sReceive = hwRP.GetResponseStream();
                

                // The reply is decompressed only when its Content-Encoding mentions gzip;
                // otherwise it is read as plain UTF-8.
                if (hwRP.ContentEncoding.ToLower().Contains("gzip"))
                {
                    gzipStream = new System.IO.Compression.GZipStream(sReceive, System.IO.Compression.CompressionMode.Decompress);

                    reader = new StreamReader(gzipStream, Encoding.GetEncoding("utf-8"));
                }
                else
                {
                    reader = new StreamReader(sReceive, Encoding.GetEncoding("utf-8"));
                }

                signatureReturn = reader.ReadToEnd();

            }
            catch (WebException wex)
            {
                errMsg = wex.Message;
                return 4;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return 4;
            }
            finally
            {
                // Closing in finally releases the response and readers on both the success path
                // and the error paths.
                if (reqStream != null) reqStream.Close();
                if (hwRP != null) hwRP.Close();
                if (reader != null) reader.Close();
                if (gzipStream != null) gzipStream.Close();
            }
            return 0;
        }

        /// <summary>
        /// Called by the constructor with nType 0. It sets OBSAccessKeyId and BaseURL from the "ID"
        /// and "bucketdomain" headers before checking the bucket list, so both can change even when
        /// it returns -1.
        /// </summary>
        public int get_OSSInfo(ref string errMsg, int nType)
        {
            int nRet = 0;
            HttpWebRequest hwRQ = null;
            HttpWebResponse hwRP = null;
            Stream sReceive = null;

            string strAccessKeyAndBucket = string.Empty;
            string[] arrAccessKeyAndBucket = null;

            try
            {
                hwRQ = (HttpWebRequest)WebRequest.Create(ObsInfoURL);
                hwRQ.KeepAlive = false;
                hwRQ.Method = "GET";
                hwRQ.Proxy = null;//要求不使用代理服务器
                if (CookieInfo != null)
                {
                    hwRQ.Headers.Add("Cookie", CookieInfo);
                }


                hwRP = hwRQ.GetResponse() as HttpWebResponse;
                sReceive = hwRP.GetResponseStream();
                // The body is drained and discarded; all the data this method needs is in the
                // headers.
                get_httpResult(sReceive);

                OBSAccessKeyId = hwRP.Headers["ID"];

                strAccessKeyAndBucket = hwRP.Headers["bucket"];

                BaseURL = hwRP.Headers["bucketdomain"];

                if (!string.IsNullOrEmpty(strAccessKeyAndBucket))
                {
                    arrAccessKeyAndBucket = strAccessKeyAndBucket.Split(',');
                    // Picks the nType-th comma-separated bucket; "b1,b2" with nType 0 sets
                    // OBSBucketName to "b1", and an index out of range returns -1 without setting
                    // it.
                    if (nType < 0 || nType > arrAccessKeyAndBucket.Length - 1)
                    {
                        return -1;
                    }
                    else
                    {
                        OBSBucketName = arrAccessKeyAndBucket[nType];
                        return nRet;
                    }
                }
                else
                {
                    return -1;
                }
            }
            catch (Exception ex)
            {
                errMsg += ex.Message;
                return -1;
            }
            finally
            {
                // The finally block runs after the returns inside the try, so the response is
                // closed on every path that obtained one.
                if (hwRP != null) hwRP.Close();
            }
        }

    }


	
}
