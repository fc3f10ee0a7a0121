using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Figure_JalnoVia;
using Figure_JalnoVia.SELTERIO.FigureCloud;
using Xunit;

public class StorageTests
{
    static readonly Random random = new Random();

    // A new file id, its file and its thumbnail beside it and in the plug-in's temp folder, as the host leaves them.
    static string HostFiles(out byte[] file, out byte[] thumb, out string id)
    {
        // A 32-hex-digit id, so each call gets fresh folders and object keys that earlier uploads
        // cannot match.
        id = Guid.NewGuid().ToString("N");
        string dir = Directory.CreateDirectory(Path.Combine(Program.tempPath, id)).FullName;
        // File and thumb have different sizes, so a swapped key fails the byte comparison.
        file = new byte[70000];
        thumb = new byte[900];
        random.NextBytes(file);
        random.NextBytes(thumb);
        File.WriteAllBytes(Path.Combine(dir, "lesson.gf"), file);
        File.WriteAllBytes(Path.Combine(dir, id + ".thumb"), thumb);
        File.WriteAllBytes(Path.Combine(Program.tempPath, id + ".thumb"), thumb);
        return Platform.HostPath(Path.Combine(dir, "lesson.gf"));
    }

    static string Key(string folder, string id, string extension)
    {
        // For folder "material/" and id "ab12…", this gives "material/ab/ab12….gf": a subfolder
        // named after the id's first two characters.
        return folder + id.Substring(0, 2) + "/" + id + extension;
    }

    // Each JalnoVia call that sets up the cookie opens the shared memory again, and ExitProgram
    // closes the last handle only; so, as between host processes, one logs in and another uploads.
    static int Upload(string path, string id, ref string appType, KeyValuePair<string, Action<Form>> step)
    {
        JalnoVia plugin = Platform.Started(null);
        try
        {
            // A ref parameter cannot be captured by a lambda, so the value goes through a local
            // and is copied back after the call.
            string type = appType;
            int ret = Dialogs.Drive(() => plugin.UploadRes(IntPtr.Zero, false, id, path, "我的图形", ref type), step);
            appType = type;
            return ret;
        }
        finally
        {
            // Releases this plug-in's shared-memory handle even when Drive's assertion throws.
            plugin.ExitProgram();
        }
    }

    [Fact]
    public void UploadRes_UploadsFileAndThumb_RecordsTheResource_CancelGives255()
    {
        FigureServer server = Platform.Server;
        // This handle keeps the shared memory alive after the logging-in plug-in exits, so the
        // separate uploading plug-in finds the session. It is released in finally.
        DsCookie session = new DsCookie();
        session.InitMemoryFile();
        session.Save();
        Platform.LoggedIn(null).ExitProgram();
        try
        {
            byte[] file, thumb;
            string id, shownName = null;
            string path = HostFiles(out file, out thumb, out id);
            string appType = "res";
            int ret = Upload(path, id, ref appType, Dialogs.Step("FormUpload", f =>
            {
                shownName = Dialogs.Control(f, "textResName").Text;
                // A title containing & checks that it reaches the record unchanged. Index 1 of the
                // type list chooses beike.
                Dialogs.Control(f, "textResName").Text = "新图形 & 备课";
                ((ComboBox)Dialogs.Control(f, "comboAppType")).SelectedIndex = 1;
                ((Button)Dialogs.Control(f, "buttonOK")).PerformClick();
            }));

            Assert.Equal(0, ret);
            Assert.Equal("我的图形", shownName);
            // The chosen type comes back through the ref argument as well as into the record.
            Assert.Equal("beike", appType);
            Assert.Equal(file, server.Objects[Key("material/", id, ".gf")]);
            Assert.Equal(thumb, server.Objects[Key("thumb/", id, ".thumb")]);
            // Single fails if the upload recorded no resource, or more than one, for this file id.
            var record = server.Resources.Values.Single(r => r.ContainsKey("file_id") && r["file_id"] == id);
            Assert.Equal("新图形 & 备课", record["resource_title"]);
            Assert.Equal("beike", record["res_or_beike"]);

            path = HostFiles(out file, out thumb, out id);
            // Cancel returns 255 and nothing is stored under the new file key.
            Assert.Equal(255, Upload(path, id, ref appType, Dialogs.Step("FormUpload", f => ((Button)Dialogs.Control(f, "buttonCancel")).PerformClick())));
            Assert.False(server.Objects.ContainsKey(Key("material/", id, ".gf")));
        }
        finally
        {
            session.ExitPrograme();
        }
    }

