using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using QuickSet.Runtime;
using Rhino;
using Rhino.DocObjects;
using Xunit;

namespace QuickSet.Tests;

public class RuntimeStoreTests
{
    static PresetParameterState State(double value) => new PresetParameterState { Id = Guid.NewGuid(), Type = "slider", NumericValue = value };

    [Fact]
    public void PresetsAndHistoryRoundTrip()
    {
        var script = Path.Combine(RuntimeScript.NewFolder(), "Chair.gh");
        PresetManager.SavePreset(script, "  Tall  ", new[] { State(4), new PresetParameterState { Id = Guid.Empty, Type = "slider" } });
        Assert.Equal(4, PresetManager.LoadPreset(script, "tall").Parameters.Single().NumericValue);
        Assert.Equal(1, PresetManager.GetPresetSummaries(script)["Tall"].ParameterCount);
        Assert.Empty(PresetManager.GetPresetSummaries(script + "x"));
        Assert.Throws<ArgumentException>(() => PresetManager.SavePreset(script, " ", new[] { State(1) }));
        Assert.True(PresetManager.DeletePreset(script, "Tall"));
        Assert.False(PresetManager.DeletePreset(script, "Tall"));
        Assert.Null(PresetManager.LoadPreset(script, "Tall"));

        HistoryManager.Clear();
        var first = HistoryManager.Add(script, "Chair", new BakeSettingsSnapshot { Layer = "Bakes" }, new[] { State(1) });
        for (int i = 0; i < 50; i++) HistoryManager.Add(script, "Chair " + i, new BakeSettingsSnapshot(), new[] { State(i) });
        var all = HistoryManager.GetAll();
        Assert.Equal(50, all.Count);
        Assert.Null(HistoryManager.Get(first.Id));
        Assert.Equal("Chair 49", all[0].ScriptName);
        Assert.True(HistoryManager.Delete(all[0].Id));
        Assert.False(HistoryManager.Delete(all[0].Id));
        HistoryManager.Clear();
        Assert.Empty(HistoryManager.GetAll());
    }

    [Fact]
    public void LocalLibraryKeepsFavouritesRecentAndFolders()
    {
        var folder = RuntimeScript.NewFolder();
        var chair = Path.Combine(folder, "Chair.gh");
        Assert.True(LocalLibraryManager.ToggleFavorite(chair).IsFavorite);
        LocalLibraryManager.RecordOpened(chair);
        Assert.Equal(2, LocalLibraryManager.RecordOpened(Path.Combine(folder, ".", "Chair.gh")).OpenCount);
        var meta = LocalLibraryManager.GetMetadata(new[] { chair }).Values.Single();
        Assert.Equal((true, 2), (meta.IsFavorite, meta.OpenCount));
        Assert.Empty(LocalLibraryManager.GetMetadata(new[] { Path.Combine(folder, "Other.gh") }));
        LocalLibraryManager.ClearRecent();
        meta = LocalLibraryManager.GetMetadata(new[] { chair }).Values.Single();
        Assert.Equal((true, 0, (DateTime?)null), (meta.IsFavorite, meta.OpenCount, meta.LastOpenedUtc));
        Assert.False(LocalLibraryManager.SetFavorite(chair, false).IsFavorite);

        Assert.True(LocalLibraryManager.AddFolder(folder));
        Assert.False(LocalLibraryManager.AddFolder(folder + Path.DirectorySeparatorChar));
        Assert.Contains(folder, LocalLibraryManager.GetFolders());
        Assert.True(LocalLibraryManager.RemoveFolder(folder));
        Assert.False(LocalLibraryManager.RemoveFolder(folder));
    }

    [Fact]
    public void BakeCleanupDeletesUnprotectedInputsOnlyAfterACompleteBake()
    {
        var doc = RhinoDoc.Create(null);
        var locked = doc.Layers.Add(new Layer { Name = "Locked", IsLocked = true });
        var child = doc.Layers.Add(new Layer { Name = "Child", ParentLayerId = doc.Layers[locked].Id });
        var linked = doc.Layers.Add(new Layer { Name = "Linked", IsReference = true });
        Guid On(int layer) => doc.Objects.Add(RuntimeScript.Triangle(1), new ObjectAttributes { LayerIndex = layer });
        var free = On(0);
        var lockedObject = On(0);
        doc.Objects.Lock(lockedObject, true);
        var inputs = new[] { free, lockedObject, On(child), On(linked) };
        var baked = new[] { On(0) };

        Assert.Equal(0, BakeInputCleanup.DeleteAfterSuccessfulBake(doc, inputs, baked, 1, 1));
        Assert.Equal(0, BakeInputCleanup.DeleteAfterSuccessfulBake(doc, inputs, baked, 2, 0));
        Assert.Equal(0, BakeInputCleanup.DeleteAfterSuccessfulBake(doc, inputs, new[] { Guid.NewGuid() }, 1, 0));
        Assert.All(inputs, id => Assert.NotNull(doc.Objects.FindId(id)));

        Assert.Equal(1, BakeInputCleanup.DeleteAfterSuccessfulBake(doc, inputs.Concat(baked), baked, 1, 0));
        Assert.Null(doc.Objects.FindId(free));
        Assert.All(inputs.Skip(1).Concat(baked), id => Assert.NotNull(doc.Objects.FindId(id)));
        Assert.Equal("Locked::Child", doc.Layers[child].FullPath);
    }

