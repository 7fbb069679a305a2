/*
 * Test harness for the WinForms client. Ui keeps one STA thread running a message loop and runs
 * every call on it, starting a new loop when a test's Application.Exit has ended the old one. Gui
 * wraps a MainForm created on that thread and reaches its private fields and methods by
 * reflection, clicking and typing as a user would and polling with Ui.Until. World starts the
 * control plane as its own process with a fresh temporary database, wipes the client's settings
 * folders, writes account.json pointing the client at that plane, and seeds nodes, users and cards
 * through the admin API. Tests create a World first, then call Gui.Start.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using GarlaTix.ClientGui;
using GarlaTix.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarlaTix.Tests;

/// <summary>One UI thread for the whole run; every MainForm lives on it.</summary>
public static class Ui
{
    /// <summary>
    /// One started UI thread: Host is a hidden form whose handle is the target for BeginInvoke, and
    /// Ended is set once Application.Run has returned.
    /// </summary>
    private sealed class Loop
    {
        public Form Host = null!;
        public Thread Thread = null!;
        /// <summary>
        /// Volatile because the UI thread writes it while callers in Current and Run read it from
        /// other threads.
        /// </summary>
        public volatile bool Ended;
    }

    /// <summary>
    /// Null until the first call to Current, and replaced each time a loop has ended.
    /// </summary>
    private static Loop? _loop;

    /// <summary>The UI thread, started again when a test's Application.Exit has ended its loop.</summary>
    private static Loop Current()
    {
        if (_loop is { Ended: false }) return _loop;
        // Waits for the old thread to finish, since Ended is set only after its Application.Run
        // returned.
        _loop?.Thread.Join();
        var loop = new Loop();
        // Current returns only after Host's handle exists, so the first BeginInvoke always has a
        // window to post to.
        using var ready = new ManualResetEventSlim();
        loop.Thread = new Thread(() =>
        {
            loop.Host = new Form { ShowInTaskbar = false };
            // Reading Handle creates the window on this thread; without it InvokeRequired would
            // report false and calls would run on the caller's thread.
            _ = loop.Host.Handle;
            ready.Set();
            // Runs with no main form until Application.Exit, and only then sets Ended.
            Application.Run();
            loop.Ended = true;
        }) { IsBackground = true };
        // WinForms needs a single-threaded apartment, so this must be set before Start.
        loop.Thread.SetApartmentState(ApartmentState.STA);
        loop.Thread.Start();
        ready.Wait();
        return _loop = loop;
    }

    /// <summary>
    /// Runs f on the UI thread and returns its result; EndInvoke rethrows any exception f threw. If
    /// the loop ends before the call completes, the outer loop asks Current for a new thread and
    /// posts f again.
    /// </summary>
    public static T Run<T>(Func<T> f)
    {
        while (true)
        {
            var loop = Current();
            // Nested calls, such as Text calling Get, are already on the UI thread and run
            // directly instead of posting to themselves and waiting forever.
            if (!loop.Host.InvokeRequired) return f();
            var call = loop.Host.BeginInvoke(f);
            // Waits in 100 ms slices and also stops when the loop has ended, so a call to a dead
            // loop cannot hang the test.
            while (!call.AsyncWaitHandle.WaitOne(100) && !loop.Ended) { }
            if (call.IsCompleted) return (T)loop.Host.EndInvoke(call)!;
        }
    }

    /// <summary>
    /// Wraps the action to return null, so it uses the same posting and retry path.
    /// </summary>
    public static void Run(Action a) => Run<object?>(() => { a(); return null; });

    public static async Task Until(Func<bool> done, int seconds = 20, string what = "")
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        // done is checked before the deadline, so it runs at least once even with zero seconds;
        // with 10 seconds it is checked about 100 times.
        while (!Run(done))
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("waited for " + what);
            // The delay happens off the UI thread, so the loop can process messages between
            // checks.
            await Task.Delay(100);
        }
    }
}

/// <summary>MainForm as a person uses it, its parts reached by name.</summary>
public sealed class Gui : IDisposable
{
    /// <summary>
    /// Reaches MainForm's private instance fields and methods as well as its public ones.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    public MainForm Form { get; }

    private Gui(MainForm form) => Form = form;

    /// <summary>
    /// Created and shown on the UI thread, so the form's handle belongs to that thread.
    /// </summary>
    public static Gui Start() => Ui.Run(() => { var f = new MainForm(); f.Show(); return new Gui(f); });

    /// <summary>
    /// Finds the field by name and casts its value to T; a misspelt name fails inside GetValue, and
    /// a null value stays null, which Info relies on.
    /// </summary>
    public T Get<T>(string field) => Ui.Run(() => (T)typeof(MainForm).GetField(field, Any)!.GetValue(Form)!);

    /// <summary>
    /// Returns what the method returns; an async method's Task is handed back but not awaited here.
    /// </summary>
    public object? Call(string method, params object[] args) => Ui.Run(() => typeof(MainForm).GetMethod(method, Any)!.Invoke(Form, args));

    public string Text(string field) => Ui.Run(() => Get<Control>(field).Text);

    public void Type(string field, string text) => Ui.Run(() => Get<Control>(field).Text = text);

    /// <summary>
    /// Raises the protected OnClick, so Click handlers run without checking Enabled or Visible; the
    /// caller must already be on the UI thread.
    /// </summary>
    public static void Click(Control c) => typeof(Control).GetMethod("OnClick", Any)!.Invoke(c, new object[] { EventArgs.Empty });

    public void Click(string field) => Ui.Run(() => Click(Get<Control>(field)));

    /// <summary>The visible control of type T (optionally with this text) anywhere in the window.</summary>
    public T? Find<T>(string? text = null) where T : Control => Ui.Run(() => All(Form).OfType<T>()
        .FirstOrDefault(c => c.Visible && (text is null || c.Text == text)));

    /// <summary>Clicks the control showing this text once it is on screen (dialogs animate in).</summary>
    public async Task Press(string text)
    {
        // Waits up to 10 s for a visible control whose text matches exactly, because dialogs
        // animate in.
        await Ui.Until(() => All(Form).Any(c => c.Visible && c.Text == text), 10, text);
        // Searches again on the UI thread and clicks the first match in tree order.
        Ui.Run(() => Click(All(Form).First(c => c.Visible && c.Text == text)));
    }

    /// <summary>
    /// Matches any substring of a visible control's text, not the whole text.
    /// </summary>
    public bool Shows(string text) => Ui.Run(() => All(Form).Any(c => c.Visible && c.Text.Contains(text)));

    /// <summary>The text boxes of the dialog in this panel field, filled in order.</summary>
    public async Task Fill(string panel, params string[] values)
    {
        // Waits until the panel shows exactly as many visible text boxes as there are values.
        await Ui.Until(() => All(Get<Control>(panel)).OfType<TextBox>().Count(b => b.Visible) == values.Length, 10, panel);
        Ui.Run(() =>
        {
            // Fills the TextBoxes in tree order, first value into the first box, whether or not
            // each box is visible.
            var boxes = All(Get<Control>(panel)).OfType<TextBox>().ToArray();
            for (var i = 0; i < values.Length; i++) boxes[i].Text = values[i];
        });
    }

    /// <summary>The message of the confirm / info dialog once it shows, which is then closed with its button.</summary>
    public async Task<string> Info()
    {
        // Reads the field as nullable so the check is false, not a failure, while no confirm panel
        // exists yet.
        await Ui.Until(() => Get<Control?>("_confirmPanel") is { Visible: true } p && All(p).OfType<FlatButton>().Any(b => b.Visible), 10, "info dialog");
        // Expects the panel's Tag to be an object array whose element 1 is the message Label.
        var text = Ui.Run(() => ((Label)((object[])Get<Control>("_confirmPanel").Tag!)[1]).Text);
        Ui.Run(() => Click(All(Get<Control>("_confirmPanel")).OfType<FlatButton>().First()));
        // Waits until the panel is hidden, so the next Info does not pick up this dialog again.
        await Ui.Until(() => !Get<Control>("_confirmPanel").Visible, 10, "info dialog closed");
        return text;
    }

    /// <summary>
    /// Depth-first with each parent before its children; it is lazy, so every caller enumerates it
    /// inside Ui.Run or Until.
    /// </summary>
    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// Both checks are needed so a moment when both pages are shown during the switch does not
    /// count as the main page.
    /// </summary>
    public bool OnMainPage => Ui.Run(() => Get<Panel>("_mainPage").Visible && !Get<Panel>("_loginPage").Visible);

    /// <summary>A picture of the window, kept beside the tests for a person to look at.</summary>
    public async Task Shot(string name)
    {
        // Waits up to 5 s for fade and splash controls to go away, then 300 ms more before
        // capturing.
        await Ui.Until(() => !All(Form).Any(c => c is SnapshotFade or RotateSplash), 5, "animations");
        await Task.Delay(300);
        Ui.Run(() => Capture(name));
    }

    private void Capture(string name)
    {
        Form.Refresh();
        // Refresh and DoEvents let pending paints finish before the screen is copied.
        Application.DoEvents();
        using var bmp = new Bitmap(Form.Width, Form.Height);
        // Copies pixels from the screen at the form's position, so anything on top of the form is
        // captured too.
        using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(Form.Location, Point.Empty, Form.Size);
        // Pictures go to a screens folder in the test output, and a repeated name overwrites the
        // earlier picture.
        Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "screens"));
        bmp.Save(Path.Combine(AppContext.BaseDirectory, "screens", name + ".png"));
    }

    public async Task LogIn(string user, string pass)
    {
        Type("_user", user);
        Type("_pass", pass);
        Click("_loginBtn");
        // Stops waiting on either the main page or any login message, and the assert then shows
        // that message as the failure text.
        await Ui.Until(() => OnMainPage || Text("_loginMsg").Length > 0, 30, "login");
        Assert.True(OnMainPage, Text("_loginMsg"));
        // Waits for the overlay to hide, so later clicks reach the main page.
        await Ui.Until(() => !Get<Control>("_overlay").Visible, 10, "overlay gone");
    }

    public void Dispose() => Ui.Run(() =>
    {
        // Sets _reallyExit before disposing; the tray icon is disposed so it does not outlive the
        // form.
        typeof(MainForm).GetField("_reallyExit", Any)!.SetValue(Form, true);
        (typeof(MainForm).GetField("_tray", Any)!.GetValue(Form) as NotifyIcon)?.Dispose();
        Form.Dispose();
    });
}

/// <summary>The control plane as its own program, a fresh database, and the client's saved settings cleared.</summary>
public sealed class World : IDisposable
{
    public const string Secret = "gui-test-secret-0123";
    /// <summary>
    /// Both keys come from Secret, which the plane also receives as NETLINK_HMAC_SECRET, with a
    /// different label for the admin key and the node key.
    /// </summary>
    public static readonly string AdminKey = SharedKey.Derive(Secret, "admin-plane");
    public static readonly string NodeKey = SharedKey.Derive(Secret, "node-plane");
    private readonly Proc _plane;
    public string Url { get; }
    /// <summary>
    /// Debug build output of the control plane; the project must be built before the tests run.
    /// </summary>
    public static string PlaneDir => Path.Combine(Proc.Root, "src", "GarlaTix.ControlPlane", "bin", "Debug", "net10.0");
    public HttpClient Admin { get; }

    public World(Dictionary<string, string>? env = null)
    {
        // Removes both settings folders under both AppData roots, so no remembered account or
        // settings carry over from an earlier test.
        foreach (var dir in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
        {
            foreach (var sub in new[] { "GarlaTix", "FlashLink" })
            {
                var p = Path.Combine(Environment.GetFolderPath(dir), sub);
                if (Directory.Exists(p)) Directory.Delete(p, true);
            }
        }
        // Fixes the client language, so texts compared through Lang.T and the server's own texts
        // are in one language.
        Lang.Set(Lang.ZhCn);
        var port = FreePort();
        // The plane gets port in GARLATIX_HTTP_PORT while Admin and the client use port + 1; for
        // example, FreePort 5000 gives a Url on port 5001.
        Url = $"http://127.0.0.1:{port + 1}";
        // Each World gets its own randomly named database file, so every test starts empty.
        var vars = new Dictionary<string, string>
        {
            ["GARLATIX_HTTP_PORT"] = port.ToString(), ["GARLATIX_DB"] = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db"),
            ["NETLINK_HMAC_SECRET"] = Secret, ["Logging__LogLevel__Default"] = "Warning",
        };
        // Entries from the caller replace the defaults above.
        foreach (var kv in env ?? new()) vars[kv.Key] = kv.Value;
        // These are set on the test process itself rather than passed in vars.
        Environment.SetEnvironmentVariable("FL_PAY_BASE", Url);
        Environment.SetEnvironmentVariable("FL_SITE", Url);
        _plane = new Proc(Path.Combine(PlaneDir, "GarlaTix.ControlPlane"), [], env: vars);
        Admin = new HttpClient { BaseAddress = new Uri(Url) };
        Admin.DefaultRequestHeaders.Add("X-Admin-Key", AdminKey);
        // Polls health up to 100 times, 100 ms apart; if the plane never answers, the loop simply
        // ends and nothing is thrown.
        for (var i = 0; i < 100; i++)
        {
            // A refused connection and a non-success status both land in the catch and are
            // retried.
            try { Admin.GetAsync("/api/health").Result.EnsureSuccessStatusCode(); break; }
            catch { Thread.Sleep(100); }
        }
        // Writes an empty user and this plane's Url, so the next MainForm starts pointed at this
        // World.
        File.WriteAllText(SavedPath, JsonSerializer.Serialize(new { User = "", Server = Url }));
    }

    public static string SavedPath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarlaTix");
            // Recreates the folder that the constructor deleted, so the write to account.json
            // succeeds.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "account.json");
        }
    }

    public static int FreePort()
    {
        // Port 0 makes the system pick a free loopback TCP port, which is released again at once;
        // it is only free when checked.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var p = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    /// <summary>A node row that has sent its heartbeat, so logins can pick it.</summary>
    public void OnlineNode(string endpoint = "127.0.0.1:1")
    {
        // The node id must match the nodeId that User and Card assign to accounts.
        Admin.PostAsJsonAsync("/admin/nodes", new { id = "node-1", endpoint, region = "" }).Result.EnsureSuccessStatusCode();
        using var node = new HttpClient { BaseAddress = new Uri(Url) };
        node.DefaultRequestHeaders.Add("X-Node-Key", NodeKey);
        // The heartbeat, sent with the node key, is what marks node-1 online.
        node.PostAsJsonAsync("/api/node/heartbeat", new NodeHeartbeatRequest("node-1", 0)).Result.EnsureSuccessStatusCode();
    }

    /// <summary>An account on an online node, logged in through the client.</summary>
    public async Task<Gui> LoggedIn(string user, int days = 10)
    {
        // The node must be online and the user created before the client logs in.
        OnlineNode();
        User(user, days: days);
        var gui = Gui.Start();
        await gui.LogIn(user, "secret1");
        return gui;
    }

    /// <summary>
    /// Blocks on the admin call and throws if the plane refuses the user.
    /// </summary>
    public void User(string name, string pass = "secret1", int days = 10) =>
        Admin.PostAsJsonAsync("/admin/users", new { username = name, password = pass, days, nodeId = "node-1", tunIp = "", note = "" }).Result.EnsureSuccessStatusCode();

    public string Card(int days = 30)
    {
        // Each call gives a new code of "G-" and 10 hex characters.
        var card = "G-" + Guid.NewGuid().ToString("N").Substring(0, 10);
        // The expiry is sent as Unix seconds, days ahead of now.
        Admin.PostAsJsonAsync("/admin/cards", new { card, expire = DateTimeOffset.UtcNow.AddDays(days).ToUnixTimeSeconds(), nodeId = "node-1", tunIp = "", note = "" })
            .Result.EnsureSuccessStatusCode();
        return card;
    }

    public JsonElement Get(string path) => Admin.GetFromJsonAsync<JsonElement>(path).Result;

    public void Dispose()
    {
        Admin.Dispose();
        // The admin client is disposed first, then the plane process.
        _plane.Dispose();
    }
}
