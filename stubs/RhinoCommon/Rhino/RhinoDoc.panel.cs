// Stand-in for RhinoDoc's import and unit change (panel stream's part of the document): a .3dm (File3dm's plain format)
// is added to the document keeping its object ids; a unit change scales every object by the ratio of the units, replacing it in the object table.
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino
{
    public partial class RhinoDoc
    {
        private static readonly Dictionary<UnitSystem, double> MetersPerUnit = new Dictionary<UnitSystem, double>
        {
            [UnitSystem.Microns] = 1e-6, [UnitSystem.Millimeters] = 1e-3, [UnitSystem.Centimeters] = 1e-2, [UnitSystem.Meters] = 1,
            [UnitSystem.Kilometers] = 1e3, [UnitSystem.Inches] = 0.0254, [UnitSystem.Feet] = 0.3048, [UnitSystem.Yards] = 0.9144, [UnitSystem.Miles] = 1609.344,
        };

        /// <summary>Adds the objects of a .3dm file, scaled from the file's units to the document's.</summary>
        public bool Import(string filePath)
        {
            File3dm file = File3dm.Read(filePath);
            if (file == null)
                return false;

            double scale = MetersPerUnit.TryGetValue(file.Settings.ModelUnitSystem, out double from) && MetersPerUnit.TryGetValue(ModelUnitSystem, out double to) ? from / to : 1;
            foreach (File3dmObject obj in file.Objects)
            {
                GeometryBase geometry = obj.Geometry.Duplicate();
                if (scale != 1)
                    geometry.Transform(Transform.Scale(Point3d.Origin, scale));
                Objects.Add(geometry, obj.Attributes);
            }
            return true;
        }

        /// <summary>Changes the model's unit system; with <paramref name="scale"/> every object keeps its real size.</summary>
        public bool AdjustModelUnitSystem(UnitSystem newUnitSystem, bool scale)
        {
            if (scale && MetersPerUnit.TryGetValue(ModelUnitSystem, out double from) && MetersPerUnit.TryGetValue(newUnitSystem, out double to) && from != to)
                foreach (var obj in Objects)
                {
                    GeometryBase geometry = obj.Geometry.Duplicate();
                    geometry.Transform(Transform.Scale(Point3d.Origin, from / to));
                    Objects.Replace(obj.Id, geometry);
                }
            ModelUnitSystem = newUnitSystem;
            return true;
        }
    }
}
