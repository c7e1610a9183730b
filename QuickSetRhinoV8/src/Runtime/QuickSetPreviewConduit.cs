/*
 * Draws the solver's geometry in Rhino viewports, sharing the work with a
 * QuickSetRenderMeshProvider that is rebuilt whenever RenderObjects is assigned or the conduit is
 * enabled or disabled. Assigning RenderObjects records the active document, wraps each Brep and
 * Extrusion in a GH_Brep, and rebuilds the provider. On each PreDrawTransparentObjects pass,
 * DrawPreview skips items the provider says it draws for the current display mode and draws the
 * rest itself. Until RenderObjects has been set once, no provider is built.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using QuickSet.Runtime;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace QuickSet.Runtime
{
    /// <summary>
    /// A display conduit that shows the solver's output directly in the Rhino viewport.
    /// Opaque shaded geometry is handed to a native render-mesh provider where the display mode uses
    /// assigned object materials; everything else is drawn here, see-through geometry back to front.
    /// </summary>
    public sealed class QuickSetPreviewConduit : DisplayConduit
    {
        /// <summary>
        /// Fallback for entries with a null material, here and in the native provider; its back
        /// face is gray with zero back transparency, so that side never counts as see-through.
        /// </summary>
        private static readonly DisplayMaterial DefaultMaterial = new DisplayMaterial(System.Drawing.Color.LightGray)
        {
            IsTwoSided = true,
            BackDiffuse = System.Drawing.Color.LightGray,
            BackTransparency = 0.0
        };

        private List<(GeometryBase, DisplayMaterial)> _renderObjects = new List<(GeometryBase, DisplayMaterial)>();
        /// <summary>
        /// GH_Brep wrappers keyed by the geometry instances held in RenderObjects; Draw checks here
        /// before its type switch.
        /// </summary>
        private readonly Dictionary<GeometryBase, GH_Brep> _brepPreviews = new Dictionary<GeometryBase, GH_Brep>();
        /// <summary>
        /// Scratch lists reused every frame and cleared at the start of DrawPreview; a see-through
        /// entry's third item is its camera depth.
        /// </summary>
        private readonly List<(GeometryBase, DisplayMaterial)> _solid = new List<(GeometryBase, DisplayMaterial)>();
        private readonly List<(GeometryBase, DisplayMaterial, double)> _seeThrough = new List<(GeometryBase, DisplayMaterial, double)>();
        /// <summary>
        /// The registered provider, or null when disabled, when there is no document, or when
        /// nothing opaque could be meshed.
        /// </summary>
        private QuickSetRenderMeshProvider _nativePreview;
        /// <summary>
        /// Document that was active when RenderObjects was last assigned; the provider is built for
        /// it, not for whichever document is active later.
        /// </summary>
        private RhinoDoc _previewDocument;
        public QuickSetEngine Engine { get; set; }

        public List<(GeometryBase, DisplayMaterial)> RenderObjects
        {
            get { return _renderObjects; }
            set
            {
                _renderObjects = value;
                _previewDocument = RhinoDoc.ActiveDoc;
                _brepPreviews.Clear();
                foreach (var item in value)
                {
                    var geometry = item.Item1;
                    // Extrusions are converted to a Brep once here, not on every frame.
                    if (geometry is Brep brep)
                        _brepPreviews[geometry] = new GH_Brep(brep);
                    else if (geometry is Extrusion extrusion)
                        _brepPreviews[geometry] = new GH_Brep(extrusion.ToBrep());
                }

                // Rebuilds the native provider for the new list while keeping the conduit's
                // current enabled state.
                RefreshNativePreview(Enabled);
            }
        }

        protected override void OnEnable(bool enable)
        {
            base.OnEnable(enable);
            RefreshNativePreview(enable);

            // Unsubscribing first means repeated enables leave exactly one subscription and
            // disabling leaves none.
            DisplayPipeline.PreDrawTransparentObjects -= DrawPreview;
            if (enable)
            {
                DisplayPipeline.PreDrawTransparentObjects += DrawPreview;
            }
        }

        /// <summary>
        /// Disposes the previous provider, then, when enabled, builds one from RenderObjects with
        /// null materials replaced by DefaultMaterial. The new provider is kept only if it produced
        /// meshes and registration succeeded.
        /// </summary>
        private void RefreshNativePreview(bool enable)
        {
            _nativePreview?.Dispose();
            _nativePreview = null;

            var document = _previewDocument;
            if (document == null)
                return;

            if (enable)
            {
                var previewObjects = RenderObjects.Select(item => (item.Item1, item.Item2 ?? DefaultMaterial));
                var provider = new QuickSetRenderMeshProvider(document, previewObjects);
                if (provider.HasMeshes && Rhino.Render.CustomRenderMeshes.RenderMeshProvider.RegisterProvider(provider, QuickSetPlugin.Instance))
                {
                    _nativePreview = provider;
                }
                else
                {
                    provider.Dispose();
                }
            }

            // Always publish the state change so Rhino either adopts live meshes or clears stale ones.
            Rhino.Render.CustomRenderMeshProvider.DocumentBasedMeshesChanged(document);
        }

        /// <summary>
        /// Adds each non-null item's fast bounding box, so the viewport's clipping range includes
        /// the preview geometry.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            base.CalculateBoundingBox(e);

            foreach (var (geo, _) in RenderObjects)
            {
                if (geo != null)
                {
                    e.IncludeBoundingBox(geo.GetBoundingBox(false));
                }
            }
        }

        private void DrawPreview(object sender, DrawEventArgs e)
        {
            if (!Enabled) return;
            if (RenderObjects.Count == 0) return;

            _solid.Clear();
            _seeThrough.Clear();

            // Distance from the camera along its view direction is a cheap stand-in for true
            // depth — good enough to order see-through geometry far-to-near.
            var cameraLocation = e.Viewport.CameraLocation;
            var cameraDirection = e.Viewport.CameraDirection;
            // A zero-length direction cannot be unitized; falling back to the Z axis keeps the
            // depths usable.
            if (!cameraDirection.Unitize()) cameraDirection = Vector3d.ZAxis;

            foreach (var (geo, mat) in RenderObjects)
            {
                if (geo == null) continue;

                // Skips what the native provider already draws in this display mode, so that
                // geometry is not drawn twice.
                if (_nativePreview?.Draws(geo, e.Display.DisplayPipelineAttributes) == true)
                    continue;

                var material = mat ?? DefaultMaterial;
                if (!IsSeeThrough(geo, material))
                {
                    _solid.Add((geo, material));
                    continue;
                }

                var box = geo.GetBoundingBox(false);
                // Example: the camera is at the origin looking along +Y. A box centred at (3,10,0)
                // gets depth 10 and one at (0,4,0) gets 4; an invalid box gets 0.
                var depth = box.IsValid ? (box.Center - cameraLocation) * cameraDirection : 0;
                _seeThrough.Add((geo, material, depth));
            }

            // Meshing settings for the GH_Brep previews come from the engine's document when an
            // engine is set, and otherwise from Rhino's defaults.
            var parameters = Engine?.Document.PreviewCurrentMeshParameters() ?? MeshingParameters.Default;

            // Opaque first, in whatever order they arrived.
            foreach (var (geo, mat) in _solid)
                Draw(e, geo, mat, parameters);

            // Then transparent, back to front, so nearer see-through geometry draws over farther.
            _seeThrough.Sort((a, b) => b.Item3.CompareTo(a.Item3));
            // The descending sort puts depth 10 before depth 4, so the farther item is drawn
            // first.
            foreach (var (geo, mat, _) in _seeThrough)
                Draw(e, geo, mat, parameters);
        }

        /// <summary>True when the preview would actually show through this geometry, so worth depth-sorting.</summary>
        private static bool IsSeeThrough(GeometryBase geom, DisplayMaterial mat)
        {
            // Only surface-like types can show through; curves, points and clouds stay in the
            // opaque list whatever their material.
            if (geom is not (Brep or Mesh or SubD or Extrusion))
                return false;
            // Example: Transparency 0 with a two-sided back transparency of 0.5 still counts,
            // because the back face would show through.
            return mat.Transparency > 0 || (mat.IsTwoSided && mat.BackTransparency > 0);
        }

        private void Draw(DrawEventArgs e, GeometryBase geom, DisplayMaterial mat, MeshingParameters parameters)
        {
            // Breps and Extrusions are drawn through their cached GH_Brep, which meshes them with
            // the given parameters.
            if (_brepPreviews.TryGetValue(geom, out var brep))
            {
                brep.DrawViewportMeshes(new GH_PreviewMeshArgs(e.Viewport, e.Display, mat, parameters));
                return;
            }

            // A type not matched below, such as a bare Surface, is not drawn by this method.
            switch (geom)
            {
                case Curve curve:
                    e.Display.DrawCurve(curve, mat.Diffuse);
                    break;
                case Mesh mesh:
                    // Shaded, so transparency and two-sidedness are honoured instead of a flat outline.
                    e.Display.DrawMeshShaded(mesh, mat);
                    break;
                case SubD subd:
                    e.Display.DrawSubDShaded(subd, mat);
                    break;
                case Rhino.Geometry.Point point:
                    e.Display.DrawPoint(point.Location, mat.Diffuse);
                    break;
                case PointCloud cloud:
                    e.Display.DrawPointCloud(cloud, 2, mat.Diffuse);
                    break;
            }
        }
    }
}
