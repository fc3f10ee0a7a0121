using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Figure_JalnoVia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One stand-in server for the run, on a free port; it points the registry at itself.
public static class Platform
{
    public static readonly string FilesDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "FigureServerFiles" + Guid.NewGuid().ToString("N"))).FullName;
    public static readonly FigureServer Server = Start();

    static FigureServer Start()
    {
        FigureServer server = new FigureServer(FreePort(), FilesDir);
        server.Start();
        return server;
    }

    public static int FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static string ProtocolUrl(string json)
    {
        return "dsfigure://" + Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
    }

    // A plug-in as the host starts it with the protocol URL (none when json is null).
    public static JalnoVia Started(string json)
    {
        JalnoVia plugin = new JalnoVia();
        bool isSelfRes;
        string operType, resName;
        plugin.Initialize(json == null ? "" : ProtocolUrl(json), out isSelfRes, out operType, out resName);
        return plugin;
    }

    // The same, logged in as teacher.
    public static JalnoVia LoggedIn(string json)
    {
        JalnoVia plugin = Started(json);
        Assert.Equal(0, Dialogs.Drive(() => plugin.DoLogin(), Dialogs.Login("teacher", "secret1")));
        return plugin;
    }

    // The host's path form: Windows paths, which MONO_IOMAP=all maps.
    public static string HostPath(string path)
    {
        return path.Replace('/', '\\');
    }
}

// Drives the dialogs a call opens, from a WinForms timer on the calling thread: each step waits
// for the topmost open form to be of its type, then acts on it; message texts are collected.
public static class Dialogs
{
    public static readonly List<string> Messages = new List<string>();

    public static T Drive<T>(Func<T> call, params KeyValuePair<string, Action<Form>>[] steps)
    {
        Queue<KeyValuePair<string, Action<Form>>> pending = new Queue<KeyValuePair<string, Action<Form>>>(steps);
        DateTime deadline = DateTime.Now.AddSeconds(60);
        Messages.Clear();
        using (Timer timer = new Timer { Interval = 100 })
        {
            timer.Tick += (s, e) =>
            {
                Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                if (DateTime.Now > deadline)
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.BeginInvoke((Action)f.Close);
                else if (top != null && pending.Count > 0 && top.GetType().Name == pending.Peek().Key)
                {
                    Action<Form> act = pending.Dequeue().Value;
                    top.BeginInvoke((Action)(() => act(top)));
                }
            };
            timer.Start();
            T result = call();
            Assert.Empty(pending);
            return result;
        }
    }

    public static KeyValuePair<string, Action<Form>> Step(string formType, Action<Form> act)
    {
        return new KeyValuePair<string, Action<Form>>(formType, act);
    }

    public static KeyValuePair<string, Action<Form>> Login(string user, string pwd)
    {
        return Step("FormLogin", f =>
        {
            Control(f, "textUser").Text = user;
            Control(f, "textPwd").Text = pwd;
            ((Button)Control(f, "buttonOK")).PerformClick();
        });
    }

    public static KeyValuePair<string, Action<Form>> Message()
    {
        return Step("MessageBoxForm", f =>
        {
            Messages.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f));
            f.Close();
        });
    }

    public static Control Control(Form form, string name)
    {
        return form.Controls.Find(name, true)[0];
    }
}
