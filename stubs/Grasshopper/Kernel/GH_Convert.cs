// Stand-in for Grasshopper.Kernel.GH_Convert: conversions between goo, plain values and Rhino geometry (a one-face brep
// and a surface, a brep meshed on its faces' grids, a line as a curve, a point object and its location).
using System.Drawing;
using System.Globalization;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public static partial class GH_Convert
    {
        /// <summary>The geometry a value holds, unwrapping goo; null when it holds none.</summary>
        public static GeometryBase ToGeometryBase(object data)
        {
            while (data is IGH_Goo goo && !(data is GeometryBase)) { var inner = goo.ScriptVariable(); if (ReferenceEquals(inner, data)) break; data = inner; }
            if (data is Point3d point) return new Rhino.Geometry.Point(point);
            if (data is Line line) return new LineCurve(line.From, line.To);
            return data as GeometryBase;
        }

        /// <summary>Wraps geometry in the goo type Grasshopper uses for it; null for null.</summary>
        public static IGH_GeometricGoo ToGeometricGoo(object data)
        {
            if (data is IGH_GeometricGoo already) return already;
            switch (ToGeometryBase(data))
            {
                case null: return null;
                case Mesh mesh: return new GH_Mesh(mesh);
                case Brep brep: return new GH_Brep(brep);
                case Surface surface: return new GH_Surface(Brep.CreateFromSurface(surface));
                case Curve curve: return new GH_Curve(curve);
                case SubD subd: return new GH_SubD(subd);
                case PointCloud cloud: return new GH_PointCloud(cloud);
                case GeometryBase other: return new GH_GeometryGoo(other);
            }
        }

        /// <summary>Goo holding the current geometry of the Rhino object a referenced goo points at; null when it is gone.</summary>
        public static IGH_GeometricGoo LoadReferencedGeometry(IGH_GeometricGoo reference)
        {
            var obj = Rhino.RhinoDoc.ActiveDoc?.Objects.FindId(reference.ReferenceID);
            var goo = obj is null ? null : ToGeometricGoo(obj.Geometry.Duplicate());
            if (goo is not null) goo.ReferenceID = reference.ReferenceID;
            return goo;
        }

        /// <summary>Wraps any value in the goo type Grasshopper uses for it.</summary>
        public static IGH_Goo ToGoo(object data)
        {
            switch (data)
            {
                case null: return null;
                case IGH_Goo goo: return goo;
                case GeometryBase geometry: return ToGeometricGoo(geometry);
                case double d: return new GH_Number(d);
                case float f: return new GH_Number(f);
                case decimal m: return new GH_Number((double)m);
                case int i: return new GH_Integer(i);
                case bool b: return new GH_Boolean(b);
                case string s: return new GH_String(s);
                case Color c: return new GH_Colour(c);
                case Interval interval: return new GH_Interval(interval);
                case Point3d point: return new GH_Point(point);
                case Plane plane: return new GH_Plane(plane);
                case Line line: return new GH_Line(line);
                case Box box: return new GH_Box(box);
                default: return new GH_ObjectWrapper(data);
            }
        }

        /// <summary>
        /// Converts a value (goo or plain) to the wanted type the way Grasshopper's casts do:
        /// same type, unwrapped value, goo made from the value, numbers, text, booleans and colours.
        /// </summary>
        public static bool TryConvert(object source, Type wanted, out object result)
        {
            result = null;
            if (source is null) return false;
            if (wanted.IsInstanceOfType(source)) { result = source; return true; }
            if (wanted == typeof(string) && source is IGH_Goo shown) { result = shown.ToString(); return true; }
            object value = source;
            while (value is IGH_Goo goo) { var inner = goo.ScriptVariable(); if (ReferenceEquals(inner, value)) break; value = inner; if (wanted.IsInstanceOfType(value)) { result = value; return true; } }
            if (value is null) return false;
            if (typeof(IGH_Goo).IsAssignableFrom(wanted))
            {
                if (wanted.IsAbstract || wanted.IsInterface || wanted.GetConstructor(Type.EmptyTypes) is null)
                {
                    var made = ToGoo(value);
                    if (made is not null && wanted.IsInstanceOfType(made)) { result = made; return true; }
                    return false;
                }
                var target = (IGH_Goo)Activator.CreateInstance(wanted);
                if (!target.CastFrom(source)) return false;
                result = target; return true;
            }
            var culture = CultureInfo.InvariantCulture;
            try
            {
                if (wanted == typeof(string)) { result = value is IFormattable f ? f.ToString(null, culture) : value.ToString(); return true; }
                if (wanted == typeof(bool))
                {
                    if (value is string text) { if (bool.TryParse(text.Trim(), out var b)) { result = b; return true; } if (double.TryParse(text, NumberStyles.Any, culture, out var n)) { result = n != 0; return true; } return false; }
                    if (value is IConvertible) { result = Convert.ToDouble(value, culture) != 0; return true; }
                    return false;
                }
                if (wanted == typeof(int))
                {
                    if (value is bool b) { result = b ? 1 : 0; return true; }
                    double d = value is string t ? double.Parse(t, NumberStyles.Any, culture) : Convert.ToDouble(value, culture);
                    if (double.IsNaN(d) || d > int.MaxValue || d < int.MinValue) return false;
                    result = (int)Math.Round(d, MidpointRounding.AwayFromZero); return true;
                }
                if (wanted == typeof(double) || wanted == typeof(float) || wanted == typeof(decimal))
                {
                    if (value is bool b) value = b ? 1.0 : 0.0;
                    double d = value is string t ? double.Parse(t, NumberStyles.Any, culture) : Convert.ToDouble(value, culture);
                    result = Convert.ChangeType(d, wanted, culture); return true;
                }
                if (wanted == typeof(Color))
                {
                    // Only colour names and hex codes are read here, unlike Grasshopper, which
                    // also reads comma-separated channel values such as "255,0,0".
                    if (value is string text) { result = ColorTranslator.FromHtml(text.Trim()); return true; }
                    return false;
                }
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException) { return false; }
            return TryConvertGeometry(value, wanted, out result);
        }

        // Geometry that Grasshopper turns into another kind (for example a one-face Brep into a Surface).
        private static bool TryConvertGeometry(object value, Type wanted, out object result)
        {
            result = null;
            if (wanted == typeof(Surface) && value is Brep brep && brep.Faces.Count == 1) result = brep.Faces[0].DuplicateSurface();
            else if (wanted == typeof(Brep) && value is Surface surface) result = Brep.CreateFromSurface(surface);
            else if (wanted == typeof(Mesh) && value is Brep solid) { var mesh = new Mesh(); mesh.Append(Mesh.CreateFromBrep(solid, MeshingParameters.Default)); result = mesh; }
            else if ((wanted == typeof(Curve) || wanted == typeof(GeometryBase)) && value is Line line) result = new LineCurve(line.From, line.To);
            else if (wanted == typeof(Point3d) && value is Rhino.Geometry.Point point) result = point.Location;
            else if (wanted == typeof(GeometryBase) && value is Point3d location) result = new Rhino.Geometry.Point(location);
            return result is not null;
        }
    }
}
