// Stand-in for Grasshopper.Kernel.Types: goo wrappers around values and geometry, with the casts Grasshopper applies between them.
using System.Drawing;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public partial interface IGH_Goo
    {
        bool IsValid { get; }
        string TypeName { get; }
        string TypeDescription { get; }
        IGH_Goo Duplicate();
        bool CastFrom(object source);
        bool CastTo<Q>(out Q target);
        object ScriptVariable();
        string ToString();
    }

    public partial interface IGH_GeometricGoo : IGH_Goo
    {
        Guid ReferenceID { get; set; }
        bool IsReferencedGeometry { get; }
        IGH_GeometricGoo DuplicateGeometry();
        IGH_GeometricGoo Transform(Transform xform);
        IGH_GeometricGoo Morph(SpaceMorph xmorph);
    }

    public abstract partial class GH_Goo<T> : IGH_Goo
    {
        protected GH_Goo() { }
        protected GH_Goo(T value) { Value = value; }
        public virtual T Value { get; set; }
        public virtual bool IsValid => Value is not null;
        /// <summary>
        /// The name is the class name with "GH_" removed, so GH_String reports String and
        /// GH_Interval reports Interval, where Grasshopper's own goo types report Text and Domain.
        /// </summary>
        public virtual string TypeName => GetType().Name.Replace("GH_", "");
        public virtual string TypeDescription => TypeName;
        public virtual IGH_Goo Duplicate() { var copy = (GH_Goo<T>)MemberwiseClone(); return copy; }
        public virtual bool CastFrom(object source)
        {
            if (!GH_Convert.TryConvert(source, typeof(T), out var value)) return false;
            Value = (T)value;
            return true;
        }
        public virtual bool CastTo<Q>(out Q target)
        {
            if (GH_Convert.TryConvert(this, typeof(Q), out var value)) { target = (Q)value; return true; }
            target = default;
            return false;
        }
        public virtual object ScriptVariable() => Value;
        public override string ToString() => Value?.ToString() ?? "<null>";
    }

    public partial class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double value) : base(value) { }
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public partial class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) : base(value) { }
    }

    public partial class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) : base(value) { }
    }

    public partial class GH_String : GH_Goo<string>
    {
        public GH_String() { }
        public GH_String(string value) : base(value) { }
        public override string ToString() => Value ?? string.Empty;
    }

    public partial class GH_Colour : GH_Goo<Color>
    {
        public GH_Colour() { }
        public GH_Colour(Color value) : base(value) { }
        public override string ToString() => Value.A == 255 ? $"{Value.R},{Value.G},{Value.B}" : $"{Value.A},{Value.R},{Value.G},{Value.B}";
    }

    public partial class GH_Interval : GH_Goo<Interval>
    {
        public GH_Interval() { }
        public GH_Interval(Interval value) : base(value) { }
    }

    public partial class GH_Plane : GH_Goo<Plane>
    {
        public GH_Plane() { }
        public GH_Plane(Plane value) : base(value) { }
    }

    public partial class GH_Line : GH_Goo<Line>
    {
        public GH_Line() { }
        public GH_Line(Line value) : base(value) { }
    }

    public partial class GH_Box : GH_Goo<Box>
    {
        public GH_Box() { }
        public GH_Box(Box value) : base(value) { }
    }

    public partial class GH_Point : GH_Goo<Point3d>
    {
        public GH_Point() { }
        public GH_Point(Point3d value) : base(value) { }
    }

    /// <summary>Holds any object that has no goo type of its own.</summary>
    public partial class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object value) : base(value) { }
    }

    public partial class GH_Material : GH_Goo<Rhino.Display.DisplayMaterial>
    {
        public GH_Material() { }
        public GH_Material(Rhino.Display.DisplayMaterial value) : base(value) { }
        public GH_Material(Color colour) : base(new Rhino.Display.DisplayMaterial(colour)) { }
    }

    /// <summary>Geometry goo: the value, and the id of the Rhino object it was referenced from.</summary>
    public abstract partial class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo where T : GeometryBase
    {
        protected GH_GeometricGoo() { }
        protected GH_GeometricGoo(T value) : base(value) { }
        public Guid ReferenceID { get; set; }
        public bool IsReferencedGeometry => ReferenceID != Guid.Empty;
        public override IGH_Goo Duplicate() => DuplicateGeometry();
        public virtual IGH_GeometricGoo DuplicateGeometry()
        {
            var copy = (GH_GeometricGoo<T>)MemberwiseClone();
            copy.Value = DuplicateValue();
            return copy;
        }
        public virtual IGH_GeometricGoo Transform(Transform xform)
        {
            var copy = (GH_GeometricGoo<T>)DuplicateGeometry();
            copy.ReferenceID = Guid.Empty;
            return copy.Value is not null && copy.Value.Transform(xform) ? copy : null;
        }
        public virtual IGH_GeometricGoo Morph(SpaceMorph xmorph)
        {
            var copy = (GH_GeometricGoo<T>)DuplicateGeometry();
            copy.ReferenceID = Guid.Empty;
            return copy.Value is not null && xmorph.Morph(copy.Value) ? copy : null;
        }
        protected virtual T DuplicateValue() => (T)Value?.Duplicate();
        public override string ToString() => Value is null ? "<null>" : TypeName;
    }

    public partial class GH_Mesh : GH_GeometricGoo<Mesh> { public GH_Mesh() { } public GH_Mesh(Mesh mesh) : base(mesh) { } }
    public partial class GH_Brep : GH_GeometricGoo<Brep>
    {
        public GH_Brep() { } public GH_Brep(Brep brep) : base(brep) { }
        /// <summary>The shaded preview: the brep handed to the pipeline (recorded, nothing painted).</summary>
        public void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {
            if (Value != null) args.Pipeline.DrawBrepShaded(Value, args.Material);
        }
    }
    public partial class GH_Surface : GH_GeometricGoo<Brep> { public GH_Surface() { } public GH_Surface(Brep brep) : base(brep) { } }
    public partial class GH_Curve : GH_GeometricGoo<Curve>
    {
        public GH_Curve() { } public GH_Curve(Curve curve) : base(curve) { }
        /// <summary>A Polyline is kept as a PolylineCurve, as Grasshopper's curve parameter does.</summary>
        public override bool CastFrom(object source)
        {
            if (source is not Polyline polyline) return base.CastFrom(source);
            Value = new PolylineCurve(polyline);
            return true;
        }
    }
    public partial class GH_SubD : GH_GeometricGoo<SubD> { public GH_SubD() { } public GH_SubD(SubD subd) : base(subd) { } }
    public partial class GH_PointCloud : GH_GeometricGoo<PointCloud> { public GH_PointCloud() { } public GH_PointCloud(PointCloud cloud) : base(cloud) { } }
    /// <summary>Any other geometry (points kept as Rhino Point objects, extrusions and so on).</summary>
    public partial class GH_GeometryGoo : GH_GeometricGoo<GeometryBase> { public GH_GeometryGoo() { } public GH_GeometryGoo(GeometryBase geometry) : base(geometry) { } }
}