    [Fact]
    public void UpdateRes_UpdatesTheNamedResource_AnUnknownOneIsRefused()
    {
        FigureServer server = Platform.Server;
        // Starts in update mode for resource 1001. The filename carries &, + and an inner dot to
        // show how the title is derived.
        JalnoVia plugin = Platform.LoggedIn("{\"opInfo\":{\"type\":\"update\",\"resourceid\":\"1001\"},\"ossConfig\":{\"filename\":\"示例 & 资源+.v2.gf\"}}");
        byte[] file, thumb;
        string id;
        try
        {
            string path = HostFiles(out file, out thumb, out id);
            // UpdateRes returns 1 and shows a success message after storing the new file and
            // pointing the record at it.
            Assert.Equal(1, Dialogs.Drive(() => plugin.UpdateRes(id, path), Dialogs.Message()));
            Assert.Equal("上传成功！", Dialogs.Messages[0]);
            Assert.Equal(id, server.Resources["1001"]["file_id"]);
            // Only the last extension is dropped: "示例 & 资源+.v2.gf" becomes "示例 & 资源+.v2", with &
            // and + kept.
            Assert.Equal("示例 & 资源+.v2", server.Resources["1001"]["resource_title"]);
            Assert.Equal(file, server.Objects[Key("material/", id, ".gf")]);
            Assert.Equal(thumb, server.Objects[Key("thumb/", id, ".thumb")]);
        }
        finally
        {
            plugin.ExitProgram();
        }

        // Resource 9999 does not exist on the server, so its refusal text is shown after the
        // plug-in's own prefix and no record is created.
        plugin = Platform.LoggedIn("{\"opInfo\":{\"type\":\"update\",\"resourceid\":\"9999\"},\"ossConfig\":{\"filename\":\"x.gf\"}}");
        try
        {
            string path = HostFiles(out file, out thumb, out id);
            Dialogs.Drive(() => plugin.UpdateRes(id, path), Dialogs.Message());
            Assert.Equal("更新备课或资源出错: 资源不存在：9999", Dialogs.Messages[0]);
            Assert.False(server.Resources.ContainsKey("9999"));
        }
        finally
        {
            plugin.ExitProgram();
        }
    }

    [Fact]
    public void Storage_RefusesARequestWhoseSignatureDoesNotMatch()
    {
        FigureServer server = Platform.Server;
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "figure");
        DsOBSSDK sdk = new DsOBSSDK("", server.Url);
        string errMsg = "";

