// Stand-in for Rhino.Render.CustomRenderMeshes: providers are registered with their plug-in, and each draw pass asks
// every registered provider for the meshes of its ids and draws them (recorded by the pipeline, nothing painted).
using System.Drawing;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace Rhino.Render.CustomRenderMeshes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class CustomRenderMeshProviderAttribute : Attribute
    {
        public CustomRenderMeshProviderAttribute(bool documentBased) { DocumentBased = documentBased; }
        public bool DocumentBased { get; }
    }

    public abstract partial class RenderMeshProvider : IDisposable
    {
        private static readonly List<RenderMeshProvider> Registered = new List<RenderMeshProvider>();

        public enum MeshType { Render, Analysis, Preview }
        [Flags] public enum Flags { None = 0 }

        public abstract string Name { get; }
        public abstract Guid ProviderId { get; }
        public virtual List<Guid> NonObjectIds => new List<Guid>();

        public abstract bool HasCustomRenderMeshes(MeshType meshType, ViewportInfo viewport, RhinoDoc doc, Guid objectId, ref Flags flags, PlugIn requestingPlugIn, DisplayPipelineAttributes attributes);
        public abstract RenderMeshes RenderMeshes(MeshType meshType, ViewportInfo viewport, RhinoDoc doc, Guid objectId, List<InstanceObject> ancestry, ref Flags flags, RenderMeshes previous, PlugIn requestingPlugIn, DisplayPipelineAttributes attributes);

        /// <summary>False when the provider is missing or already registered.</summary>
        public static bool RegisterProvider(RenderMeshProvider provider, PlugIn plugIn)
        {
            lock (Registered)
            {
                if (provider == null || Registered.Contains(provider)) return false;
                Registered.Add(provider);
                return true;
            }
        }

        /// <summary>A disposed provider is no longer asked.</summary>
        public void Dispose()
        {
            lock (Registered) Registered.Remove(this);
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing) { }

        internal static void DrawRegistered(DrawEventArgs pass)
        {
            RenderMeshProvider[] providers;
            lock (Registered) providers = Registered.ToArray();
            var viewport = new ViewportInfo(pass.Viewport);
            var attributes = pass.Display.DisplayPipelineAttributes;
            // Only each provider's NonObjectIds are asked, and only for Render meshes; Rhino also
            // asks providers about the objects in the document.
            foreach (var provider in providers)
                foreach (var id in provider.NonObjectIds)
                {
                    var flags = Flags.None;
                    if (!provider.HasCustomRenderMeshes(MeshType.Render, viewport, pass.RhinoDoc, id, ref flags, null, attributes)) continue;
                    var meshes = provider.RenderMeshes(MeshType.Render, viewport, pass.RhinoDoc, id, new List<InstanceObject>(), ref flags, null, null, attributes);
                    // Each instance's Transform is not applied here, so a mesh is drawn where it
                    // is defined; Rhino places each instance by its transform.
                    foreach (var instance in meshes?.Instances ?? Enumerable.Empty<Instance>())
                        pass.Display.DrawRenderMesh(instance.Mesh, instance.Material?.Basic.DiffuseColor ?? Color.Empty, instance.Material);
                }
        }

        public partial class Instance
        {
            public Mesh Mesh { get; set; }
            public RenderMaterial Material { get; set; }
            public Transform Transform { get; set; }
        }
    }

    public partial class RenderMeshes
    {
        private readonly List<RenderMeshProvider.Instance> _instances = new List<RenderMeshProvider.Instance>();
        public RenderMeshes(RhinoDoc doc, Guid objectId, Guid providerId, int version) { Document = doc; ObjectId = objectId; ProviderId = providerId; Version = version; }
        public RhinoDoc Document { get; }
        public Guid ObjectId { get; }
        public Guid ProviderId { get; }
        public int Version { get; }
        public IReadOnlyList<RenderMeshProvider.Instance> Instances => _instances;
        public void AddInstance(RenderMeshProvider.Instance instance) => _instances.Add(instance);
    }
}
