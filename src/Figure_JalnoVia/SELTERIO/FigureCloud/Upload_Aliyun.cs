/*
 * Uploads a document and its thumbnail to object storage under names derived from CurFileId, and
 * WriteData also registers the resource with the platform server before uploading the thumbnail
 * from the temp folder. Settings come from the SOFTWARE\Figure\Server and SOFTWARE\Figure\oss keys
 * under HKLM. Each upload creates a fresh DsOBSSDK, whose constructor fetches storage info from
 * the server, and then replaces its bucket name and access key id with the registry values while
 * keeping the server-supplied BaseURL. Errors are shown in message boxes and reported as false.
 */
using System;
using System.Windows.Forms;
using System.Runtime.Serialization.Json;
using Figure_JalnoVia.SELTERIO.FigureCloud.Utils;
using Utils;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Figure_JalnoVia.SELTERIO.FigureCloud
{
    [ComVisible(false)]
    public class Upload_Aliyun
    {
        public Upload_Aliyun()
        {
        }

        public static string Caption;
        /// <summary>
        /// Both methods read this static id for object names and form fields, so it must be set
        /// before either call.
        /// </summary>
        public static string CurFileId = "";
        public static bool CloseAfterDone = false;

        public static bool WriteFile(string fileSrc, string format = ".gf", bool uploadThumb = true)
        {
            DsOBSSDK aliSdk = null;
            string errMsg = string.Empty;

            try
            {
                string url = RegistryHelper.GetRegistryData(Registry.LocalMachine, "SOFTWARE\\Figure\\Server", "url");
                string ossHost = RegistryHelper.GetRegistryData(Registry.LocalMachine, "SOFTWARE\\Figure\\oss", "Host");
                string bucketName = RegistryHelper.GetRegistryData(Registry.LocalMachine, "SOFTWARE\\Figure\\oss", "BucketName");
                string ossAccessKeyId = RegistryHelper.GetRegistryData(Registry.LocalMachine, "SOFTWARE\\Figure\\oss", "OSSAccessKeyId");
                string materialDownPath = RegistryHelper.GetRegistryData(Registry.LocalMachine, "SOFTWARE\\Figure\\oss", "materialDownPath");
                string thumbDownPath = RegistryHelper.GetRegistryData(Registry.LocalMachine, "SOFTWARE\\Figure\\oss", "thumbDownPath");
                
                // An id shorter than two characters throws here, and the outer catch shows the
                // error.
                string fileIdFolder = CurFileId.Substring(0, 2); //截取ID前两位

                string targetObject = materialDownPath + fileIdFolder + "/" + CurFileId;
                // The extension rules work like this: "png" gives ".png", ".png" is kept as is,
                // and null or empty gives ".gf"; with materialDownPath "mat/" and id "ab123",
                // format "png" gives "mat/ab/ab123.png".
                targetObject = !string.IsNullOrEmpty(format) ?
                    !format.StartsWith(".") ? targetObject + "." + format : targetObject + format : targetObject + ".gf";
                // With no backslash in fileSrc, lastPos is -1, so the thumbnail path becomes just
                // "<id>.thumb", relative to the working directory.
                int lastPos = fileSrc.LastIndexOf("\\");
                string fileSrcThumb = fileSrc.Substring(0, lastPos + 1) + CurFileId + ".thumb";

                // url is the base for the signature and info endpoints, and the constructor
                // already makes a network call at this point.
                aliSdk = new DsOBSSDK(ossHost, url);

                aliSdk.CookieInfo = JalnoVia.cookie.WebCookie;
                aliSdk.OBSBucketName = bucketName;
                aliSdk.OBSAccessKeyId = ossAccessKeyId;

                // A failed document upload stops the method before any thumbnail is attempted.
                if (!aliSdk.uploadFile(fileSrc, targetObject, null, ref errMsg))
                {
                    MessageBox.Show("Upload.WriteFile upload file faild: " + errMsg);
                    return false;
                }

                string targetThumbObject = thumbDownPath + fileIdFolder + "/" + CurFileId + ".thumb";

                // When uploadThumb is false, the short-circuit skips the thumbnail upload and the
                // method reports success.
                if (uploadThumb && !aliSdk.uploadFile(fileSrcThumb, targetThumbObject, null, ref errMsg))
                {
                    MessageBox.Show("Upload.WriteFile upload thumb faild: " + errMsg);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Upload.WriteFile Exception: " + ex.Message);
                return false;
            }
        }

        public static bool WriteData()
        {
            string backContent = string.Empty;
            string postString = string.Empty;

            string errMsg = string.Empty;
            string postUrl = string.Empty;
            string interfaceUrl = "evredor_yy/ypt/secondary/secondaryUpdateResOrBeike";
            string url = RegistryHelper.GetRegistryData(Registry.LocalMachine, "SOFTWARE\\Figure\\Server", "url");
            int lastPos = -1;

            try
            {
                //组合
                postUrl += url.StartsWith("http://") || url.StartsWith("https://") ? url : "http://" + url;
                postUrl += url.EndsWith("/") ? "" : "/";
                postUrl += interfaceUrl.StartsWith("/") ? interfaceUrl.Substring(1) : interfaceUrl;
                postUrl += interfaceUrl.EndsWith("/") ? "" : "/";

                // file_id and thumb_id both carry CurFileId; only the title is URL-encoded.
                postString += "resource_id_int=" + ProtocolCmdLine.opInfo.resourceid;
                postString += "&file_id=" + CurFileId;
                postString += "&thumb_id=" + CurFileId;
                postString += "&extension=gf";
                // The title drops only the last extension, so "lesson.v2.gf" becomes "lesson.v2",
                // and a name with no dot is sent whole.
                lastPos = ProtocolCmdLine.ossConfig.filename.LastIndexOf(".");
                postString += lastPos != -1 ?
                    "&resource_title=" + UrlCode.URLEncode(ProtocolCmdLine.ossConfig.filename.Substring(0, lastPos)) :
                    "&resource_title=" + UrlCode.URLEncode(ProtocolCmdLine.ossConfig.filename);

                // A non-zero result is treated as failure and thrown to the outer catch, which
                // shows the message.
                if (WebUtil.WebMessageEx(postUrl, JalnoVia.cookie.WebCookie, ref backContent,
                    ref errMsg, "POST", postString) != 0)
                {
                    throw new Exception("更新备课或资源出错: " + errMsg);
                }

                Json.Node_Object retObj = Json.Parse(backContent) as Json.Node_Object;
                // A reply with success false shows the platform's refusal; no thumbnail is uploaded.
                if (!retObj["success"].AsBool())
                {
                    string str = (string)(retObj["info"] as Json.Node_ValueString);
                    MessageBox.Show("更新备课或资源出错: " + str);
                    return false;
                }

                #region  Thumb

                DsOBSSDK aliSdk = null;
                string errMsg2 = string.Empty;
                try
                {
                    string url2 = RegistryHelper.GetRegistryData(Registry.LocalMachine, "SOFTWARE\\Figure\\Server", "url");
                    string ossHost = RegistryHelper.GetRegistryData(Registry.LocalMachine, "SOFTWARE\\Figure\\oss", "Host");
                    string bucketName = RegistryHelper.GetRegistryData(Registry.LocalMachine, "SOFTWARE\\Figure\\oss", "BucketName");
                    string ossAccessKeyId = RegistryHelper.GetRegistryData(Registry.LocalMachine, "SOFTWARE\\Figure\\oss", "OSSAccessKeyId");
                    string thumbDownPath = RegistryHelper.GetRegistryData(Registry.LocalMachine, "SOFTWARE\\Figure\\oss", "thumbDownPath");

                    string fileIdFolder = CurFileId.Substring(0, 2); //截取ID前两位

                    string targetObject = thumbDownPath + fileIdFolder + "/" + CurFileId + ".thumb";
                    // Unlike WriteFile, the thumbnail here is read from Program.tempPath rather
                    // than from beside the source file.
                    string fileThumb = Program.tempPath + "\\" + CurFileId + ".thumb";

                    // A second SDK instance repeats the constructor's info fetch before the
                    // thumbnail upload.
                    aliSdk = new DsOBSSDK(ossHost, url2);

                    aliSdk.CookieInfo = JalnoVia.cookie.WebCookie;
                    aliSdk.OBSBucketName = bucketName;
                    aliSdk.OBSAccessKeyId = ossAccessKeyId;

                    if (!aliSdk.uploadFile(fileThumb, targetObject, null, ref errMsg2))
                    {
                        MessageBox.Show("Upload.WriteFile upload thumb faild: " + errMsg2);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Upload.WriteFile Exception: " + ex.Message);
                    return false;
                }
                #endregion

                // Success is announced only after both the registration and the thumbnail upload
                // have succeeded.
                MessageBox.Show("上传成功！", "提示");
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Upload.WriteData: " + ex.Message);
                return false;
            }
        }

    }
}