    [Fact]
    public void BakeMeshQualityNamesTheMeshingParameters()
    {
        Assert.Equal(("fine", "default", "default"), (QuickSetBakeMeshing.Normalize("fine"), QuickSetBakeMeshing.Normalize("Fine"), QuickSetBakeMeshing.Normalize(null)));
        Assert.Null(QuickSetBakeMeshing.Create("default"));
        Assert.False(QuickSetBakeMeshing.Create("medium").SimplePlanes);
        Assert.True(QuickSetBakeMeshing.Create("fast").Density < QuickSetBakeMeshing.Create("fine").Density);
    }

    /// <summary>Serves each path's bytes on 127.0.0.1 and counts the requests.</summary>
    internal sealed class LocalServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        public int Requests;
        public string Root { get; }
        public LocalServer(Dictionary<string, byte[]> files)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Root = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Root);
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); } catch { return; }
                    Interlocked.Increment(ref Requests);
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
    public async Task OnlineCacheDownloadsReusesAndForgets()
    {
        var source = new RuntimeScript().Write(RuntimeScript.NewFolder(), "Stool");
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            using (var entry = archive.CreateEntry("pkg/Lamp.gh").Open()) entry.Write(File.ReadAllBytes(source));
            using (var entry = archive.CreateEntry("pkg/Lamp.3dm").Open()) entry.WriteByte(1);
        }
        using var server = new LocalServer(new Dictionary<string, byte[]> { ["/stool.gh"] = File.ReadAllBytes(source), ["/lamp.zip"] = zip.ToArray() });
        OnlineScriptCache.Forget("free-1"); OnlineScriptCache.Forget("paid-1");

        var progress = new List<int>();
        var stool = await OnlineScriptCache.DownloadAsync("free-1", "Stool.gh", server.Root + "stool.gh", progress.Add);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(stool));
        Assert.Equal(100, progress.Last());
        Assert.Equal("free-1", OnlineScriptCache.ScriptIdFor(stool));
        Assert.Null(OnlineScriptCache.ScriptIdFor(source));
        Assert.Equal(stool, await OnlineScriptCache.DownloadAsync("free-1", "Stool.gh", server.Root + "stool.gh"));
        Assert.Equal(1, server.Requests);

        var lamp = await OnlineScriptCache.DownloadAsync("paid-1", "Lamp.zip", server.Root + "lamp.zip");
        Assert.Equal("Lamp.gh", Path.GetFileName(lamp));
        Assert.Equal("Lamp.3dm", Path.GetFileName(OnlineScriptCache.FindExampleModel(lamp)));
        await Assert.ThrowsAsync<HttpRequestException>(() => OnlineScriptCache.DownloadAsync("gone-1", "Gone.gh", server.Root + "gone.gh"));
        var entries = OnlineScriptCache.GetCachedEntries();
        Assert.Equal((stool, lamp), (entries["free-1"], entries["paid-1"]));

        OnlineScriptCache.RecordAccess("free-1", "free");
        OnlineScriptCache.RecordAccess("paid-1", "patreon");
        Assert.True(OnlineScriptCache.MayOpen(stool, out _));
        AccessPass.Forget();
        Assert.False(OnlineScriptCache.MayOpen(lamp, out _));
        OnlineScriptCache.ForgetPaidScripts();
        Assert.False(Directory.Exists(Path.GetDirectoryName(lamp)));
        Assert.True(File.Exists(stool));
        OnlineScriptCache.Forget("free-1");
        Assert.False(File.Exists(stool));

        await OnlineScriptCache.DownloadAsync("free-1", "Stool.gh", server.Root + "stool.gh");
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(stool))) File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-31));
        Assert.False(OnlineScriptCache.GetCachedEntries().ContainsKey("free-1"));
        OnlineScriptCache.SweepExpired();
        Assert.False(Directory.Exists(Path.GetDirectoryName(stool)));
    }
}