        // The signature string is passed in directly with an RFC 1123 date (the "r" format). The
        // server rejects it, and the object is not stored.
        Assert.False(sdk.uploadFile(path, "material/zz/forged.gf", null, ref errMsg, "Zm9yZ2Vk", DateTime.UtcNow.ToString("r")));
        Assert.Contains("SignatureDoesNotMatch", errMsg);
        Assert.False(server.Objects.ContainsKey("material/zz/forged.gf"));
    }

    [Fact]
    public void Multipart_UploadsInParts_SigningAndConnectionFailuresAreReported()
    {
        FigureServer server = Platform.Server;
        JalnoVia plugin = Platform.LoggedIn(null);
        // CookieInfo is copied from the logged-in cookie before ExitProgram, and the SDK's later
        // signed calls still succeed without the plug-in.
        DsOBSSDK sdk = new DsOBSSDK("", server.Url) { CookieInfo = JalnoVia.cookie.WebCookie };
        plugin.ExitProgram();
        string path = Path.GetTempFileName(), key = "material/zz/large.gf", errMsg = "", etag = "";
        byte[] data = new byte[70000];
        random.NextBytes(data);
        File.WriteAllBytes(path, data);

        // The 70000 bytes go up in parts, and the server joins them back into the same bytes.
        Assert.True(sdk.uploadLargeFile(path, key, ref errMsg), errMsg);
        Assert.Equal(data, server.Objects[key]);

        // An upload id from the live server is kept for the failure cases below.
        string uploadId = sdk.get_uploadID(key, ref errMsg), baseUrl = sdk.BaseURL;
        // FreePort stops its probe listener, so nothing answers on this port and get_uploadID
        // returns an empty string.
        sdk.BaseURL = "http://127.0.0.1:" + Platform.FreePort();
        Assert.Equal("", sdk.get_uploadID(key, ref errMsg));
        // errMsg is passed by ref and could still hold earlier text, so it is cleared before each
        // check that an error was set.
        errMsg = "";
        Assert.False(sdk.uploadPart(path, key, uploadId, 0, 0, data.Length - 1, ref etag, ref errMsg));
        Assert.NotEqual("", errMsg);
        // A storage host that takes the part and drops the connection without a reply.
        TcpListener dropping = new TcpListener(IPAddress.Loopback, 0);
        dropping.Start();
        // Reads whatever arrives until the client closes or a second passes without data, then
        // closes without writing any reply.
        new Thread(() =>
        {
            using (TcpClient client = dropping.AcceptTcpClient())
            {
                client.ReceiveTimeout = 1000;
                try { while (client.GetStream().Read(new byte[65536], 0, 65536) > 0) { } }
                catch (IOException) { }
            }
        }).Start();
        sdk.BaseURL = "http://127.0.0.1:" + ((IPEndPoint)dropping.LocalEndpoint).Port;
        errMsg = "";
        // With no reply to a sent part, uploadPart must still return false and set an error.
        Assert.False(sdk.uploadPart(path, key, uploadId, 0, 0, 9, ref etag, ref errMsg));
        Assert.NotEqual("", errMsg);
        dropping.Stop();

        sdk.BaseURL = baseUrl;
        // With the signing address unreachable, each of the three calls reports the same
        // signing-failure text.
        sdk.OBSSignatureURL = "http://127.0.0.1:" + Platform.FreePort();
        Assert.False(sdk.uploadLargeFile(path, key, ref errMsg));
        Assert.Equal("获取签名失败。", errMsg);
        errMsg = "";
        Assert.False(sdk.uploadPart(path, key, uploadId, 0, 0, data.Length - 1, ref etag, ref errMsg));
        Assert.Equal("获取签名失败。", errMsg);
        errMsg = "";
        // completeUpload gives an empty string when it fails.
        Assert.Equal("", sdk.completeUpload(key, uploadId, data.Length, "<CompleteMultipartUpload/>", ref errMsg));
        Assert.Equal("获取签名失败。", errMsg);
    }

    [Fact]
    public void DownloadFromB64_SavesTheFileInTempPath_AnUnknownIdIsToldAndGivesNoPath()
    {
        FigureServer server = Platform.Server;
        string id = Guid.NewGuid().ToString("N");
        byte[] data = new byte[5000];
        random.NextBytes(data);
        // The object is placed straight into the server's store under the key an upload would use.
        server.Objects[Key("material/", id, ".gf")] = data;
        string path = null;
        // The second id, prefixed with 00, has no stored object and takes the failure path.
        foreach (string fileId in new[] { id, "00" + id })
        {
            JalnoVia plugin = Platform.Started("{\"opInfo\":{\"type\":\"download\"},\"ossConfig\":{\"filename\":\"下载.gf\",\"fileid\":\"" + fileId + "\"}}");
            try
            {
                if (fileId == id)
                {
                    Assert.Equal(0, Dialogs.Drive(() => plugin.DownloadFromB64(out path)));
                    // The file is saved in tempPath under ossConfig's filename, not under the id.
                    Assert.Equal(Path.Combine(Program.tempPath, "下载.gf"), path);
                    Assert.Equal(data, File.ReadAllBytes(path));
                }
                else
                {
                    Dialogs.Drive(() => plugin.DownloadFromB64(out path), Dialogs.Message());
                    // On failure the out path is an empty string and a message starting 下载文件失败 is
                    // shown.
                    Assert.Equal("", path);
                    Assert.StartsWith("下载文件失败", Dialogs.Messages[0]);
                }
            }
            finally
            {
                plugin.ExitProgram();
            }
        }
    }

    [Fact]
    public void DownloadNormal_SavesTheFile_ItsMd5MatchesInEitherCase()
    {
        FigureServer server = Platform.Server;
        byte[] data = new byte[3000];
        random.NextBytes(data);
        File.WriteAllBytes(Path.Combine(Platform.FilesDir, "setup.bin"), data);
        string md5;
        using (MD5 hash = MD5.Create())
            md5 = BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "");
        // The target's folders do not exist yet, so DownloadNormal has to create them.
        string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "sub", "setup.bin");
        JalnoVia plugin = new JalnoVia();

        // Gives 1 when the downloaded bytes' MD5 equals the given digest, whatever the digest's
        // letter case.
        Assert.Equal(1, plugin.DownloadNormal(server.Url + "/files/setup.bin", Platform.HostPath(target), md5.ToLowerInvariant()));
        Assert.Equal(data, File.ReadAllBytes(target));
        Assert.Equal(1, plugin.DownloadNormal(server.Url + "/files/setup.bin", Platform.HostPath(target), md5));
        // A digest that does not match the data gives 0, as does a URL the server does not serve.
        Assert.Equal(0, plugin.DownloadNormal(server.Url + "/files/setup.bin", Platform.HostPath(target), new string('0', 32)));
        Assert.Equal(0, plugin.DownloadNormal(server.Url + "/files/missing.bin", Platform.HostPath(target), md5));
    }

    [Fact]
    public void ReadLastLine_ReadsPastABlankLine()
    {
        string path = Path.GetTempFileName(), last = "", error = "";
        // v2 is followed by a newline and preceded by an empty line; the last non-empty line, v2,
        // comes back with status 0.
        File.WriteAllText(path, "v1\n\nv2\n");
        Assert.Equal(0, FileHelper.ReadLastLine(path, ref last, ref error));
        Assert.Equal("v2", last);
    }

    [Fact]
    public void GetUpdateInfo_ReturnsTheServedText_AMissingFileGivesZero()
    {
        FigureServer server = Platform.Server;
        // File.WriteAllText writes UTF-8, so the Chinese text shows that the served bytes are
        // decoded as UTF-8.
        File.WriteAllText(Path.Combine(Platform.FilesDir, "update.txt"), "版本 2.0：新增云端下载");
        JalnoVia plugin = new JalnoVia();
        string memory;

        // Gives 1 with the text in the out value, and 0 when the server has no such file.
        Assert.Equal(1, plugin.GetUpdateInfo(server.Url + "/files/update.txt", out memory));
        Assert.Equal("版本 2.0：新增云端下载", memory);
        Assert.Equal(0, plugin.GetUpdateInfo(server.Url + "/files/none.txt", out memory));
    }
}
