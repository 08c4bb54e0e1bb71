using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The programs keep static state (App, the registry store setting), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A registry store and a database of the test's own, as the programs find them on the device.
/// </summary>
public class Device : IDisposable
{
    public const string RegKey = @"HKEY_LOCAL_MACHINE/SOFTWARE/Mobile-News/TorsaLio";
    public readonly string Dir;
    public readonly string Database;
    private readonly System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer();
    public readonly List<string> Dialogs = new List<string>();

    public static string Bin
    {
        get { return Path.GetDirectoryName(typeof(Device).Assembly.Location); }
    }

    /// <param name="sql">Statements run on a copy of temp.dat, which becomes DataSource.</param>
    public Device(params string[] sql)
    {
        Dir = Path.Combine(Path.GetTempPath(), "torsalio-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("TORSALIO_REGISTRY", Path.Combine(Dir, "registry"));
        Environment.SetEnvironmentVariable("IEXPLORE_LOG", Path.Combine(Dir, "iexplore.log"));
        string browser = Path.GetFullPath(Path.Combine(Bin, "..", "stubs", "bin"));
        if (!Environment.GetEnvironmentVariable("PATH").StartsWith(browser))
        {
            Environment.SetEnvironmentVariable("PATH", browser + ":" + Environment.GetEnvironmentVariable("PATH"));
        }
        // A program started by another as "folder\x.exe" sees no folder of its own on this host;
        // the loaders find its assemblies and the device libraries through these, as in run.sh.
        Environment.SetEnvironmentVariable("LD_LIBRARY_PATH", Bin);
        Environment.SetEnvironmentVariable("MONO_PATH", Bin);
        Database = Path.Combine(Dir, "torsalio.sdf");
        File.Copy(Path.Combine(Bin, "temp.dat"), Database);
        Sql(sql);
        Set("DataSource", Database);
        foreach (string dir in new[] { "data", "temp" })
        {
            if (Directory.Exists(Path.Combine(Bin, dir))) Directory.Delete(Path.Combine(Bin, dir), true);
        }
        // Nothing leaves this machine: requests that are not for 127.0.0.1 go to the content
        // server when the test started one, else to a closed port.
        WebRequest.DefaultWebProxy = Proxy(ContentServer.Port != 0 ? ContentServer.Port : ClosedPort());
        // A modal dialog (MessageBox) a job opens is recorded and closed, so no test waits on it.
        closer.Interval = 300;
        closer.Tick += delegate
        {
            foreach (Form f in new List<Form>(OpenForms()))
            {
                // A dialog that already has its result closes by itself.
                if (f.Modal && f.DialogResult == DialogResult.None)
                {
                    // Mono's MessageBox draws its text itself and keeps it in msgbox_text.
                    FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    Dialogs.Add(f.Text + ": " + (text != null ? text.GetValue(f) : Texts(f)));
                    f.Close();
                }
            }
        };
        closer.Start();
    }

    private static IEnumerable<Form> OpenForms()
    {
        foreach (Form f in Application.OpenForms) yield return f;
    }

    private static string Texts(Control c)
    {
        StringBuilder sb = new StringBuilder();
        foreach (Control child in c.Controls) sb.Append(child.Text).Append(' ').Append(Texts(child));
        return sb.ToString().Trim();
    }

    public static WebProxy Proxy(int port)
    {
        WebProxy proxy = new WebProxy("http://127.0.0.1:" + port + "/", true);
        proxy.BypassList = new[] { @"127\.0\.0\.1" };
        return proxy;
    }

    public void Sql(params string[] statements)
    {
        using (SqlCeConnection conn = new SqlCeConnection("Data Source='" + Database + "';"))
        {
            conn.Open();
            foreach (string s in statements) new SqlCeCommand(s, conn).ExecuteNonQuery();
        }
    }

    public object Scalar(string sql)
    {
        using (SqlCeConnection conn = new SqlCeConnection("Data Source='" + Database + "';"))
        {
            conn.Open();
            return new SqlCeCommand(sql, conn).ExecuteScalar();
        }
    }

    private string ValuePath(string name, bool events)
    {
        return Path.Combine(Dir, "registry", RegKey + (events ? "/Events" : ""), name == "" ? ".default" : name);
    }

    public void Set(string name, string value, bool events = false)
    {
        string path = ValuePath(name, events);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, Encoding.Unicode.GetBytes(value));
    }

    public string Get(string name, bool events = false)
    {
        string path = ValuePath(name, events);
        return File.Exists(path) ? Encoding.Unicode.GetString(File.ReadAllBytes(path)) : null;
    }

    public string Browsed()
    {
        string log = Path.Combine(Dir, "iexplore.log");
        for (int i = 0; i < 200 && !File.Exists(log); i++) Thread.Sleep(20);
        return File.Exists(log) ? File.ReadAllText(log).Trim() : null;
    }

