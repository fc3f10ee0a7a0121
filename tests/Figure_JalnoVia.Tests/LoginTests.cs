using Figure_JalnoVia;
using Figure_JalnoVia.SELTERIO.FigureCloud;
using Xunit;

public class LoginTests
{
    [Fact]
    public void DoLogin_KnownUserLogsIn_RefusedOnesKeepTheDialog()
    {
        FigureServer server = Platform.Server;
        JalnoVia plugin = Platform.Started(null);
        string name;
        try
        {
            // Each refused attempt shows a message box and returns to the login dialog, so the
            // steps alternate Login and Message; Drive asserts that every step was used.
            int ret = Dialogs.Drive(() => plugin.DoLogin(),
                Dialogs.Login("bad!name", "secret1"), Dialogs.Message(),
                Dialogs.Login("nobody", "secret1"), Dialogs.Message(),
                Dialogs.Login("teacher", "secret1"));

            Assert.Equal(0, ret);
            // A malformed user name gets a message containing it, while an unknown one shows the
            // server's info text.
            Assert.Contains("bad!name", Dialogs.Messages[0]);
            Assert.Equal("用户不存在", Dialogs.Messages[1]);
            plugin.GetLoginName(out name);
            // The display name comes from the server's reply for teacher.
            Assert.Equal("王老师", name);
            // The session is in shared memory for the next process.
            DsCookie next = new DsCookie();
            Assert.Equal((int)DsCookie.TDSCookieFileState.CookieSharedMemoryAlreadyExist, next.InitMemoryFile());
            next.Read();
            Assert.Equal(JalnoVia.cookie.token, next.token);
            next.ExitPrograme();
        }
        finally
        {
            plugin.ExitProgram();
        }
    }

    [Fact]
    public void LoginReply_ReadsStringsNumbersAndBooleans()
    {
        ProtocolLogin.Result result = ProtocolLogin.Parse("{\"success\":true,\"person_id\":7,\"person_name\":\"\\u738b\\u8001\\u5e08\","
            + "\"identity\":\"5\",\"token\":\"abc\",\"extra\":{\"list\":[1,2]}}");
        Assert.True(result.success);
        Assert.Equal(new[] { "7", "王老师", "5", "abc" }, new[] { result.person_id, result.person_name, result.identity, result.token });
        // A success reply has no info, so it stays null.
        Assert.Null(result.info);

        ProtocolLogin.Result refused = ProtocolLogin.Parse("{\"success\":false,\"info\":\"用户不存在\"}");
        Assert.False(refused.success);
        Assert.Equal("用户不存在", refused.info);
    }
}
