// Does the host program's part, and no more: creates the plug-in and calls it as the host does,
// printing what comes back.
//   Example.exe [protocol-url [file thumb]]     Initialize, DoLogin, GetLoginName, then by OperType
//                                               download / upload / update; Enter ends it (ExitProgram)
//   Example.exe --normal <url> <path> <md5>     DownloadNormal
//   Example.exe --info <url>                    GetUpdateInfo
//   Example.exe --home                          OpenHome
using System;
using System.IO;
using Figure_JalnoVia;

static class Example
{
    [STAThread]
    static void Main(string[] args)
    {
        string option = args.Length > 0 && args[0].StartsWith("--") ? args[0] : "";
        JalnoVia plugin = new JalnoVia();
        bool isSelfRes;
        string operType, resName;
        plugin.Initialize(option == "" && args.Length > 0 ? args[0] : "", out isSelfRes, out operType, out resName);
        Console.WriteLine("IsSelfRes: {0}, OperType: {1}, ResName: {2}", isSelfRes, operType, resName);

        string text;
        if (option == "--normal")
            Console.WriteLine("DownloadNormal: " + plugin.DownloadNormal(args[1], HostPath(args[2]), args[3]));
        else if (option == "--info")
            Console.WriteLine("GetUpdateInfo: {0} {1}", plugin.GetUpdateInfo(args[1], out text), text);
        else if (option == "--home")
            plugin.OpenHome();
        else
        {
            int ret = plugin.DoLogin();
            Console.WriteLine("DoLogin: " + ret);
            if (ret != 0)
                return;
            plugin.GetLoginName(out text);
            Console.WriteLine("GetLoginName: " + text);
            Console.WriteLine("TurnUiProc: " + plugin.TurnUiProc());
            if (operType == "download")
                Console.WriteLine("DownloadFromB64: {0} {1}", plugin.DownloadFromB64(out text), text);
            else if (operType == "upload" || operType == "update")
            {
                // The host names a new file id and renders the thumbnail beside the file and in the plug-in's temp folder.
                string fileId = Guid.NewGuid().ToString("N");
                File.Copy(args[2], Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[1])), fileId + ".thumb"));
                File.Copy(args[2], Path.Combine(Program.tempPath, fileId + ".thumb"));
                string appType = "";
                if (operType == "upload")
                    Console.WriteLine("UploadRes: {0} {1}", plugin.UploadRes(IntPtr.Zero, Path.GetExtension(args[1]) != ".gf", fileId, HostPath(args[1]), resName, ref appType), appType);
                else
                    Console.WriteLine("UpdateRes: " + plugin.UpdateRes(fileId, HostPath(args[1])));
            }
            Console.WriteLine("Enter ends the host");
            Console.ReadLine();
            plugin.ExitProgram();
        }
    }

    // The host hands the plug-in Windows paths; MONO_IOMAP=all maps them here.
    static string HostPath(string path)
    {
        return Path.GetFullPath(path).Replace('/', '\\');
    }
}
