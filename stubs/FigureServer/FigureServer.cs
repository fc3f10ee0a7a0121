// Stand-in for the figure platform server and its object storage, which can't be had here.
// HTTP on 127.0.0.1: login (known users below; the password must be an RSA block, which
// this stand-in has no private key to open), getOssInfo, getSignature (an HMAC-SHA1 of the
// string-to-sign, checked again on every storage request), object PUT/GET and multipart upload,
// the resource records (new and secondaryUpdateResOrBeike), and plain files from a folder.
// On start it writes the registry values the plug-in reads, pointing at itself.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Win32;

public class FigureServer
{
    public const string Bucket = "figure";
    public const string AccessKeyId = "FIGURESTANDIN";
    // user name -> person name
    public static readonly Dictionary<string, string> Users = new Dictionary<string, string>
    {
        { "teacher", "王老师" },
        { "student", "李同学" }
    };

    public readonly Dictionary<string, byte[]> Objects = new Dictionary<string, byte[]>();
    public readonly Dictionary<string, Dictionary<string, string>> Resources = new Dictionary<string, Dictionary<string, string>>();
    public string Url { get { return "http://127.0.0.1:" + port; } }

    private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
    private readonly Dictionary<string, SortedDictionary<int, byte[]>> uploads = new Dictionary<string, SortedDictionary<int, byte[]>>();
    private readonly byte[] secret = Guid.NewGuid().ToByteArray();
    private readonly TcpListener listener;
    private readonly int port;
    private readonly string filesDir;
    private int nextResourceId = 1002;

    public static void Main(string[] args)
    {
        FigureServer server = new FigureServer(args.Length > 0 ? int.Parse(args[0]) : 8080, args.Length > 1 ? args[1] : "files");
        server.Start();
        Console.WriteLine("FigureServer on " + server.Url + ", resource 1001 held; Ctrl+C stops it");
        Thread.Sleep(Timeout.Infinite);
    }

    public FigureServer(int port, string filesDir)
    {
        this.port = port;
        listener = new TcpListener(IPAddress.Loopback, port);
        this.filesDir = filesDir;
        Resources["1001"] = new Dictionary<string, string> { { "resource_title", "示例资源" } };
    }

    public void Start()
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Figure\\Server"))
            key.SetValue("url", Url);
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Figure\\oss"))
        {
            key.SetValue("Host", Url + "/" + Bucket);
            key.SetValue("BucketName", Bucket);
            key.SetValue("OSSAccessKeyId", AccessKeyId);
            key.SetValue("materialDownPath", "material/");
            key.SetValue("thumbDownPath", "thumb/");
        }
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    // One HTTP/1.1 exchange per connection (Connection: close), on plain TCP: Mono's HttpListener
    // refuses a POST without Content-Length, which the storage client sends to start a multipart upload.
    private class Exchange
    {
        public string Method;
        public Uri Url;
        public readonly NameValueCollection Headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
        public byte[] Body;
        public int Status = 200;
        public readonly NameValueCollection ReplyHeaders = new NameValueCollection();
        public byte[] Reply = new byte[0];
    }

