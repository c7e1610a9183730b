/*
 * Tests online scripts and the account through a PanelTests instance owned by each test, plus a
 * temporary folder for the recording browser. Until pumps Rhino's loop for up to 10 seconds while
 * downloads, the local server and sign-in run on other threads. Download and Results pair each
 * download with its posted result. Cache seeds the online cache with or without an access record.
 * LocalServer serves fixed bytes by path and counts the requests, which the download test uses to
 * tell a cached copy from a fetch. Dispose clears the environment variables the tests set, then
 * disposes the panel.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Grasshopper;
using QuickSet.Auth;
using QuickSet.Runtime;
using Xunit;

namespace QuickSet.Tests;

// Online scripts and the account, driven as the page drives the panel (PanelTests' way), with script files served from
// 127.0.0.1 and the system browser played by a script that records the addresses it is asked to open.
public sealed class PanelOnlineTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own panel and folder.
    /// </summary>
    readonly PanelTests _panel = new PanelTests();
    readonly string _folder = Directory.CreateTempSubdirectory("quickset-online").FullName;

    public void Dispose()
    {
        // Clearing BROWSER and the sign-in address keeps later tests off the recording browser.
        Environment.SetEnvironmentVariable("BROWSER", null);
        Environment.SetEnvironmentVariable("QUICKSET_SIGNIN_URL", null);
        _panel.Dispose();
    }

    JsonElement Last(string type) => PanelTests.Payload(_panel.Posted(type).Last());

    // Pumps Rhino's loop until `done` holds (downloads and the browser finish on other threads).
    internal static void Until(Func<bool> done)
    {
        // The loop idles in 50 ms steps until done holds or 10 seconds pass. The final assert
        // fails the test on a timeout instead of returning quietly.
        for (var until = DateTime.UtcNow.AddSeconds(10); !done() && DateTime.UtcNow < until;) PanelTests.Idle(0.05);
        Assert.True(done());
    }

    List<JsonElement> Results() => _panel.Posted("QUICKSET_DOWNLOAD_RESULT").Select(PanelTests.Payload).ToList();

    JsonElement Download(string id, string name, string url, string extra = "")
    {
        int before = Results().Count;
        // The tier is always free. extra appends flags such as &force=true, and only the url is
        // escaped.
        _panel.Go($"downloadscript?id={id}&name={name}&url={Uri.EscapeDataString(url)}&tier=free{extra}");
        // Waiting for the count to rise keeps an earlier result from being taken as this one.
        Until(() => Results().Count > before);
        return Results().Last();
    }

    // The system browser: a program that notes each address it is given.
    string Browser()
    {
        string log = Path.Combine(_folder, "browser.log"), program = Path.Combine(_folder, "browser.sh");
        // The script appends its first argument to the log, one line for each address opened.
        File.WriteAllText(program, $"#!/bin/sh\necho \"$1\" >> '{log}'\n");
        // The script must be executable to run as the browser.
        File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("BROWSER", program);
        return log;
    }

    /// <summary>
    /// It returns an empty array until the first address creates the log.
    /// </summary>
    string[] Opened(string log) => File.Exists(log) ? File.ReadAllLines(log) : Array.Empty<string>();

    // A script file placed in the online cache as a download leaves it, with the tier it was granted at (null: none).
    string Cache(string id, string tier)
    {
        // Forgetting the id first clears any earlier record. A null tier leaves no access record,
        // which makes the script show as needing an access check.
        OnlineScriptCache.Forget(id);
        string path = OnlineScriptCache.PathFor(id, "Lift.gh");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.Copy(_panel.WriteScript(), path);
        if (tier != null) OnlineScriptCache.RecordAccess(id, tier);
        return path;
    }

    /// <summary>Serves each path's bytes on 127.0.0.1 and counts the requests.</summary>
    sealed class LocalServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        public int Requests;
        public string Root { get; }
        public LocalServer(Dictionary<string, byte[]> files)
        {
            // Binding to port 0 gets a free port from the system; it is released for HttpListener
            // to take.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Root = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Root);
            _listener.Start();
            // A background loop answers one request at a time.
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContextAsync throws once Dispose closes the listener, and that ends the
                    // loop.
                    try { context = await _listener.GetContextAsync(); } catch { return; }
                    // Requests is counted on the server thread and read on the test thread, so it
                    // is incremented atomically.
                    Interlocked.Increment(ref Requests);
                    // The match is on the absolute path, such as /lift.gh; other paths, such as
                    // /gone.gh, get a 404.
                    if (files.TryGetValue(context.Request.Url.AbsolutePath, out var bytes))
                    {
                        context.Response.ContentLength64 = bytes.Length;
                        await context.Response.OutputStream.WriteAsync(bytes);
                    }
                    else context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
        }
        public void Dispose() => _listener.Close();
    }

    [Fact]
    public void DownloadScriptReportsProgressUnpacksPackagesReusesFreshCopiesUnlessForcedAndReportsFailures()
    {
        _panel.Open();
        byte[] script = File.ReadAllBytes(_panel.WriteScript());
        byte[] Pack(params string[] names)
        {
            var zip = new MemoryStream();
            // The archive must be disposed to finish the zip, and leaveOpen keeps the MemoryStream
            // readable for ToArray.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                foreach (string name in names)
                {
                    var entry = archive.CreateEntry(name);
                    entry.LastWriteTime = DateTimeOffset.Now.AddDays(-90); // packed from files saved long ago
                    using var stream = entry.Open();
                    stream.Write(script);
                }
            return zip.ToArray();
        }
        using var server = new LocalServer(new() { ["/lift.gh"] = script, ["/lamp.zip"] = Pack("pkg/Lamp.gh", "pkg/Lamp.3dm"), ["/lamp2.zip"] = Pack("pkg/Lamp_v2.gh") });
        // The never-answering listener keeps slow-1 pending throughout. Later downloads still
        // finish, and slow-1 never reports a result.
        var silent = new TcpListener(IPAddress.Loopback, 0); // takes the connection and never answers
        silent.Start();
        OnlineScriptCache.Forget("free-1");
        OnlineScriptCache.Forget("pkg-1");

        _panel.Go($"downloadscript?id=slow-1&name=Slow.gh&url={Uri.EscapeDataString($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/slow.gh")}");
        PanelTests.Idle(0.2);
        JsonElement lift = Download("free-1", "Lift.gh", server.Root + "lift.gh");
        Assert.True(lift.GetProperty("ok").GetBoolean());
        Assert.Equal(script, File.ReadAllBytes(lift.GetProperty("path").GetString()!));
        // The last progress message reaches 100 percent.
        Assert.Equal(100, Last("QUICKSET_DOWNLOAD_PROGRESS").GetProperty("percent").GetInt32());

        // Request counts run as follows: the first lift fetch makes 1, the repeat is served from
        // the cache and stays at 1, and force fetches again for 2. The first lamp download makes
        // 3, and its repeat stays at 3.
        Assert.Equal(lift.GetProperty("path").GetString(), Download("free-1", "Lift.gh", server.Root + "lift.gh").GetProperty("path").GetString());
        Assert.Equal(1, server.Requests);
        Download("free-1", "Lift.gh", server.Root + "lift.gh", "&force=true");
        Assert.Equal(2, server.Requests);

        JsonElement lamp = Download("pkg-1", "Lamp.zip", server.Root + "lamp.zip");
        // From the package, the .gh entry is opened, not the .3dm.
        Assert.EndsWith(Path.Combine("pkg", "Lamp.gh"), lamp.GetProperty("path").GetString());
        Assert.Equal(lamp.GetProperty("path").GetString(), Download("pkg-1", "Lamp.zip", server.Root + "lamp.zip").GetProperty("path").GetString());
        Assert.Equal(3, server.Requests);
        // An update whose script has another name opens the new script.
        Assert.EndsWith("Lamp_v2.gh", Download("pkg-1", "Lamp.zip", server.Root + "lamp2.zip", "&force=true").GetProperty("path").GetString());

        JsonElement gone = Download("gone-1", "Gone.gh", server.Root + "gone.gh");
        Assert.False(gone.GetProperty("ok").GetBoolean());
        // The server's 404 status appears in the error text.
        Assert.Contains("404", gone.GetProperty("error").GetString());
        Assert.DoesNotContain(Results(), result => result.GetProperty("scriptId").GetString() == "slow-1");
        silent.Stop();
    }

    [Fact]
    public void CachedScriptsShowWhichNeedAnAccessCheckAndAccessRepliesMarkOrForgetThem()
    {
        // Loading the plug-in sweeps away a cached script whose files are all over 30 days old; one whose definition alone is
        // that old stays but is not listed.
        string swept = Cache("old-1", null), stale = Cache("old-2", "free");
        // Every file in old-1's folder, and old-2's definition, is set 31 days back before Open.
        foreach (string file in Directory.GetFiles(Path.GetDirectoryName(swept)!).Append(stale)) File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-31));
        _panel.Open();
        Assert.False(Directory.Exists(Path.GetDirectoryName(swept)));
        Cache("new-1", null);
        Cache("free-2", "free");
        Cache("paid-2", "patreon");
        bool NeedsCheck(string id) => Last("CACHED_SCRIPTS").EnumerateArray().Single(e => e.GetProperty("id").GetString() == id).GetProperty("needsAccessCheck").GetBoolean();

        _panel.Go("getcachedscripts");
        // new-1 has no recorded access, so it needs a check until accessconfirmed.
        Assert.True(NeedsCheck("new-1"));
        Assert.False(NeedsCheck("free-2"));
        Assert.DoesNotContain("\"old-2\"", _panel.Posted("CACHED_SCRIPTS").Last());
        _panel.Go("accessconfirmed?id=new-1");
        _panel.Go("getcachedscripts");
        Assert.False(NeedsCheck("new-1"));

        // A refusal removes free-2 from the list.
        _panel.Go("accessrefused?id=free-2");
        Assert.DoesNotContain("\"free-2\"", _panel.Posted("CACHED_SCRIPTS").Last());
        string revision = AccessPass.Revision;
        // Forgetting paid scripts drops paid-2, keeps new-1 and changes the pass revision.
        _panel.Go("forgetpaidscripts");
        string listed = _panel.Posted("CACHED_SCRIPTS").Last();
        Assert.DoesNotContain("\"paid-2\"", listed);
        Assert.Contains("\"new-1\"", listed);
        Assert.NotEqual(revision, AccessPass.Revision);
    }

    [Fact]
    public void ACachedSupporterScriptIsRefusedWithoutAValidPassAndAFreeOneOpens()
    {
        _panel.Open();
        string paid = Cache("paid-3", "patreon"), free = Cache("free-3", "free");

        // The paid script is refused with its id and nothing is loaded; the free one opens under
        // its id.
        _panel.Go("loadscript?path=" + Uri.EscapeDataString(paid));
        JsonElement refused = Last("SCRIPT_LOAD_FAILED");
        Assert.Equal("access_refused", refused.GetProperty("reason").GetString());
        Assert.Equal("paid-3", refused.GetProperty("scriptId").GetString());
        Assert.Empty(_panel.Posted("SCRIPT_LOADED"));

        _panel.Go("loadscript?path=" + Uri.EscapeDataString(free));
        Assert.Equal("free-3", Last("SCRIPT_LOADED").GetProperty("scriptId").GetString());
    }

    [Fact]
    public void StorePassIgnoresStaleOrUnverifiableTokensAndSignOutClosesTheScriptAndTheInspectedCopy()
    {
        Instances.ShowDocumentEditor();
        _panel.OpenScript();
        _panel.Go("inspectscript");
        var inspected = Instances.ActiveCanvas.Document;
        Assert.NotNull(inspected);
        string revision = AccessPass.Revision;

        // A revision that does not match is ignored. The matching one carries the token a.b, which
        // cannot be verified, so the state shows no expiry, no user and no compute.
        _panel.Go("storepass?token=a.b&revision=stale-" + revision);
        _panel.Go("storepass?token=a.b&revision=" + revision);
        _panel.Go("getpassstate");
        JsonElement state = Last("ACCESS_PASS_STATE");
        Assert.Equal(revision, state.GetProperty("revision").GetString());
        Assert.Equal(JsonValueKind.Null, state.GetProperty("expiresUtc").ValueKind);
        Assert.False(state.GetProperty("canCompute").GetBoolean());
        Assert.Equal(JsonValueKind.Null, state.GetProperty("userId").ValueKind);

        // Signing out disables the inspected copy, closes the script once and changes the
        // revision.
        _panel.Go("signout");
        PanelTests.Idle(0.2);
        Assert.False(inspected.Enabled);
        Assert.Single(_panel.Posted("SCRIPT_CLOSED"));
        Assert.NotEqual(revision, Last("ACCESS_PASS_STATE").GetProperty("revision").GetString());
        // This detaches the disabled copy from the canvas.
        Instances.ActiveCanvas.Document = null;
    }

    [Fact]
    public void SignInOpensTheBrowserWithALoopbackReturnAndTheReturnedTokenReachesThePage()
    {
        _panel.Open();
        string log = Browser();
        // The recording browser only logs this address and never fetches it.
        Environment.SetEnvironmentVariable("QUICKSET_SIGNIN_URL", "http://127.0.0.1:9/desktop-signin");
        _panel.Go("signin");
        Until(() => Opened(log).Length == 1);
        var address = new Uri(Opened(log)[0]);
        Assert.Equal("/desktop-signin", address.AbsolutePath);
        var query = System.Web.HttpUtility.ParseQueryString(address.Query);
        // The return address is a loopback listener, and state is the value it checks.
        Assert.StartsWith("http://127.0.0.1:", query["redirect_uri"]);

        using var browser = new HttpClient();
        // A state other than the one sent gets a 400; the matching state delivers the token to the
        // page.
        Assert.Equal(HttpStatusCode.BadRequest, browser.GetAsync(query["redirect_uri"] + "?id_token=forged&state=other").Result.StatusCode);
        Assert.True(browser.GetAsync(query["redirect_uri"] + "?id_token=token-1&state=" + query["state"]).Result.IsSuccessStatusCode);
        Until(() => _panel.Posted("DESKTOP_SIGNIN_RESULT").Count == 1);
        Assert.Equal("token-1", Last("DESKTOP_SIGNIN_RESULT").GetProperty("IdToken").GetString());

        // No return within the bound fails; a browser that cannot start tells the page at once.
        Assert.Throws<TimeoutException>(() => QuickSetFirebaseAuth.SignInWithBrowserAsync(TimeSpan.FromMilliseconds(300)).GetAwaiter().GetResult());
        // A browser path that does not exist makes signin post a failure.
        Environment.SetEnvironmentVariable("BROWSER", Path.Combine(_folder, "missing-browser"));
        _panel.Go("signin");
        Until(() => _panel.Posted("DESKTOP_SIGNIN_FAILED").Count == 1);
    }

    [Fact]
    public void OpenBrowserOpensOnlyHttpsAddressesOnTheQuickSetSiteAndPatreon()
    {
        _panel.Open();
        string log = Browser();
        foreach (string url in new[] { "http://www.patreon.com/quickset", "https://elsewhere.example/", "file:///etc/passwd",
                     "https://www.patreon.com/quickset", "https://quickset.example/account" })
            _panel.Go("openbrowser?url=" + Uri.EscapeDataString(url));
        // Once two addresses are in the log, the extra idle gives any other launch time to be
        // logged. Order() sorts the lines, since launches may finish in any order.
        Until(() => Opened(log).Length >= 2);
        PanelTests.Idle(0.3);
        // Only the two https addresses open; the http, other-host and file addresses do not.
        Assert.Equal(new[] { "https://quickset.example/account", "https://www.patreon.com/quickset" }, Opened(log).Order());
    }
}
