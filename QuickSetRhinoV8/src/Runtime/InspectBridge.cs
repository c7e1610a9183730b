using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;

namespace QuickSet.Runtime
{
    // Drives the open Grasshopper window for the input inspector: fit the definition, or bring
    // one component to the centre of the screen and spotlight it.
    //
    // The window is brought forward on purpose: a zoom that happened off screen would look like
    // nothing happened at all.
    //
    // The window class is not public, so its members are resolved by name. A rename simply turns
    // the action into a no-op rather than an exception.
    public static class InspectBridge
    {
        /// <summary>Fits every component of the definition into the Grasshopper window.</summary>
        public static void ZoomExtents(GH_Document document)
        {
            var canvas = Instances.ActiveCanvas;

            // Acting on a definition that is not the one on screen would silently change a
            // different tab than the one that was inspected.
            if (canvas == null || !ReferenceEquals(canvas.Document, document))
                return;

            ShowTheCanvas();

            try
            {
                // The window's own Zoom Extents command, resolved by name because the window's
                // class is not public.
                var editor = Instances.DocumentEditor;
                var command = editor?.GetType().GetMethod("MnuZoomExtentsClick",
                                                          BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (command == null)
                {
                    Logger.Log("Grasshopper Zoom Extents action is unavailable.");
                    return;
                }

                // Called as a menu click would be, with the editor as sender and empty arguments.
                command.Invoke(editor, new object?[] { editor, EventArgs.Empty });
            }
            catch (Exception ex)
            {
                Logger.Log("Could not fit the inspected definition: " + ex.Message);
            }
        }

        /// <summary>
        /// Centres one component in the Grasshopper window. False when it is not on the open canvas.
        /// </summary>
        public static bool ZoomTo(GH_Document document, Guid objectId)
        {
            if (document == null || objectId == Guid.Empty)
                return false;

            var target = document.FindObject(objectId, true);
            if (target?.Attributes == null)
                return false;

            var canvas = Instances.ActiveCanvas;
            if (canvas == null)
                return false;

            // Switch the canvas to the inspected definition, so it is that tab that zooms.
            if (!ReferenceEquals(canvas.Document, document))
                canvas.Document = document;

            // Only the target is left selected.
            foreach (var other in document.Objects)
                if (other.Attributes is not null)
                    other.Attributes.Selected = false;

            target.Attributes.Selected = true;
            ShowTheCanvas();

            var bounds = target.Attributes.Bounds;
            var screen = canvas.Viewport.ScreenPort;

            // Five times the component's size, so the artist gets generous white space on every
            // side of it. The zoom is kept between 0.3 and 2.
            float zoom = Math.Min(
                screen.Width / Math.Max(1f, bounds.Width * 5f),
                screen.Height / Math.Max(1f, bounds.Height * 5f));
            zoom = Math.Min(2f, Math.Max(0.3f, zoom));

            var centre = new PointF(bounds.X + bounds.Width / 2f, bounds.Y + bounds.Height / 2f);

            // How far is it actually going? The journey gets longer as the distance does, within
            // fixed bounds.
            double fromX = centre.X - canvas.Viewport.MidPoint.X;
            double fromY = centre.Y - canvas.Viewport.MidPoint.Y;
            double distance = Math.Sqrt(fromX * fromX + fromY * fromY);
            // Distance 0 gives 160, raised to 180 ms; distance 1000 gives 160 + 280 = 440 ms;
            // anything from about 1940 on is held at 700 ms.
            int milliseconds = (int)Math.Min(700, Math.Max(180, 160 + distance * 0.28));

            // One named view, shared by every jump the artist makes.
            var view = new GH_NamedView("QuickSet jump", centre, zoom, GH_NamedViewType.center);
            view.SetToViewport(canvas, milliseconds);

            // Marked after the view is set, so the spotlight is drawn around the component at its
            // new place on screen.
            Mark(canvas, target);
            return true;
        }

        // ------------------------------------------------------------------
        // Getting the window in front of the artist
        // ------------------------------------------------------------------

        static void ShowTheCanvas()
        {
            try
            {
                var editor = Instances.DocumentEditor;
                if (editor == null)
                    return;

                Type type = editor.GetType();

                // A minimised window is still "visible": Show() does nothing for it, so the zoom
                // would land on a canvas the artist cannot see and the window would look dead.
                var state = type.GetProperty("WindowState");
                if (state != null)
                {
                    var current = state.GetValue(editor)?.ToString();
                    // Compared as text and set through Enum.Parse on the property's own type, so
                    // no enum from the window's framework is referenced at compile time.
                    if (string.Equals(current, "Minimized", StringComparison.Ordinal))
                        state.SetValue(editor, Enum.Parse(state.PropertyType, "Normal"));
                }

                // Type.EmptyTypes picks the parameterless Show, not an overload that takes an
                // owner.
                type.GetMethod("Show", Type.EmptyTypes)?.Invoke(editor, null);
                type.GetMethod("BringToFront")?.Invoke(editor, null);

                // Without this, the click that produced the gesture keeps the keyboard, and the
                // window is in front yet ignores Ctrl+Shift+E.
                type.GetMethod("Activate")?.Invoke(editor, null);
            }
            catch (Exception ex)
            {
                // Missing this one only means the artist has to click the window themselves.
                Logger.Verbose("Could not raise the Grasshopper window: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------
        // Marking the source
        // ------------------------------------------------------------------
        //
        // The jumped-to component is spotlit: the rest of the canvas fades towards white around a
        // dashed outline of it, and a click on the canvas fades the spotlight out again.

        static GH_Canvas? _spotCanvas;
        /// <summary>
        /// The exact delegates are kept so ClearMark can unsubscribe the same instances that were
        /// attached.
        /// </summary>
        static GH_Canvas.CanvasPostPaintOverlayEventHandler? _spotPainter;
        static EventHandler? _spotDismiss;
        static GH_Canvas.CanvasPaintEndEventHandler? _spotPump;
        static DateTime _spotAppeared;
        static DateTime? _spotDismissedAt;
        const double SpotFadeInMs = 550;
        const double SpotFadeOutMs = 200;
        static IGH_DocumentObject? _spotTarget;
        const int SpotPadding = 25;
        const int SpotDim = 135;

        static void Mark(GH_Canvas canvas, IGH_DocumentObject target)
        {
            // A spotlight is only moved when it is already on this canvas; on any other canvas it
            // is torn down and rebuilt below.
            if (_spotPainter != null && ReferenceEquals(_spotCanvas, canvas))
            {
                // Already showing on this canvas: move it to the new target, keeping how far it
                // has faded in.
                double presence = Presence();
                _spotTarget = target;
                _spotDismissedAt = null;
                // Backdates the start so the fade carries on from the current level: at presence 1
                // the start lies 550 ms back and the spotlight stays fully shown. Clearing the
                // dismissal also cancels a fade-out in progress.
                _spotAppeared = DateTime.UtcNow.AddMilliseconds(-presence * SpotFadeInMs);
                canvas.Invalidate();
                return;
            }

            // Any spotlight on another canvas is unsubscribed before handlers are attached to this
            // one, so at most one set of handlers exists.
            ClearMark();
            _spotCanvas = canvas;
            _spotTarget = target;
            _spotPainter = PaintSpot;
            canvas.CanvasPostPaintOverlay += _spotPainter;
            _spotAppeared = DateTime.UtcNow;
            _spotDismissedAt = null;

            _spotDismiss = (sender, e) =>
            {
                // Only the first click stamps the dismissal; later clicks during the fade-out do
                // not restart it.
                if (!_spotDismissedAt.HasValue)
                    _spotDismissedAt = DateTime.UtcNow;
                _spotCanvas?.Invalidate();
            };
            canvas.Click += _spotDismiss;

            // Keeps the canvas repainting while the spotlight fades in or out.
            _spotPump = c =>
            {
                // Repaints only while fading, so a fully shown spotlight stops driving the canvas.
                if (!Fading())
                    return;
                c.Invalidate();
            };
            canvas.CanvasPaintEnd += _spotPump;
            canvas.Invalidate();
        }

        static bool Fading()
        {
            if (_spotCanvas == null)
                return false;
            // While dismissed this stays true until PaintSpot clears the mark at presence 0,
            // keeping frames coming through the whole fade-out.
            if (_spotDismissedAt.HasValue)
                return true;
            return (DateTime.UtcNow - _spotAppeared).TotalMilliseconds < SpotFadeInMs;
        }

        /// <summary>How far the spotlight is shown, from 0 to 1, eased at both ends.</summary>
        static double Presence()
        {
            double t;
            if (_spotDismissedAt.HasValue)
                t = 1 - (DateTime.UtcNow - _spotDismissedAt.Value).TotalMilliseconds / SpotFadeOutMs;
            else
                t = (DateTime.UtcNow - _spotAppeared).TotalMilliseconds / SpotFadeInMs;

            if (t <= 0)
                return 0;
            if (t >= 1)
                return 1;
            // Smoothstep: t = 0.5 stays 0.5, t = 0.25 becomes 0.15625, so the fade starts and ends
            // slowly.
            return t * t * (3 - 2 * t);
        }

        static void PaintSpot(GH_Canvas canvas)
        {
            GraphicsPath? outline = null;
            try
            {
                var attributes = _spotTarget?.Attributes;
                if (attributes == null)
                {
                    // The target has gone or lost its attributes, so the spotlight removes itself.
                    ClearMark();
                    return;
                }

                double presence = Presence();
                if (presence <= 0)
                {
                    // Zero before a dismissal is only the first instant of the fade-in and keeps
                    // the mark; after a dismissal it means the fade-out is over.
                    if (_spotDismissedAt.HasValue)
                        ClearMark();
                    return;
                }

                outline = GH_GDI_Util.Freeform_Blob(new List<RectangleF> { attributes.Bounds }, SpotPadding, 0.5);

                // The visible area minus the padded outline, so everything except the target is
                // dimmed.
                using (var rest = new Region(canvas.Viewport.VisibleRegion))
                {
                    rest.Exclude(outline);
                    // At full presence the white reaches alpha 135 of 255, so the canvas stays
                    // readable beneath it.
                    using (var dim = new SolidBrush(Color.FromArgb((int)(SpotDim * presence), Color.White)))
                        canvas.Graphics.FillRegion(dim, rest);
                }

                // Dividing by zoom keeps the line about 1.5 pixels wide on screen at any zoom; the
                // 0.01 floor avoids dividing by zero.
                float zoom = Math.Max(0.01f, canvas.Viewport.Zoom);
                using (var pen = new Pen(Color.FromArgb((int)(255 * presence), Color.Black), 1.5f / zoom))
                {
                    pen.DashPattern = new[] { 3f, 3f };
                    pen.DashCap = DashCap.Round;
                    canvas.Graphics.DrawPath(pen, outline);
                }
            }
            catch (Exception ex)
            {
                Logger.Verbose("Could not draw the spotlight: " + ex.Message);
                ClearMark();
            }
            finally
            {
                outline?.Dispose();
            }
        }

        static void ClearMark()
        {
            var canvas = _spotCanvas;
            if (canvas != null)
            {
                if (_spotPainter != null)
                {
                    // Each step is guarded separately, so one failing unsubscribe cannot leave the
                    // other handlers attached or the fields below still set.
                    try { canvas.CanvasPostPaintOverlay -= _spotPainter; }
                    catch { }
                }
                if (_spotDismiss != null)
                {
                    try { canvas.Click -= _spotDismiss; }
                    catch { }
                }
                if (_spotPump != null)
                {
                    try { canvas.CanvasPaintEnd -= _spotPump; }
                    catch { }
                }
                try { canvas.Invalidate(); }
                catch { }
            }

            _spotPainter = null;
            _spotDismiss = null;
            _spotPump = null;
            _spotCanvas = null;
            _spotTarget = null;
            _spotDismissedAt = null;
        }

        // ------------------------------------------------------------------
        // Carrying values and geometry across in memory
        // ------------------------------------------------------------------
        //
        // Values are carried by reading the slider, toggle, value list and panel the artist set
        // and writing them onto the canvas copy. Geometry inputs on the copy are fed from the live
        // Rhino model, and what they held before is remembered so it can be put back for a save.

        /// <summary>
        /// Where definition geometry inputs began, keyed by the component's id on the canvas copy.
        ///
        /// These sit outside the file and are put back before a save, so a file that already had
        /// geometry inputs keeps exactly the references it arrived with.
        /// </summary>
        static readonly Dictionary<Guid, object?> _geometryBefore = new();

        /// <summary>The document those notes belong to.</summary>
        static GH_Document? _geometryDocument;

        /// <summary>
        /// Puts back every geometry input changed for the live canvas, so the document about to be
        /// saved holds the references it had before they were fed.
        /// </summary>
        public static int RestoreGeometry(GH_Document document)
        {
            // Notes belong only to the document that was fed; another document is left untouched
            // and the notes are kept.
            if (document == null || !ReferenceEquals(document, _geometryDocument))
                return 0;

            int restored = 0;
            foreach (var pair in _geometryBefore)
            {
                var target = document.FindObject(pair.Key, true) as IGH_Param;
                if (target == null)
                    continue;

                try
                {
                    // A parameter that cannot be emptied is skipped and not counted.
                    if (!ClearPersistentData(target))
                        continue;

                    // Picks the overload taking a structure, the kind of object the saved
                    // duplicate came from.
                    var set = target.GetType().GetMethods().FirstOrDefault(m =>
                        m.Name == "SetPersistentData" && m.GetParameters().Length == 1 &&
                        m.GetParameters()[0].ParameterType.Name.StartsWith("GH_Structure", StringComparison.Ordinal));

                    // With no note the parameter is left empty once cleared.
                    if (set != null && pair.Value != null)
                        set.Invoke(target, new[] { pair.Value });

                    target.ExpireSolution(false);
                    restored++;
                }
                catch (Exception ex)
                {
                    Logger.Log($"Could not put {target.NickName} back: {ex.Message}");
                }
            }

            if (restored > 0)
                Logger.Log($"Put {restored} geometry input(s) back to the file's own references before saving.");

            // The notes are dropped after one restore, failures included, so a second call returns
            // 0.
            _geometryBefore.Clear();
            _geometryDocument = null;
            return restored;
        }

        /// <summary>Empties a parameter's persistent data through its own API; false when it has none.</summary>
        static bool ClearPersistentData(IGH_Param param)
        {
            var data = param.GetType().GetProperty("PersistentData")?.GetValue(param);
            var clear = data?.GetType().GetMethod("Clear", Type.EmptyTypes);
            if (clear == null)
                return false;

            clear.Invoke(data, null);
            return true;
        }

        public readonly struct Carried
        {
            public Carried(int values, int geometry, int missing)
            {
                Values = values;
                Geometry = geometry;
                Missing = missing;
            }

            public int Values { get; }
            public int Geometry { get; }
            public int Missing { get; }
        }

        /// <summary>
        /// Carries the file's sliders, toggles, lists and panels across to the canvas copy, and
        /// assigns the live Rhino geometry named in <paramref name="geometrySources"/> to the
        /// matching inputs on the copy.
        /// </summary>
        public static Carried Migrate(GH_Document from, GH_Document to, IReadOnlyDictionary<Guid, List<Guid>>? geometrySources)
        {
            if (from == null || to == null)
                return new Carried(0, 0, 0);

            // A different canvas copy discards the previous notes; the same copy keeps them, so
            // the data seen first survives repeated migrations.
            if (!ReferenceEquals(to, _geometryDocument))
            {
                _geometryBefore.Clear();
                _geometryDocument = to;
            }

            // Sliders, toggles, lists and panels come across; the geometry inputs are handled next.
            int carried = 0;
            int geometryCarried = 0;
            int missing = 0;

            foreach (var source in from.Objects)
            {
                // The linked geometry feed is never carried across.
                if (source.Name == "__QuickSetLinkedGeometryFeed")
                    continue;
                // Matched by instance id, so the copy must share ids with the file; objects absent
                // from the copy are counted as missing.
                var target = to.FindObject(source.InstanceGuid, true);
                if (target == null) { missing++; continue; }
                if (CopyValue(source, target)) carried++;
            }

            if (geometrySources != null)
            {
                foreach (var pair in geometrySources)
                {
                    // An input with no listed objects is skipped without being counted as missing.
                    if (pair.Value == null || pair.Value.Count == 0)
                        continue;

                    var param = to.FindObject(pair.Key, true) as IGH_Param;
                    if (param == null) { missing++; continue; }

                    if (AssignGeometry(param, pair.Value))
                        geometryCarried++;
                }
            }

            // One solution after all the expiries rather than one per carried value.
            to.NewSolution(false);
            Logger.Log($"Migrated {carried} value(s) and {geometryCarried} geometry input(s) to the canvas copy.");
            return new Carried(carried, geometryCarried, missing);
        }

        /// <summary>
        /// Copies one slider, toggle, value list or panel onto its counterpart on the canvas copy;
        /// true when something was carried.
        /// </summary>
        static bool CopyValue(IGH_DocumentObject source, IGH_DocumentObject destination)
        {
            try
            {
                if (source is GH_NumberSlider slider && destination is GH_NumberSlider destinationSlider)
                {
                    // Range, precision and type are copied before the value, so the value is set
                    // within the copied range.
                    destinationSlider.Slider.Minimum = slider.Slider.Minimum;
                    destinationSlider.Slider.Maximum = slider.Slider.Maximum;
                    destinationSlider.Slider.DecimalPlaces = slider.Slider.DecimalPlaces;
                    destinationSlider.Slider.Type = slider.Slider.Type;
                    destinationSlider.SetSliderValue(slider.CurrentValue);
                    return true;
                }

                if (source is GH_BooleanToggle toggle && destination is GH_BooleanToggle destinationToggle)
                {
                    destinationToggle.Value = toggle.Value;
                    destinationToggle.ExpireSolution(false);
                    return true;
                }

                if (source is GH_ValueList valueList && destination is GH_ValueList destinationList)
                {
                    // Selection is carried by item name, compared ordinally; destination items
                    // with no matching name end up unselected.
                    HashSet<string> selected = valueList.SelectedItems.Select(item => item.Name).ToHashSet(StringComparer.Ordinal);
                    bool changed = false;
                    foreach (var item in destinationList.ListItems)
                    {
                        bool wanted = selected.Contains(item.Name);
                        if (item.Selected != wanted)
                        {
                            item.Selected = wanted;
                            changed = true;
                        }
                    }
                    if (changed)
                        destinationList.ExpireSolution(false);
                    // Only an actual change in selection counts as carried.
                    return changed;
                }

                if (source is GH_Panel panel && destination is GH_Panel destinationPanel)
                {
                    // Unchanged text is not counted and causes no recompute.
                    if (destinationPanel.UserText == panel.UserText)
                        return false;
                    destinationPanel.UserText = panel.UserText;
                    destinationPanel.ExpireSolution(false);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Could not carry {source.NickName} across: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Feeds a parameter the live Rhino objects with the given ids, each tagged with its
        /// object id. What the parameter held before is remembered once, on the first assignment,
        /// so a later restore puts back the file's own data.
        /// </summary>
        static bool AssignGeometry(IGH_Param param, List<Guid> objectIds)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return false;

            var goos = new List<object>();
            foreach (var id in objectIds)
            {
                var rhinoObject = doc.Objects.FindId(id);
                // Ids that are not in the active model or do not convert to geometry are skipped;
                // when none are left the parameter is not touched.
                if (rhinoObject == null) continue;

                var goo = GH_Convert.ToGeometricGoo(rhinoObject.Geometry);
                if (goo == null) continue;
                // Tags each item with its Rhino object, so it stays a reference to that object.
                goo.ReferenceID = id;
                goos.Add(goo);
            }
            if (goos.Count == 0)
                return false;

            var set = param.GetType().GetMethods().FirstOrDefault(m =>
                m.Name == "SetPersistentData" && m.GetParameters().Length == 1 &&
                m.GetParameters()[0].ParameterType == typeof(object[]));
            if (set == null)
            {
                Logger.Log(param.NickName + " does not hold geometry of its own; skipped.");
                return false;
            }

            // Recorded only on the first assignment, so a later migration never records the fed
            // geometry as the file's own.
            if (!_geometryBefore.ContainsKey(param.InstanceGuid))
            {
                // What it held before, for the save that follows: a duplicate of its persistent
                // data, so its own type is what the put-back uses.
                var data = param.GetType().GetProperty("PersistentData")?.GetValue(param);
                var duplicate = data?.GetType().GetMethod("Duplicate", Type.EmptyTypes);
                _geometryBefore[param.InstanceGuid] = duplicate == null ? null : duplicate.Invoke(data, null);
            }

            // Emptied first, so none of the file's own items remain alongside the fed ones.
            ClearPersistentData(param);
            set.Invoke(param, new object[] { goos.ToArray() });
            param.ExpireSolution(false);
            return true;
        }
    }
}