    public void Dispose()
    {
        // Programs a job started (their ids are in the registry) end with the test.
        foreach (string exe in new[] { "MainEXE", "SyncEXE", "TickerEXE" })
        {
            int pid;
            if (int.TryParse(Get(exe), out pid) && pid != Process.GetCurrentProcess().Id)
            {
                try { Process.GetProcessById(pid).Kill(); } catch { }
            }
        }
        closer.Dispose();
        foreach (Form f in new List<Form>(OpenForms())) f.Dispose();
        try { Directory.Delete(Dir, true); } catch { }
    }

    /// <summary>Runs the message loop until the condition holds (or fails after the timeout).</summary>
    public static void Pump(Func<bool> until, int timeoutMs = 20000)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (!until())
        {
            if (sw.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("condition not met in " + timeoutMs + " ms");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public static void Pump(int ms)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public static int ClosedPort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}

/// <summary>Reaches the private parts of the programs' forms, as their event handlers do.</summary>
public static class Private
{
    public static T Get<T>(object target, string field)
    {
        for (Type t = target.GetType(); t != null; t = t.BaseType)
        {
            FieldInfo f = t.GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            if (f != null) return (T)f.GetValue(target);
        }
        throw new MissingFieldException(field);
    }

    public static object Call(object target, string method, params object[] args)
    {
        for (Type t = target.GetType(); t != null; t = t.BaseType)
        {
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
            {
                if (m.Name == method && m.GetParameters().Length == args.Length)
                {
                    try { return m.Invoke(m.IsStatic ? null : target, args); }
                    catch (TargetInvocationException e) { throw e.InnerException; }
                }
            }
        }
        throw new MissingMethodException(method);
    }

    /// <summary>Raises a control event handler the way the control would.</summary>
    public static void Click(object form, string handler)
    {
        Call(form, handler, null, EventArgs.Empty);
    }
}

/// <summary>
/// Feeds on 127.0.0.1, served by the test: each path answers its document after an optional
/// delay; a request carrying If-Modified-Since gets 304 once the path was served before.
/// </summary>
public class FeedServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly Dictionary<string, byte[]> docs = new Dictionary<string, byte[]>();
    private readonly Dictionary<string, int> delays = new Dictionary<string, int>();
    public readonly string Root;
    public int Requests;

    public FeedServer()
    {
        Root = "http://127.0.0.1:" + Device.ClosedPort() + "/";
        listener.Prefixes.Add(Root);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public string Add(string path, string body, int delayMs = 0)
    {
        return AddBytes(path, Encoding.UTF8.GetBytes(body), delayMs);
    }

    public string AddBytes(string path, byte[] body, int delayMs = 0)
    {
        lock (docs)
        {
            docs[path] = body;
            delays[path] = delayMs;
        }
        return Root + path;
    }

    public string AddFile(string path, string sample)
    {
        return Add(path, File.ReadAllText(Path.Combine(Device.Bin, "..", "stubs", "content", "127.0.0.1", "feeds", sample)).Replace("127.0.0.1:8642", Root.Substring(7).TrimEnd('/')));
    }

    private void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = listener.GetContext(); } catch { return; }
            ThreadPool.QueueUserWorkItem(delegate
            {
                Interlocked.Increment(ref Requests);
                string path = ctx.Request.Url.AbsolutePath.TrimStart('/');
                byte[] body; int delay;
                lock (docs)
                {
                    docs.TryGetValue(path, out body);
                    delays.TryGetValue(path, out delay);
                }
                Thread.Sleep(delay);
                try
                {
                    if (body == null) ctx.Response.StatusCode = 404;
                    else if (ctx.Request.Headers["If-Modified-Since"] != null) ctx.Response.StatusCode = 304;
                    else
                    {
                        ctx.Response.AddHeader("Last-Modified", "Mon, 14 Dec 2026 08:00:00 GMT");
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    ctx.Response.Close();
                }
                catch { }
            });
        }
    }

    public void Dispose()
    {
        listener.Close();
    }
}

/// <summary>The content server stand-in of stubs/, started for the test behind a proxy setting.</summary>
public class ContentServer : IDisposable
{
    private readonly Process process;
    public static int Port;

    public ContentServer()
    {
        int port = Port = Device.ClosedPort();
        process = Process.Start(new ProcessStartInfo("python3",
            "\"" + Path.Combine(Device.Bin, "..", "stubs", "server", "content_server.py") + "\" --port " + port)
            { UseShellExecute = false, RedirectStandardOutput = true });
        process.StandardOutput.ReadLine();
        WebRequest.DefaultWebProxy = Device.Proxy(port);
    }

    public void Dispose()
    {
        try { process.Kill(); } catch { }
        Port = 0;
        WebRequest.DefaultWebProxy = Device.Proxy(Device.ClosedPort());
    }
}
