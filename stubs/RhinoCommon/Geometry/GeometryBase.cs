// Stand-in for RhinoCommon's GeometryBase, Point and PointCloud: managed geometry objects, plain math.
// Each geometry type overrides Transform, Duplicate, GetBoundingBox and IsValid with its own math.
namespace Rhino.Geometry
{
    public abstract partial class GeometryBase : IDisposable
    {
        public bool IsDisposed { get; private set; }
        public Rhino.DocObjects.ObjectType ObjectType => this switch
        {
            Mesh => Rhino.DocObjects.ObjectType.Mesh,
            Brep => Rhino.DocObjects.ObjectType.Brep,
            Extrusion => Rhino.DocObjects.ObjectType.Extrusion,
            Surface => Rhino.DocObjects.ObjectType.Surface,
            Curve => Rhino.DocObjects.ObjectType.Curve,
            SubD => Rhino.DocObjects.ObjectType.SubD,
            PointCloud => Rhino.DocObjects.ObjectType.PointSet,
            Point => Rhino.DocObjects.ObjectType.Point,
            _ => Rhino.DocObjects.ObjectType.None,
        };
        /// <summary>Breps, surfaces and extrusions can be had as a brep.</summary>
        public bool HasBrepForm => this is Brep || this is Surface;
        public virtual bool IsValid => true;
        public virtual bool IsValidWithLog(out string log) { bool ok = IsValid; log = ok ? "Valid." : $"{GetType().Name} is not valid."; return ok; }
        /// <summary>Moves the geometry; false when the type can't be transformed.</summary>
        public virtual bool Transform(Transform xform) => false;
        public bool Translate(Vector3d translationVector) => Transform(Geometry.Transform.Translation(translationVector));
        public bool Translate(double x, double y, double z) => Translate(new Vector3d(x, y, z));
        public bool Rotate(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter) => Transform(Geometry.Transform.Rotation(angleRadians, rotationAxis, rotationCenter));
        public bool Scale(double scaleFactor) => Transform(Geometry.Transform.Scale(Point3d.Origin, scaleFactor));
        /// <summary>A deep copy; types with reference-type members override it.</summary>
        public virtual GeometryBase Duplicate() => (GeometryBase)MemberwiseClone();
        public virtual BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Empty;
        public BoundingBox GetBoundingBox(Transform xform)
        {
            if (xform == Geometry.Transform.Identity) return GetBoundingBox(true);
            var copy = Duplicate();
            return copy.Transform(xform) ? copy.GetBoundingBox(true) : BoundingBox.Empty;
        }
        public BoundingBox GetBoundingBox(Plane plane) => GetBoundingBox(Geometry.Transform.ChangeBasis(Plane.WorldXY, plane));
        /// <summary>Same type and same content.</summary>
        public static bool GeometryEquals(GeometryBase first, GeometryBase second)
        {
            if (ReferenceEquals(first, second)) return true;
            if (first == null || second == null || first.GetType() != second.GetType()) return false;
            return first.ContentEquals(second);
        }
        /// <summary>
        /// Types that don't override this are never equal in this stub unless they are the same
        /// object, whereas RhinoCommon's GeometryEquals compares their content.
        /// </summary>
        protected virtual bool ContentEquals(GeometryBase other) => false;
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { IsDisposed = true; }
    }

    public partial class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }
        public Point3d Location { get; set; }
        public override bool IsValid => Location.IsValid;
        public override bool Transform(Transform xform) { Location = xform * Location; return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Location, Location);
        protected override bool ContentEquals(GeometryBase other) => ((Point)other).Location == Location;
    }

    public partial class PointCloud : GeometryBase
    {
        private List<Point3d> points = new List<Point3d>();
        public PointCloud() { }
        public PointCloud(IEnumerable<Point3d> points) { this.points.AddRange(points); }
        public int Count => points.Count;
        public Point3d this[int index] { get => points[index]; set => points[index] = value; }
        public void Add(Point3d point) => points.Add(point);
        public void AddRange(IEnumerable<Point3d> range) => points.AddRange(range);
        public override bool IsValid => points.Count > 0 && points.All(p => p.IsValid);
        public override bool Transform(Transform xform) { for (int i = 0; i < points.Count; i++) points[i] = xform * points[i]; return true; }
        public override GeometryBase Duplicate() => new PointCloud(points);
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(points);
        protected override bool ContentEquals(GeometryBase other) => ((PointCloud)other).points.SequenceEqual(points);
    }
}
