// Stand-in for RhinoCommon's Rhino.UI panels: registered panel types, created when first opened, and the dock bars
// holding them (the sidebar holds Layers and Object Properties; a panel opened alone floats in a dock bar of its own). Nothing is painted.
using System.Reflection;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public enum PanelType { PerDoc, System }

    public static partial class PanelIds
    {
        public static readonly Guid Layers = new Guid("3610bf83-047d-4f7f-93fd-163ea305b493");
        public static readonly Guid ObjectProperties = new Guid("34ffb674-c504-49d9-9fcd-99cc811dcd65");
    }

    public static partial class Panels
    {
        private sealed class DockBar
        {
            public Guid Id = Guid.NewGuid();
            public readonly List<Guid> Tabs = new List<Guid>();
        }

        private static readonly Dictionary<Guid, Type> Registered = new Dictionary<Guid, Type>();
        private static readonly Dictionary<Guid, object> Created = new Dictionary<Guid, object>();
        private static readonly List<DockBar> DockBars = new List<DockBar>();

        static Panels() => RestoreDefaultLayout();

        // The sidebar: the dock bar Rhino's default layout opens with; it stays when emptied.
        private static Guid Sidebar;

        /// <summary>Registers a panel type; its id is the type's GUID. Its icon must be an embedded resource of the given assembly.</summary>
        public static void RegisterPanel(PlugIn plugIn, Type type, string caption, Assembly iconAssembly, string iconResourceName, PanelType panelType)
        {
            using Stream icon = iconAssembly.GetManifestResourceStream(iconResourceName)
                ?? throw new ArgumentException($"No embedded resource named {iconResourceName}.", nameof(iconResourceName));
            Registered[type.GUID] = type;
        }

        public static bool IsRegistered(Guid panelId) => Registered.ContainsKey(panelId);

        /// <summary>The panel's instance, created the first time it was opened; null before that.</summary>
        public static object GetPanel(Guid panelId) => Created.TryGetValue(panelId, out object panel) ? panel : null;

        /// <summary>The panels created and shown in a dock bar.</summary>
        public static Guid[] GetOpenPanelIds() => Created.Keys.Where(id => DockBars.Any(b => b.Tabs.Contains(id))).ToArray();

        /// <summary>Opens a panel where it already is, or else in a floating dock bar of its own.</summary>
        public static void OpenPanel(Guid panelId, bool makeSelectedPanel)
        {
            DockBar bar = DockBars.FirstOrDefault(b => b.Tabs.Contains(panelId)) ?? new DockBar();
            if (Show(bar, panelId) && !DockBars.Contains(bar))
                DockBars.Add(bar);
        }

        /// <summary>Opens a panel as a tab of the given dock bar, moving it there; the dock bar it is in afterwards.</summary>
        public static Guid OpenPanel(Guid dockBarId, Guid panelId, bool makeSelectedPanel)
        {
            DockBar bar = DockBars.FirstOrDefault(b => b.Id == dockBarId);
            if (bar == null)
                return Guid.Empty;

            foreach (DockBar other in DockBars.Where(b => b != bar && b.Tabs.Contains(panelId)).ToArray())
                Leave(other, panelId);

            return Show(bar, panelId) ? bar.Id : Guid.Empty;
        }

        /// <summary>Closes a panel: it leaves every dock bar (a floating one that empties goes away).</summary>
        public static void ClosePanel(Guid panelId)
        {
            foreach (DockBar bar in DockBars.Where(b => b.Tabs.Contains(panelId)).ToArray())
                Leave(bar, panelId);
        }

        /// <summary>The first dock bar holding the panel, or Guid.Empty.</summary>
        public static Guid PanelDockBar(Guid panelId) => PanelDockBars(panelId).FirstOrDefault();

        public static Guid[] PanelDockBars(Guid panelId) => DockBars.Where(b => b.Tabs.Contains(panelId)).Select(b => b.Id).ToArray();

        /// <summary>The default window layout: a sidebar with Layers and Object Properties; other dock bars are closed.</summary>
        public static void RestoreDefaultLayout()
        {
            DockBars.Clear();
            var sidebar = new DockBar();
            sidebar.Tabs.Add(PanelIds.Layers);
            sidebar.Tabs.Add(PanelIds.ObjectProperties);
            DockBars.Add(sidebar);
            Sidebar = sidebar.Id;
        }

        /// <summary>Rhino closing: the panels' windows are disposed and the layout returns to its default.</summary>
        internal static void CloseAll()
        {
            foreach (object panel in Created.Values)
                (panel as IDisposable)?.Dispose();
            Created.Clear();
            Registered.Clear();
            RestoreDefaultLayout();
        }

        private static void Leave(DockBar bar, Guid panelId)
        {
            bar.Tabs.Remove(panelId);
            if (bar.Tabs.Count == 0 && bar.Id != Sidebar)
                DockBars.Remove(bar);
        }

        // Which tab of a dock bar is in front is not kept: nothing is painted.
        private static bool Show(DockBar bar, Guid panelId)
        {
            bool builtIn = panelId == PanelIds.Layers || panelId == PanelIds.ObjectProperties;
            if (!builtIn && !Created.ContainsKey(panelId))
            {
                if (!Registered.TryGetValue(panelId, out Type type))
                    return false;
                Created[panelId] = Activator.CreateInstance(type);
            }

            if (!bar.Tabs.Contains(panelId))
                bar.Tabs.Add(panelId);
            return true;
        }
    }
}
