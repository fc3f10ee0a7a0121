using System;
using System.IO;
using System.Threading;
using Figure_JalnoVia;
using Figure_JalnoVia.SELTERIO.FigureCloud;
using Microsoft.Win32;
using Utils;
using Xunit;
using State = Figure_JalnoVia.SELTERIO.FigureCloud.DsCookie.TDSCookieFileState;

public class HostTests
{
    [Fact]
    public void Initialize_ReadsTheProtocolUrl_AnEmptyUrlKeepsTheDefaults()
    {
        FigureServer server = Platform.Server;
        JalnoVia plugin = new JalnoVia();
        bool isSelfRes;
        string operType, resName;
        // The slash appended after the encoded JSON still decodes. The ossConfig block lands in
        // the static ProtocolCmdLine next to opInfo.
        plugin.Initialize(Platform.ProtocolUrl("{\"isSelfRes\":true,\"opInfo\":{\"type\":\"update\",\"resourceid\":\"1001\",\"resourcename\":\"示例资源\"},"
            + "\"ossConfig\":{\"filename\":\"示例资源.gf\",\"fileid\":\"ab12\"}}") + "/", out isSelfRes, out operType, out resName);

        Assert.True(isSelfRes);
        Assert.Equal("update", operType);
        Assert.Equal("示例资源", resName);
        Assert.Equal("1001", ProtocolCmdLine.opInfo.resourceid);
        Assert.Equal("ab12", ProtocolCmdLine.ossConfig.fileid);
        Assert.Equal(server.Url, JalnoVia.cookie.server);
        Assert.True(Directory.Exists(Program.tempPath));
        // Initialize also registers the dsfigure protocol handler for the current user, whose
        // command ends with the quoted %1 the shell replaces with the URL.
        Assert.EndsWith("\" \"%1\"", RegistryHelper.GetRegistryData(Registry.CurrentUser, "Software\\Classes\\dsfigure\\shell\\open\\command", ""));

        // ProtocolCmdLine is static, so a second Initialize with an empty URL has to reset what
        // the first call filled in rather than keep it.
        plugin.Initialize("", out isSelfRes, out operType, out resName);
        Assert.False(isSelfRes);
        Assert.Equal("", operType);
        Assert.Equal("", resName);
        Assert.Equal("", ProtocolCmdLine.ossConfig.fileid);
    }

    [Fact]
    public void SharedCookie_SavedInOneIsReadInAnother_UntilTheLastOneCloses()
    {
        DsCookie first = new DsCookie(), second = new DsCookie(), later = new DsCookie();
        // The first InitMemoryFile creates the mapping and reports that it did not exist; the next
        // one attaches to it.
        Assert.Equal((int)State.CookieSharedMemoryNotExist, first.InitMemoryFile());
        first.person_id = "7";
        first.token = "t0k";
        first.person_name = "王老师";
        first.Save();

        Assert.Equal((int)State.CookieSharedMemoryAlreadyExist, second.InitMemoryFile());
        second.Read();
        Assert.Equal(new[] { "7", "t0k", "王老师" }, new[] { second.person_id, second.token, second.person_name });

        // The mapping lives while any handle is open: only after both ExitPrograme calls does a
        // new InitMemoryFile report it missing again.
        first.ExitPrograme();
        second.ExitPrograme();
        Assert.Equal((int)State.CookieSharedMemoryNotExist, later.InitMemoryFile());
        later.ExitPrograme();
    }

    [Fact]
    public void TurnUi_TrueOnceTheCookieIsUp_FalseWhileATurnWindowIsPending_DoLoginClearsIt()
    {
        DsCookie other = new DsCookie();
        other.InitMemoryFile();
        other.token = "t0k";
        other.person_name = "李同学";
        other.Save();
        JalnoVia plugin = Platform.Started(null);
        string name;
        try
        {
            // With the cookie up but no turn window set, TurnUiProc gives false; SetTurnUI then
            // marks a window pending.
            Assert.False(plugin.TurnUiProc());
            plugin.SetTurnUI((IntPtr)1);
            // The other process's token is found: no login dialog.
            Assert.Equal(0, Dialogs.Drive(() => plugin.DoLogin()));
            plugin.GetLoginName(out name);
            Assert.Equal("李同学", name);
            // After DoLogin the pending window is cleared, so TurnUiProc is true until SetTurnUI
            // is called again.
            Assert.True(plugin.TurnUiProc());
            plugin.SetTurnUI((IntPtr)1);
            Assert.False(plugin.TurnUiProc());
        }
        finally
        {
            plugin.ExitProgram();
            other.ExitPrograme();
        }
    }

    [Fact]
    public void OpenHome_OpensThePlatformHomePage()
    {
        string log = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string root = AppDomain.CurrentDomain.BaseDirectory;
        // Walks up from the test binaries to the folder holding stubs, trimming the trailing slash
        // so GetDirectoryName moves up one level each time.
        while (!Directory.Exists(Path.Combine(root, "stubs")))
            root = Path.GetDirectoryName(root.TrimEnd('/'));
        Environment.SetEnvironmentVariable("BROWSER_LOG", log);
        // Puts the stub browser first on the colon-separated PATH, and the test then reads
        // BROWSER_LOG for the URL it was given.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "browser") + ":" + Environment.GetEnvironmentVariable("PATH"));
        JalnoVia plugin = Platform.Started(null);

        plugin.OpenHome();
        // The log may appear after OpenHome returns, so it is polled up to 100 times at 100 ms,
        // about 10 seconds, before being read.
        for (int i = 0; i < 100 && !File.Exists(log); i++)
            Thread.Sleep(100);
        Assert.Equal(Platform.Server.Url, File.ReadAllText(log).Trim());
    }
}