    private void Serve(TcpClient client)
    {
        using (client)
        using (NetworkStream stream = client.GetStream())
        {
            Exchange x = new Exchange();
            string[] requestLine = ReadLine(stream).Split(' ');
            x.Method = requestLine[0];
            x.Url = new Uri(Url + requestLine[1]);
            for (string line = ReadLine(stream); line != ""; line = ReadLine(stream))
                x.Headers.Add(line.Substring(0, line.IndexOf(':')), line.Substring(line.IndexOf(':') + 1).Trim());
            if (string.Equals(x.Headers["Expect"], "100-continue", StringComparison.OrdinalIgnoreCase))
                Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
            x.Body = new byte[long.Parse(x.Headers["Content-Length"] ?? "0")];
            for (int read = 0, n = 1; read < x.Body.Length && n > 0; read += n)
                n = stream.Read(x.Body, read, x.Body.Length - read);
            try
            {
                lock (this)
                    Handle(x);
            }
            catch (Exception ex)
            {
                Console.WriteLine(x.Method + " " + x.Url + ": " + ex);
                x.Status = 500;
                x.Reply = Encoding.UTF8.GetBytes(ex.Message);
            }
            StringBuilder head = new StringBuilder("HTTP/1.1 " + x.Status + (x.Status == 200 ? " OK" : " Error") + "\r\n");
            foreach (string name in x.ReplyHeaders)
                head.Append(name + ": " + x.ReplyHeaders[name] + "\r\n");
            Write(stream, head + "Content-Length: " + x.Reply.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(x.Reply, 0, x.Reply.Length);
        }
    }

    private static string ReadLine(Stream stream)
    {
        List<byte> line = new List<byte>();
        for (int b = stream.ReadByte(); b != -1 && b != '\n'; b = stream.ReadByte())
            line.Add((byte)b);
        return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
    }

    private static void Write(Stream stream, string text)
    {
        byte[] data = Encoding.UTF8.GetBytes(text);
        stream.Write(data, 0, data.Length);
    }

    private void Handle(Exchange x)
    {
        string path = Uri.UnescapeDataString(x.Url.AbsolutePath);
        string reply = "";
        if (path.StartsWith("/" + Bucket + "/"))
            reply = Storage(x, path);
        else if (path.StartsWith("/files/"))
        {
            string file = Path.Combine(filesDir, Path.GetFileName(path));
            if (File.Exists(file))
                x.Reply = File.ReadAllBytes(file);
            else
                x.Status = 404;
            return;
        }
        else if (path == "/evredor_yy/ypt/login/userLogin")
            reply = Login(Form(x.Body));
        // getOssInfo is asked before the client has set its cookie: it needs none.
        else if (Person(x) == null && path != "/evredor_yy/uploadres/getOssInfo")
            x.Status = 401;
        else
            reply = Platform(x, path);
        if (reply != null)
            x.Reply = Encoding.UTF8.GetBytes(reply);
    }

    private string Login(Dictionary<string, string> form)
    {
        string user = Value(form, "user");
        if (!Users.ContainsKey(user))
            return Reply(false, "用户不存在");
        byte[] block;
        try { block = Convert.FromBase64String(Value(form, "pwd")); }
        catch (FormatException) { block = new byte[0]; }
        if (block.Length != 128)
            return Reply(false, "密码格式错误");
        string token = Guid.NewGuid().ToString("N");
        tokens[token] = user;
        return string.Format("{{\"success\":true,\"person_id\":\"{0}\",\"person_name\":\"{1}\",\"identity\":\"5\",\"token\":\"{2}\",\"info\":\"\"}}",
            Users.Keys.ToList().IndexOf(user) + 1, Users[user], token);
    }

    private string Platform(Exchange x, string path)
    {
        Dictionary<string, string> form = Form(x.Body);
        switch (path.TrimEnd('/'))
        {
            case "/evredor_yy/uploadres/getOssInfo":
                x.ReplyHeaders["ID"] = AccessKeyId;
                x.ReplyHeaders["bucket"] = Bucket;
                x.ReplyHeaders["bucketdomain"] = Url + "/" + Bucket;
                return "";
            case "/evredor_yy/ypt/uploadres/getSignature":
                string date = DateTime.UtcNow.ToString("r");
                x.ReplyHeaders["Signature"] = Sign(Value(form, "policy_pre") + date + Value(form, "policy_next"));
                x.ReplyHeaders["DateTime"] = date;
                return "";
            case "/evredor_yy/ypt/secondary/secondaryUpdateResOrBeike":
                string id = Value(form, "resource_id_int");
                if (!Resources.ContainsKey(id))
                    return Reply(false, "资源不存在：" + id);
                foreach (string field in new[] { "file_id", "thumb_id", "extension", "resource_title" })
                    Resources[id][field] = Value(form, field);
                return Reply(true, "更新成功");
            case "/evredor_yy/ypt/secondary/secondaryAddResOrBeike":
                if (Value(form, "res_or_beike") != "res" && Value(form, "res_or_beike") != "beike")
                    return Reply(false, "类型错误");
                string newId = (nextResourceId++).ToString();
                Resources[newId] = form;
                return Reply(true, newId);
        }
        x.Status = 404;
        return "";
    }

    private string Storage(Exchange x, string path)
    {
        string key = path.Substring(Bucket.Length + 2);
        if (x.Method == "GET")
        {
            if (Objects.TryGetValue(key, out x.Reply)) return null;
            x.Status = 404;
            return Error("NoSuchKey");
        }
        // The string-to-sign: verb, Content-MD5, Content-Type, Date, the x-obs header, then the
        // resource with its subresources in name order.
        string range = x.Headers["x-obs-copy-source-range"];
        string[] subresources = x.Url.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
            .OrderBy(p => p, StringComparer.Ordinal).ToArray();
        string stringToSign = x.Method + "\n" + x.Headers["Content-MD5"] + "\n" + x.Headers["Content-Type"] + "\n" + x.Headers["Date"]
            + (range != null ? "\nx-obs-copy-source-range:" + range : "") + "\n" + path + (subresources.Length > 0 ? "?" + string.Join("&", subresources) : "");
        if (x.Headers["Authorization"] != "OBS " + AccessKeyId + ":" + Sign(stringToSign))
        {
            x.Status = 403;
            return Error("SignatureDoesNotMatch");
        }
        Dictionary<string, string> query = Form(Encoding.UTF8.GetBytes(x.Url.Query.TrimStart('?')));
        string uploadId = query.ContainsKey("uploadId") ? query["uploadId"] : null;
        if (uploadId != null && !uploads.ContainsKey(uploadId))
        {
            x.Status = 404;
            return Error("NoSuchUpload");
        }
        if (x.Method == "PUT" && uploadId != null)
            uploads[uploadId][int.Parse(query["partNumber"])] = x.Body;
        else if (x.Method == "PUT")
            Objects[key] = x.Body;
        else if (uploadId == null)
        {
            uploadId = Guid.NewGuid().ToString("N");
            uploads[uploadId] = new SortedDictionary<int, byte[]>();
            return "<InitiateMultipartUploadResult><Bucket>" + Bucket + "</Bucket><Key>" + key + "</Key><UploadId>" + uploadId + "</UploadId></InitiateMultipartUploadResult>";
        }
        else
        {
            XmlDocument complete = new XmlDocument();
            complete.LoadXml(Encoding.UTF8.GetString(x.Body));
            List<byte[]> parts = new List<byte[]>();
            foreach (XmlNode part in complete.SelectNodes("/CompleteMultipartUpload/Part"))
            {
                byte[] data;
                if (!uploads[uploadId].TryGetValue(int.Parse(part["PartNumber"].InnerText), out data) || part["ETag"].InnerText != ETag(data))
                {
                    x.Status = 400;
                    return Error("InvalidPart");
                }
                parts.Add(data);
            }
            uploads.Remove(uploadId);
            Objects[key] = parts.SelectMany(p => p).ToArray();
            return "<CompleteMultipartUploadResult><Bucket>" + Bucket + "</Bucket><Key>" + key + "</Key><ETag>" + ETag(Objects[key]) + "</ETag></CompleteMultipartUploadResult>";
        }
        x.ReplyHeaders["ETag"] = ETag(x.Body);
        return "";
    }

    private string Person(Exchange x)
    {
        foreach (string pair in (x.Headers["Cookie"] ?? "").Split(';'))
        {
            string[] nameValue = pair.Trim().Split(new[] { '=' }, 2);
            if (nameValue[0] == "token" && nameValue.Length == 2 && tokens.ContainsKey(nameValue[1]))
                return tokens[nameValue[1]];
        }
        return null;
    }

    private string Sign(string stringToSign)
    {
        using (HMACSHA1 hmac = new HMACSHA1(secret))
            return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
    }

    private static string ETag(byte[] data)
    {
        using (MD5 md5 = MD5.Create())
            return "\"" + BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant() + "\"";
    }

    private static Dictionary<string, string> Form(byte[] body)
    {
        Dictionary<string, string> form = new Dictionary<string, string>();
        foreach (string pair in Encoding.UTF8.GetString(body).Split('&'))
        {
            string[] nameValue = pair.Split(new[] { '=' }, 2);
            if (nameValue.Length == 2)
                form[nameValue[0]] = WebUtility.UrlDecode(nameValue[1]);
        }
        return form;
    }

    private static string Value(Dictionary<string, string> form, string name)
    {
        string value;
        return form.TryGetValue(name, out value) ? value : "";
    }

    private static string Reply(bool success, string info)
    {
        return "{\"success\":" + (success ? "true" : "false") + ",\"info\":\"" + info + "\"}";
    }

    private static string Error(string code)
    {
        return "<Error><Code>" + code + "</Code></Error>";
    }
}
