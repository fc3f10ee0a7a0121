using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Utils;

namespace Figure_JalnoVia.SELTERIO.FigureCloud
{
    [System.Runtime.InteropServices.ComVisible(false)]
    internal class Download
    {
        /// <summary>
        /// Fetches the protocol URL's file from object storage, under the key Upload_Aliyun.WriteFile
        /// uploads to, into Program.tempPath; storagePath stays "" when it fails, and the user is told.
        /// </summary>
        public static void Excute(out string storagePath)
        {
            storagePath = "";
            string ossHost = RegistryHelper.GetRegistryData(Registry.LocalMachine, "SOFTWARE\\Figure\\oss", "Host");
            string materialDownPath = RegistryHelper.GetRegistryData(Registry.LocalMachine, "SOFTWARE\\Figure\\oss", "materialDownPath");
            string fileId = ProtocolCmdLine.ossConfig.fileid;
            string fileName = ProtocolCmdLine.ossConfig.filename;
            string format = Path.GetExtension(fileName);
            try
            {
                string url = ossHost + (ossHost.EndsWith("/") ? "" : "/") + materialDownPath + fileId.Substring(0, 2) + "/" + fileId + (format == "" ? ".gf" : format);
                string path = Path.Combine(Program.tempPath, fileName == "" ? fileId + ".gf" : fileName);
                using (WebClient client = new WebClient())
                {
                    client.Headers.Add(HttpRequestHeader.Cookie, JalnoVia.cookie.WebCookie);
                    client.DownloadFile(url, path);
                }
                storagePath = path;
            }
            catch (Exception ex)
            {
                InfoLog.Write("Download.Excute " + fileId + ": " + ex.Message, true);
                MessageBox.Show("下载文件失败: " + ex.Message, "错误");
            }
        }

        // Downloads url to path (its folders made first); true only when the file's MD5 is md5.
        public static bool ExcuteNormal(string url, string path, string md5)
        {
            try
            {
                FileHelper.CreateFilePath(path);
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(url, path);
                }
                return FileHelper.IsValidFile(path, md5);
            }
            catch (Exception ex)
            {
                InfoLog.Write("Download.ExcuteNormal " + url + ": " + ex.Message, true);
                return false;
            }
        }

        public static bool GetUpdateInfo(string url, out string text)
        {
            text = "";
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    text = client.DownloadString(url);
                }
                return true;
            }
            catch (Exception ex)
            {
                InfoLog.Write("Download.GetUpdateInfo " + url + ": " + ex.Message, true);
                return false;
            }
        }
    }
}
