using System;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using QuickSet.UI.Panel;

namespace QuickSet.Commands
{
    public class QuickSetPanelCommand : Command
    {
        public QuickSetPanelCommand()
        {
            // Instance stays null until Rhino has constructed this command.
            Instance = this;
        }

        public static QuickSetPanelCommand Instance { get; private set; }
        public override string EnglishName => "QuickSet2Panel";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            DockPanel();
            return Result.Success;
        }

        /// <summary>
        /// Shows the QuickSet panel in Rhino's sidebar. If it cannot be docked there yet, the panel is
        /// opened on its own and the plugin is asked to dock it once it can.
        /// </summary>
        public static void DockPanel()
        {
            if (TryDockPanel(activate: true))
                return;

            Rhino.UI.Panels.OpenPanel(typeof(QuickSetWebPanel).GUID, true);
            // If the plugin instance is not set, the panel stays wherever OpenPanel put it.
            QuickSetPlugin.Instance?.RequestPanelDock(activate: true);
        }

        /// <summary>
        /// The sidebar container to open the panel in: the one holding Layers, or else the one holding
        /// Object Properties.
        /// </summary>
        internal static Guid SidebarContainer()
        {
            var container = Rhino.UI.Panels.PanelDockBar(PanelIds.Layers);
            return container != Guid.Empty ? container
                : Rhino.UI.Panels.PanelDockBar(PanelIds.ObjectProperties);
        }

        internal static bool TryDockPanel(bool activate)
        {
            // With no active document, docking is not attempted and the caller falls back.
            if (RhinoDoc.ActiveDoc is null)
                return false;

            var panel = typeof(QuickSetWebPanel).GUID;
            // Tried in the same order as SidebarContainer: Layers first, then Object Properties.
            foreach (var anchor in new[] { PanelIds.Layers, PanelIds.ObjectProperties })
            {
                var container = Rhino.UI.Panels.PanelDockBar(anchor);
                if (container == Guid.Empty)
                    continue;

                var shown = Rhino.UI.Panels.OpenPanel(container, panel, activate);
                // Success needs the panel opened in the requested container and listed among its
                // dock bars; otherwise the next anchor is tried.
                if (shown == container && Array.Exists(Rhino.UI.Panels.PanelDockBars(panel), id => id == container))
                    return true;
            }

            return false;
        }
    }
}
