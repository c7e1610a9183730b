/*
 * Wires the panel to a hosted web page. The constructor loads the page and attaches a message
 * channel. Messages and navigations with quickset addresses reach HandleBridgeCommand, and
 * PostToWebView sends typed messages back on the UI thread. Tracked requests carry a session and
 * request ID, so repeats are dropped and each completion is reported once. Input changes from the
 * page are queued per kind, then OnIdleUpdate applies them through the engine in one pass and
 * redraws once. LoadScriptRuntime swaps in a new engine, hooks its events and tells the page what
 * the script exposes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Eto.Forms;
using QuickSet.Runtime;
using Rhino;

namespace QuickSet.UI.Panel;

// The panel's start, its bridge to the web interface, the queued input updates and the active script.
public partial class QuickSetWebPanel
{
    // User-dictionary keys written on every baked object.
    private const string BakeTagKey = "QuickSet.Script";
    private const string BakeRunIdKey = "QuickSet.BakeRunId";
    private const string BakeRestoreKey = "QuickSet.Restore";
    /// <summary>
    /// Holds the digest from BuildBakeInputSignature; MatchesBakeInputSignature compares it
    /// together with the script tag.
    /// </summary>
    private const string BakeInputSignatureKey = "QuickSet.InputSignature";
    /// <summary>
    /// Stored as a Guid string and parsed back by MatchesBakeOutputId.
    /// </summary>
    private const string BakeOutputIdKey = "QuickSet.OutputId";
    private const string BakeOutputNameKey = "QuickSet.OutputName";

    // The web interface is the QuickSet site's.
    private const string InterfaceAddress = "https://quickset.example/panel";

    private readonly WebView _webView;
    private readonly QuickSetPreviewConduit _conduit;
    private readonly FloatingVideoWindowHost _videoWindows;
    /// <summary>
    /// Captured when the panel is constructed. PostToWebView treats any other thread as a worker
    /// and hands the call to Rhino's UI thread.
    /// </summary>
    private readonly int _uiThreadId = Environment.CurrentManagedThreadId;
    private QuickSetEngine _engine;
    private WebMessageChannel _messageChannel;
    /// <summary>
    /// PostToWebView uses the message channel only while this is set; otherwise it falls back to
    /// running script in the page.
    /// </summary>
    private bool _channelListening;
    private InputGeometryVisibility _inputGeometryVisibility;
    /// <summary>
    /// IDs of controls whose type is geometry, collected from the parsed profile in
    /// LoadScriptRuntime.
    /// </summary>
    private readonly HashSet<Guid> _geometryInputIds = new HashSet<Guid>();

    private readonly Dictionary<Guid, double> _sliderUiVals = new Dictionary<Guid, double>();
    private readonly Dictionary<Guid, double> _sliderMappedVals = new Dictionary<Guid, double>();
    private readonly Dictionary<Guid, string> _sliderSteps = new Dictionary<Guid, string>();
    private readonly Dictionary<Guid, string> _sliderDecimals = new Dictionary<Guid, string>();
    private readonly Dictionary<Guid, string> _sliderExprs = new Dictionary<Guid, string>();
    /// <summary>
    /// Keyed by input ID, so a newer value for the same slider replaces an older one before the
    /// idle pass. Graph grips use queues instead, so every move is applied in order.
    /// </summary>
    private readonly Dictionary<Guid, SliderUpdate> _pendingSliderUpdates = new Dictionary<Guid, SliderUpdate>();
    private readonly Dictionary<Guid, bool> _pendingToggleUpdates = new Dictionary<Guid, bool>();
    private readonly Dictionary<Guid, (string, string)> _pendingStringUpdates = new Dictionary<Guid, (string, string)>();
    private readonly Queue<(Guid, int, double, double)> _pendingGraphUpdates = new Queue<(Guid, int, double, double)>();
    private readonly Queue<(Guid, string)> _pendingGraphTypeUpdates = new Queue<(Guid, string)>();

    private bool _solverLocked;
    private bool _solverDirty;
    private bool _previewInProgress;
    private bool _updateRequestedAfterSolve;
    private bool _updateScheduled;
    private int _updateScheduleGeneration;
    private int? _lastOutputCount;

    /// <summary>
    /// Maps a request key to Pending or Complete. BeginBridgeRequest uses it to drop repeats, and
    /// CompleteBridgeRequest uses it to answer only once.
    /// </summary>
    private readonly Dictionary<string, BridgeRequestState> _bridgeRequestStates = new Dictionary<string, BridgeRequestState>();
    /// <summary>
    /// Slider requests that are answered only after OnIdleUpdate has applied the queued values.
    /// </summary>
    private readonly HashSet<BridgeRequest> _pendingSliderAcknowledgements = new HashSet<BridgeRequest>();
    private string _bridgeSession;

    private List<Guid> _lastBakeObjectIds = new List<Guid>();
    private string _pendingRestoreToken;
    private Action _completePendingRestore;
    private UITimer _restoreReadyTimer;
    private string _bakeRelinkToken;
    private Func<string, string, int> _relinkBake;
    /// <summary>
    /// Cancelled on dispose and whenever a new download starts.
    /// </summary>
    private CancellationTokenSource _downloadCancellation;
    /// <summary>
    /// Objects added by the example model import, so RemoveExampleModel deletes exactly those.
    /// </summary>
    private readonly List<Guid> _exampleObjectIds = new List<Guid>();

    /// <summary>Rhino creates the panel when it is first opened; the plug-in registered its type.</summary>
    public QuickSetWebPanel()
    {
        _webView = new WebView();
        _webView.DocumentLoading += OnDocumentLoading;
        _conduit = new QuickSetPreviewConduit();
        // The video window host gets PostToWebView so it can message the page itself.
        _videoWindows = new FloatingVideoWindowHost(_webView, PostToWebView);
        AccessPass.Changed += OnAccessPassChanged;
        Content = _webView;
        _webView.Url = new Uri(InterfaceAddress);
        // Returns without attaching while no core is found; a later call that finds the same core
        // skips it.
        AttachMessageChannel();
        Logger.Log($"QuickSet panel created; interface at {InterfaceAddress}.");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unhooks the handler added in the constructor, so pass changes no longer reach this
            // panel.
            AccessPass.Changed -= OnAccessPassChanged;
            // Signals the running download, if any, to stop.
            _downloadCancellation?.Cancel();
            DisposeActiveScript(false);
            _videoWindows.Dispose();
        }
        base.Dispose(disposing);
    }

    // A pass stored, refreshed, expired or forgotten: the page learns the new state.
    private void OnAccessPassChanged() =>
        RhinoApp.InvokeOnUiThread(new Action(() => HandleBridgeCommand(new Uri("quickset://getpassstate"))));

    private void AttachMessageChannel()
    {
        object core = WebMessageChannel.FindCore(_webView);
        // With no core there is nothing to attach. When the channel already wraps this core,
        // repeated calls do not attach a second time.
        if (core == null || ReferenceEquals(core, _messageChannel?.Core))
            return;

        // Messages from the page carry the same quickset:// addresses as its navigations.
        _messageChannel = WebMessageChannel.TryAttach(core, message =>
        {
            // A message may arrive as a JSON string literal, so the surrounding quotes are trimmed
            // before parsing. Only absolute URIs with the quickset scheme reach
            // HandleBridgeCommand.
            if (Uri.TryCreate(message.Trim('"'), UriKind.Absolute, out Uri uri) && uri.Scheme == "quickset")
                HandleBridgeCommand(uri);
            else
                Logger.Verbose("Ignored a page message that is not a bridge command.");
        });
    }

    /// <summary>Posts <c>{ type, payload }</c> to the page; from a worker thread it is handed to the UI thread first.</summary>
    private void PostToWebView(string type, string json)
    {
        // Blank JSON becomes the literal null, so the envelope below stays valid JSON.
        string payload = string.IsNullOrWhiteSpace(json) ? "null" : json;
        if (Environment.CurrentManagedThreadId != _uiThreadId)
        {
            // Re-enters on the UI thread with the already normalised payload.
            RhinoApp.InvokeOnUiThread(new Action(() => PostToWebView(type, payload)));
            return;
        }

        // The type is serialized as a JSON string, but the payload is spliced in raw, so json must
        // already be valid JSON. If the channel is not listening or Post returns false, the
        // message goes through script execution instead.
        if (_channelListening && _messageChannel != null
            && _messageChannel.Post($"{{\"type\":{JsonSerializer.Serialize(type)},\"payload\":{payload}}}"))
            return;

        // Runs window.postMessage inside the page with the same type and payload.
        _webView.ExecuteScriptAsync($"window.postMessage({{ type: {JsonSerializer.Serialize(type)}, payload: {payload} }}, '*');");
    }

    private static bool TryReadBridgeRequest(Uri commandUri, out BridgeRequest request)
    {
        // Needs both a non-blank session and a numeric requestId; for example
        // ?session=a1&requestId=7 gives BridgeRequest("a1", 7). Anything else is not a tracked
        // request.
        var args = System.Web.HttpUtility.ParseQueryString(commandUri.Query);
        string session = args["session"];
        if (!string.IsNullOrWhiteSpace(session) && long.TryParse(args["requestId"], out long requestId))
        {
            request = new BridgeRequest(session, requestId);
            return true;
        }

        request = default;
        return false;
    }

    /// <summary>False for a request already seen: the page repeats a request it has no answer for yet.</summary>
    private bool BeginBridgeRequest(BridgeRequest request)
    {
        // Any key already known, whether pending or complete, counts as a repeat.
        if (_bridgeRequestStates.ContainsKey(request.Key))
        {
            Logger.Verbose($"Dropped repeated bridge request {request.Key}.");
            return false;
        }

        // A new page session cannot repeat the old one's finished requests.
        if (request.Session != _bridgeSession)
        {
            // On a session change, completed entries are dropped but pending ones stay, so their
            // completion can still be reported. ToList copies the keys before they are removed
            // from the dictionary.
            foreach (var finished in _bridgeRequestStates.Where(pair => pair.Value == BridgeRequestState.Complete).Select(pair => pair.Key).ToList())
                _bridgeRequestStates.Remove(finished);
            _bridgeSession = request.Session;
        }

        _bridgeRequestStates[request.Key] = BridgeRequestState.Pending;
        return true;
    }

    private void CompleteBridgeRequest(BridgeRequest request)
    {
        // Unknown or already complete requests are ignored, so each request is answered at most
        // once.
        if (!_bridgeRequestStates.TryGetValue(request.Key, out BridgeRequestState state) || state == BridgeRequestState.Complete)
            return;

        _bridgeRequestStates[request.Key] = BridgeRequestState.Complete;
        // Removing it here keeps AcknowledgePendingSliderCommands from answering it a second time.
        _pendingSliderAcknowledgements.Remove(request);
        PostToWebView("BRIDGE_REQUEST_COMPLETE", JsonSerializer.Serialize(new { session = request.Session, requestId = request.RequestId }));
    }

    private void AcknowledgePendingSliderCommands()
    {
        // Iterates a copy because CompleteBridgeRequest removes from the set during the loop.
        foreach (BridgeRequest request in _pendingSliderAcknowledgements.ToList())
            CompleteBridgeRequest(request);
        _pendingSliderAcknowledgements.Clear();
    }

    /// <summary>While a script is open for inspection in Grasshopper, commands that would change it wait.</summary>
    private bool HoldDuringInspect(string command)
    {
        // A command is held only when it is listed in CommandsHeldDuringInspect and
        // FindInspectedDocument finds a copy of the active script on the canvas.
        if (!CommandsHeldDuringInspect.Contains(command) || FindInspectedDocument() == null)
            return false;

        Logger.Log($"'{command}' held while the script is inspected in Grasshopper.");
        PostToWebView("COMMAND_HELD_DURING_INSPECT", JsonSerializer.Serialize(new { command }));
        return true;
    }

    /// <summary>Queues a slider value; false when the slider already has it, so there is nothing to apply.</summary>
    private bool QueueSliderUpdate(Guid id, SliderUpdate update)
    {
        // With an update already queued, an identical one changes nothing but still returns true,
        // since the queued one will be applied. For example, queued 5 and new 5 give true with no
        // change.
        if (_pendingSliderUpdates.TryGetValue(id, out SliderUpdate pending))
        {
            if (pending.SameAs(update))
                return true;
        }
        else if (_engine.SliderStateMatches(id, update.Value, update.Minimum, update.Maximum))
        {
            // With nothing queued, a value the engine's slider already holds needs no idle pass.
            // For example, engine at 5 and new 5 give false.
            return false;
        }

        // A different value replaces any queued one; only the latest value per slider is applied.
        _pendingSliderUpdates[id] = update;
        return true;
    }

    /// <summary>Applies every queued input change through the engine, then solves and redraws once.</summary>
    private void OnIdleUpdate(object sender, EventArgs e)
    {
        if (_engine == null)
        {
            // Without an engine, queued changes have nowhere to go and are dropped.
            ClearPendingParameterUpdates();
            return;
        }

        // Read before the queues are drained below, which would otherwise always make it false.
        bool changed = HasPendingParameterUpdates();
        foreach (var pair in _pendingSliderUpdates.ToList())
            _engine.SetSliderValue(pair.Key, pair.Value.Value, pair.Value.Minimum, pair.Value.Maximum);
        _pendingSliderUpdates.Clear();

        foreach (var pair in _pendingToggleUpdates.ToList())
            _engine.SetToggleValue(pair.Key, pair.Value);
        _pendingToggleUpdates.Clear();

        foreach (var pair in _pendingStringUpdates.ToList())
            _engine.SetParamValue(pair.Key, pair.Value.Item1, pair.Value.Item2);
        _pendingStringUpdates.Clear();

        // Graph grips are applied in arrival order, with every move included.
        while (_pendingGraphUpdates.Count > 0)
        {
            var (id, grip, x, y) = _pendingGraphUpdates.Dequeue();
            _engine.SetGraphGrip(id, grip, x, y);
        }

        while (_pendingGraphTypeUpdates.Count > 0)
        {
            var (id, graphType) = _pendingGraphTypeUpdates.Dequeue();
            _engine.SetGraphType(id, graphType);
        }

        // Refresh runs even with no queued input. A refresh, an input change or a consumed expiry
        // each lead to a single preview update.
        bool refreshed = _engine.RefreshStaleGeometry();
        if (changed || refreshed || _engine.ConsumeExpiry())
            UpdatePreview();
        // Geometry status is resent only when stale geometry was refreshed.
        if (refreshed)
            SendAllGeometryStatus();

        // Slider requests are acknowledged after the values are applied and the preview updated,
        // so the page hears of completion only after the change.
        AcknowledgePendingSliderCommands();
    }

    /// <summary>
    /// Opens a script (.gh, or .qsh through ScriptProtector) in a new engine and makes it the active one.
    /// A cached supporter script opens only when OnlineScriptCache.MayOpen allows it.
    /// </summary>
    private bool LoadScriptRuntime(string path, bool setPreview, bool publishState, bool reportConnectionFailure)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            Logger.Log($"Script not found: {path}");
            return false;
        }

        // A refused script reports the reason and script ID to the page; the console message
        // appears only when reportConnectionFailure is set.
        if (!OnlineScriptCache.MayOpen(path, out string reason))
        {
            Logger.Log($"Access refused for {path}: {reason}");
            PostToWebView("SCRIPT_LOAD_FAILED", JsonSerializer.Serialize(new { path, scriptId = OnlineScriptCache.ScriptIdFor(path), reason = "access_refused" }));
            if (reportConnectionFailure)
                RhinoApp.WriteLine("QuickSet: this supporter script needs a valid QuickSet pass. Sign in and try again.");
            return false;
        }

        QuickSetEngine engine;
        try
        {
            // The new engine is built before the old one is disposed, so a failing load leaves the
            // active script as it was.
            engine = new QuickSetEngine(path);
        }
        catch (Exception ex)
        {
            Logger.Log($"Script load failed for {path}: {ex.Message}");
            PostToWebView("SCRIPT_LOAD_FAILED", JsonSerializer.Serialize(new { path, reason = ex.Message }));
            return false;
        }

        // The previous script is disposed only now, before the new engine's events are hooked and
        // the conduit is pointed at it.
        DisposeActiveScript(false);
        _engine = engine;
        _engine.OnExpired += OnEngineExpired;
        _engine.OnOutputPanelsUpdated += json => PostToWebView("OUTPUT_PANELS", json);
        _engine.Document.SolutionEnd += OnEngineSolutionEnd;
        _conduit.Engine = _engine;

        // The profile JSON is parsed here to collect the IDs of geometry controls into
        // _geometryInputIds.
        using (JsonDocument profile = JsonDocument.Parse(ScriptParser.ParseDocument(_engine.Document, path)))
        {
            if (profile.RootElement.TryGetProperty("controls", out JsonElement controls) && controls.ValueKind == JsonValueKind.Array)
                foreach (JsonElement control in controls.EnumerateArray())
                    if (ReadText(control, "type") == "geometry" && Guid.TryParse(ReadText(control, "id"), out Guid id))
                        _geometryInputIds.Add(id);
        }

        RhinoDoc doc = RhinoDoc.ActiveDoc;
        if (doc != null)
        {
            // The closure captures this engine rather than the field, so the visibility tracker
            // keeps reading the engine it was made for.
            QuickSetEngine owner = _engine;
            _inputGeometryVisibility = new InputGeometryVisibility(doc, () => owner.SourceObjectsByParam);
            _inputGeometryVisibility.Changed += SendSourceVisibility;
        }

        // Installing the materials and recording the script in the library happen only after a
        // successful load.
        ScriptMaterials.InstallBeside(path);
        LocalLibraryManager.RecordOpened(path);
        Logger.Log($"Script loaded: {path}");

        if (setPreview)
            UpdatePreview();
        if (publishState)
            PublishActiveScriptState(null);
        return true;
    }

    /// <summary>Hands the active script's profile (inputs, outputs, settings) to the page, with the token it answers with.</summary>
    private void PublishActiveScriptState(string token)
    {
        if (_engine == null)
            return;

        string profile = ScriptParser.ParseDocument(_engine.Document, _engine.DocumentPath);
        // The token is echoed so the page can match this message to its request; it is null when
        // nothing asked. The profile JSON is embedded raw.
        PostToWebView("SCRIPT_LOADED",
            $"{{\"token\":{JsonSerializer.Serialize(token)},\"scriptId\":{JsonSerializer.Serialize(OnlineScriptCache.ScriptIdFor(_engine.DocumentPath))},\"script\":{profile}}}");
        SendAllGeometryStatus();
        SendSolverState();
        SendOutputState();
    }

    /// <summary>A page that (re)starts learns which script is open, if any.</summary>
    private void SendActiveScriptOnStartup()
    {
        if (_engine == null)
        {
            // The literal null tells the page that no script is open.
            PostToWebView("ACTIVE_SCRIPT", "null");
            return;
        }

        PostToWebView("ACTIVE_SCRIPT", JsonSerializer.Serialize(new { path = _engine.DocumentPath }));
        PublishActiveScriptState(null);
        SendSourceVisibility();
        SendLastBakeState();
    }

    /// <summary>What the active script brings beside it: an example model and materials.</summary>
    private void SendScriptExtras()
    {
        if (_engine == null)
        {
            PostToWebView("SCRIPT_EXTRAS", "null");
            return;
        }

        string path = _engine.DocumentPath;
        string exampleModel = OnlineScriptCache.FindExampleModel(path);
        string folder = Path.GetDirectoryName(path);
        // Counts .rmtl files in the script's own folder, not in subfolders; the count is 0 when
        // the folder is missing.
        int materials = folder != null && Directory.Exists(folder) ? Directory.GetFiles(folder, "*.rmtl").Length : 0;
        PostToWebView("SCRIPT_EXTRAS", JsonSerializer.Serialize(new
        {
            path,
            scriptId = OnlineScriptCache.ScriptIdFor(path),
            hasExampleModel = exampleModel != null,
            exampleModel = exampleModel == null ? null : Path.GetFileName(exampleModel),
            exampleLoaded = _exampleObjectIds.Count > 0,
            materials
        }));
    }

    private void CancelPendingRestore()
    {
        _pendingRestoreToken = null;
        _completePendingRestore = null;
        // The timer is stopped and dropped, so it cannot fire for the abandoned restore.
        _restoreReadyTimer?.Stop();
        _restoreReadyTimer = null;
    }
}
