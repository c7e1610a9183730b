using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;
using QuickSet.Runtime;
using System;
using System.Linq;
using System.Reflection;

namespace QuickSet {
  public class QuickSetPlugin : PlugIn {
    private bool _panelDockPending;
    private DateTime? _panelDockStarted;
    private DateTime _nextPanelDockAttempt;
    private bool _activatePanelOnDock;
    private Guid _sidebarCandidate;
    private DateTime _sidebarCandidateSince;

    public static QuickSetPlugin Instance { get; private set; }
    /// <summary>
    /// Loaded at Rhino startup only on Windows; elsewhere the base class decides.
    /// </summary>
    public override PlugInLoadTime LoadTime => OperatingSystem.IsWindows() ? PlugInLoadTime.AtStartup : base.LoadTime;

    public QuickSetPlugin() { Instance = this; }
    protected override LoadReturnCode OnLoad(ref string errorMessage) {
      // Remove scripts from fetches that were interrupted by an app crash
      OnlineScriptCache.SweepExpired();

      // Registered in code rather than via AddPlugInPanelAttribute: that attribute is
      // ambiguous between the Rhino 7 and Rhino 8 editions of RhinoCommon and fails to
      // compile against Rhino 8.
      try {
        Panels.RegisterPanel(this, typeof(UI.Panel.QuickSetWebPanel), "QuickSet", typeof(QuickSetPlugin).Assembly,
          "QuickSet.Resources.quickset.ico", PanelType.System);
      }
      catch (Exception ex) {
        // The panel IS QuickSet in Rhino — registration failing must not leave the
        // plug-in loaded but windowless with no diagnostic. Log and tell the user.
        Logger.Log($"The panel could not be registered, so QuickSet has no window: {ex}");
        RhinoApp.WriteLine("QuickSet could not create its panel: " + ex.Message);
      }
      RhinoDoc.NewDocument += OnDocumentReady;
      RhinoDoc.EndOpenDocumentInitialViewUpdate += OnDocumentReady;
      RhinoApp.Initialized += OnRhinoInitialized;
      Command.EndCommand += OnCommandEnded;
      RequestPanelDock();
      return LoadReturnCode.Success;
    }

    /// <summary>
    /// Each request restarts the 30-second window and the 500 ms delay, and forgets the sidebar
    /// candidate. Activation is OR-ed in so a later request without it cannot cancel an earlier
    /// one. The Idle handler is attached only once.
    /// </summary>
    internal void RequestPanelDock(bool activate = false) {
      _panelDockStarted = null;
      _nextPanelDockAttempt = DateTime.UtcNow.AddMilliseconds(500);
      _activatePanelOnDock |= activate;
      _sidebarCandidate = Guid.Empty;
      if (_panelDockPending) {
        return;
      }
      _panelDockPending = true;
      RhinoApp.Idle += AutoDockPanelOnIdle;
    }

    private void OnRhinoInitialized(object sender, EventArgs e) {
      RequestPanelDock();
    }

    private void OnDocumentReady(object sender, DocumentEventArgs e) {
      if (!e.Document.IsHeadless) {
        RequestPanelDock();
      }
    }

    private void OnCommandEnded(object sender, CommandEventArgs e) {
      // Running WindowLayout can rebuild the sidebar, so docking starts over.
      if (string.Equals(e.CommandEnglishName, "WindowLayout", StringComparison.OrdinalIgnoreCase)) {
        RequestPanelDock();
      }
    }

    /// <summary>
    /// Clears the activation flag too, so the next request activates the panel only if it asks to.
    /// </summary>
    private void StopPanelDock() {
      RhinoApp.Idle -= AutoDockPanelOnIdle;
      _panelDockPending = false;
      _activatePanelOnDock = false;
    }

    private void AutoDockPanelOnIdle(object sender, EventArgs e) {
      RhinoDoc doc = RhinoDoc.ActiveDoc;
      if (doc == null || doc.IsHeadless) return;

      DateTime now = DateTime.UtcNow;
      // The 30-second window starts at the first idle tick with a non-headless active document,
      // not when docking was requested.
      DateTime started = _panelDockStarted ?? (_panelDockStarted = now).Value;
      // Attempts are spaced at least 500 ms apart.
      if (now < _nextPanelDockAttempt) return;
      _nextPanelDockAttempt = now.AddMilliseconds(500);

      if (now - started >= TimeSpan.FromSeconds(30)) {
        StopPanelDock();
        // Surfaced like the registration failure above: a dead dock path must not
        // leave the panel floating or unavailable with nothing in the log.
        Logger.Log("QuickSet could not find a stable sidebar container. Restore a window layout or run QuickSet2Panel to retry.");
        return;
      }

      try {
        // QuickSet must appear as a tab of the Rhino sidebar container — never as a tabbed
        // panel floating in its own window. After a restore, the container only becomes
        // available once Rhino has fully settled, so we wait until it is present and stable.
        Guid sidebar = Commands.QuickSetPanelCommand.SidebarContainer();
        // No sidebar yet, so the stability check starts over once one appears.
        if (sidebar == Guid.Empty) {
          _sidebarCandidate = Guid.Empty;
          return;
        }

        // A new or changed container id must stay the same for a full second before docking is
        // tried.
        if (sidebar != _sidebarCandidate) {
          _sidebarCandidate = sidebar;
          _sidebarCandidateSince = now;
          return;
        }

        if (now - _sidebarCandidateSince < TimeSpan.FromSeconds(1)) return;

        // If docking does not succeed, the handler stays attached and retries on later attempts
        // until the 30 seconds run out.
        if (Commands.QuickSetPanelCommand.TryDockPanel(_activatePanelOnDock)) {
          StopPanelDock();
        }
      }
      catch (Exception ex) {
        // Errors are logged and retried on the next attempt rather than ending the docking.
        Logger.Log("QuickSet sidebar not ready: " + ex.Message);
      }
    }

    protected override void OnShutdown() {
      // Detaches the Idle handler along with the other events so none of them fire after shutdown.
      StopPanelDock();
      RhinoDoc.NewDocument -= OnDocumentReady;
      RhinoDoc.EndOpenDocumentInitialViewUpdate -= OnDocumentReady;
      RhinoApp.Initialized -= OnRhinoInitialized;
      Command.EndCommand -= OnCommandEnded;
      base.OnShutdown();
    }
  }

  public class QuickSetAsset {
    public string id { get; set; }
    public string title { get; set; }
    public string category { get; set; }
    public string author { get; set; }
    public bool isLocal { get; set; }
    public string description { get; set; }
    public string path { get; set; }
    public string fileName { get; set; }
    public string folder { get; set; }
    public string thumbnailUrl { get; set; }
  }
}
