// Stand-in for Grasshopper.Kernel.Parameters: the typed parameters (persistent data of their goo type).
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Parameters
{
    public partial class Param_Number : GH_PersistentParam<GH_Number> { public Param_Number() : base("Number", "Number", "Num", "Contains a collection of floating point numbers") { } }
    public partial class Param_Integer : GH_PersistentParam<GH_Integer> { public Param_Integer() : base("Integer", "Integer", "Int", "Contains a collection of integer numbers") { } }
    public partial class Param_Boolean : GH_PersistentParam<GH_Boolean> { public Param_Boolean() : base("Boolean", "Boolean", "Bool", "Contains a collection of boolean values") { } }
    public partial class Param_String : GH_PersistentParam<GH_String> { public Param_String() : base("Text", "Text", "Txt", "Contains a collection of text fragments") { } }
    public partial class Param_FilePath : GH_PersistentParam<GH_String> { public Param_FilePath() : base("File Path", "File Path", "File", "Contains a collection of file paths") { } }
    public partial class Param_Colour : GH_PersistentParam<GH_Colour> { public Param_Colour() : base("Colour", "Colour", "Col", "Contains a collection of colours") { } }
    public partial class Param_Interval : GH_PersistentParam<GH_Interval> { public Param_Interval() : base("Domain", "Domain", "Dom", "Contains a collection of numeric domains") { } }
    public partial class Param_Plane : GH_PersistentParam<GH_Plane> { public Param_Plane() : base("Plane", "Plane", "Pln", "Contains a collection of planes") { } }
    public partial class Param_Point : GH_PersistentParam<GH_Point> { public Param_Point() : base("Point", "Point", "Pt", "Contains a collection of points") { } }
    public partial class Param_Line : GH_PersistentParam<GH_Line> { public Param_Line() : base("Line", "Line", "Ln", "Contains a collection of lines") { } }
    public partial class Param_Box : GH_PersistentParam<GH_Box> { public Param_Box() : base("Box", "Box", "Box", "Contains a collection of boxes") { } }
    public partial class Param_Mesh : GH_PersistentParam<GH_Mesh> { public Param_Mesh() : base("Mesh", "Mesh", "M", "Contains a collection of polygon meshes") { } }
    public partial class Param_Curve : GH_PersistentParam<GH_Curve> { public Param_Curve() : base("Curve", "Curve", "Crv", "Contains a collection of generic curves") { } }
    public partial class Param_Brep : GH_PersistentParam<GH_Brep> { public Param_Brep() : base("Brep", "Brep", "B", "Contains a collection of Breps (Boundary REPresentations)") { } }
    public partial class Param_Surface : GH_PersistentParam<GH_Surface> { public Param_Surface() : base("Surface", "Surface", "Srf", "Contains a collection of generic surfaces") { } }
    public partial class Param_Geometry : GH_PersistentParam<IGH_GeometricGoo> { public Param_Geometry() : base("Geometry", "Geometry", "Geo", "Contains a collection of generic geometry") { } }
    public partial class Param_GenericObject : GH_PersistentParam<IGH_Goo> { public Param_GenericObject() : base("Generic Data", "Data", "Data", "Contains a collection of generic data") { } }
}
