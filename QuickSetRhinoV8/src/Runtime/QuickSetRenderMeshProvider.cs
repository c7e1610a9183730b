/*
 * Turns each opaque entry of a preview list into one render mesh with its own basic render
 * material, filed under a freshly generated id that is not a document object. Rhino reads these
 * ids from NonObjectIds, tests them with HasCustomRenderMeshes and fetches them with RenderMeshes.
 * Meshes are served only for the document the provider was built for, and only when the display
 * mode is shaded with assigned object materials. The preview conduit calls Draws with the same
 * test so it can skip those items.
 */
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Render;
using Rhino.Render.CustomRenderMeshes;
using Rhino.Runtime;
using System;
using System.Collections.Generic;

namespace QuickSet.Runtime
{
    /// <summary>
    /// Hands the solver's opaque preview geometry to Rhino as render meshes, so shaded display modes that
    /// use assigned object materials draw it natively. The provider owns copies of the meshes and
    /// materials it creates and releases them when disposed.
    /// </summary>
    [CustomRenderMeshProvider(true)]
    internal sealed class QuickSetRenderMeshProvider : RenderMeshProvider
    {
        private readonly uint _documentSerial;
        /// <summary>
        /// Each provider instance gets a new id, so every rebuild registers as a separate provider.
        /// </summary>
        private readonly Guid _providerId = Guid.NewGuid();
        /// <summary>
        /// Keys are generated ids, not document object ids; each instance holds one mesh with an
        /// identity transform.
        /// </summary>
        private readonly Dictionary<Guid, Instance> _instances = new Dictionary<Guid, Instance>();
        private readonly List<RenderMaterial> _materials = new List<RenderMaterial>();
        /// <summary>
        /// The source geometry instances that were meshed; Draws matches against these.
        /// </summary>
        private readonly HashSet<GeometryBase> _geometry = new HashSet<GeometryBase>();
        /// <summary>
        /// Holds only meshes created here; a Mesh passed in is used directly and stays the
        /// caller's.
        /// </summary>
        private readonly List<Mesh> _ownedMeshes = new List<Mesh>();

        internal QuickSetRenderMeshProvider(RhinoDoc doc, IEnumerable<(GeometryBase Geometry, DisplayMaterial Material)> objects)
        {
            _documentSerial = doc.RuntimeSerialNumber;
            // Meshing settings follow the document's current style and are released when the
            // constructor returns.
            using var meshingParameters = doc.GetMeshingParameters(doc.MeshingParameterStyle);

            foreach (var (geometry, displayMaterial) in objects)
            {
                // See-through materials are left to the conduit, which depth-sorts them.
                if (displayMaterial.Transparency > 0.0 ||
                    (displayMaterial.IsTwoSided && displayMaterial.BackTransparency > 0.0))
                    continue;

                var mesh = CreateRenderMesh(geometry, meshingParameters);
                // Geometry that cannot be meshed, such as curves or points, is skipped; it is then
                // missing from _geometry, so the conduit draws it.
                if (mesh == null)
                    continue;
                if (!ReferenceEquals(mesh, geometry))
                    _ownedMeshes.Add(mesh);

                using var material = new Rhino.DocObjects.Material();
                PreviewMaterialConversion.CopyTo(displayMaterial, material);
                // PreviewMaterialConversion.CopyTo fills the temporary Material from the display
                // material before it is turned into a render material owned by this provider.
                var renderMaterial = RenderMaterial.CreateBasicMaterial(material, doc);
                _materials.Add(renderMaterial);
                _instances.Add(Guid.NewGuid(), new Instance
                {
                    Mesh = mesh,
                    Material = renderMaterial,
                    Transform = Transform.Identity
                });
                _geometry.Add(geometry);
            }
        }

        private static Mesh CreateRenderMesh(GeometryBase geometry, MeshingParameters parameters)
        {
            switch (geometry)
            {
                case Mesh mesh:
                    return mesh;
                case SubD subD:
                    return Mesh.CreateFromSubD(subD, 4);
                case Brep brep:
                    return JoinMeshes(Mesh.CreateFromBrep(brep, parameters));
                case Extrusion extrusion:
                    return Mesh.CreateFromExtrusion(extrusion, parameters);
                case Surface surface:
                    // The temporary Brep is disposed once it has been meshed.
                    using (var brep = surface.ToBrep())
                        return JoinMeshes(Mesh.CreateFromBrep(brep, parameters));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Appends every part into one mesh and returns null for null, empty or faceless results.
        /// The parts are disposed in every case, and the joined mesh too if appending throws.
        /// </summary>
        private static Mesh JoinMeshes(Mesh[] parts)
        {
            if (parts == null || parts.Length == 0)
                return null;

            var joined = new Mesh();
            try
            {
                foreach (var part in parts)
                    joined.Append(part);
                if (joined.Faces.Count > 0)
                    return joined;
                joined.Dispose();
                return null;
            }
            catch
            {
                joined.Dispose();
                throw;
            }
            finally
            {
                foreach (var part in parts)
                    part.Dispose();
            }
        }

        public override string Name => "QuickSet preview";
        public override Guid ProviderId => _providerId;
        /// <summary>
        /// Returns a fresh copy of the keys on each call.
        /// </summary>
        public override List<Guid> NonObjectIds => new List<Guid>(_instances.Keys);
        internal bool HasMeshes => _instances.Count > 0;

        /// <summary>
        /// False for null attributes; true only for a shaded mode that uses assigned object
        /// materials.
        /// </summary>
        internal static bool UsesNativeMeshes(DisplayPipelineAttributes attributes)
            => attributes != null && attributes.ShadingEnabled && attributes.UseAssignedObjectMaterial;

        internal bool Draws(GeometryBase geometry, DisplayPipelineAttributes attributes)
            => UsesNativeMeshes(attributes) && _geometry.Contains(geometry);

        /// <summary>
        /// Null attributes are accepted here, so in that case only the document serial and the id
        /// decide.
        /// </summary>
        public override bool HasCustomRenderMeshes(MeshType meshType, ViewportInfo viewport, RhinoDoc doc, Guid objectId, ref Flags flags, PlugIn requestingPlugIn, DisplayPipelineAttributes attributes)
            => doc != null && doc.RuntimeSerialNumber == _documentSerial && _instances.ContainsKey(objectId)
               && (attributes == null || UsesNativeMeshes(attributes));

        /// <summary>
        /// An id that is not ours yields an empty RenderMeshes rather than null.
        /// </summary>
        public override RenderMeshes RenderMeshes(MeshType meshType, ViewportInfo viewport, RhinoDoc doc, Guid objectId, List<InstanceObject> ancestry, ref Flags flags, RenderMeshes previous, PlugIn requestingPlugIn, DisplayPipelineAttributes attributes)
        {
            var meshes = new RenderMeshes(doc, objectId, ProviderId, 1);
            if (_instances.TryGetValue(objectId, out var instance))
                meshes.AddInstance(instance);
            return meshes;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // On the finalizer path only the base class is released.
            if (!disposing)
                return;

            // Clearing the maps as well makes Draws, HasMeshes and HasCustomRenderMeshes report
            // nothing after disposal.
            foreach (var material in _materials)
                material.Dispose();
            _materials.Clear();
            _instances.Clear();
            _geometry.Clear();
            foreach (var mesh in _ownedMeshes)
                mesh.Dispose();
            _ownedMeshes.Clear();
        }
    }
}
