/*
 * Splits a tree of generic items into seven output trees by geometry kind, keeping each item in
 * its source path and in input order. SolveQuickSetInstance walks the input branch by branch and
 * makes sure every output holds every input path. It then routes each non-null item through Kind,
 * whose return value 0 to 6 indexes both the output array and the output parameter at the same
 * position. Kind unwraps object wrappers, matches meshes directly and converts the rest to
 * GeometryBase. It sorts by object type, falling back to a Brep conversion whose face count picks
 * Surface or Brep.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace QuickSet.Components
{
    public sealed class GeometryByTypeComponent : QuickSetComponent
    {
        public GeometryByTypeComponent()
          : base(
                "Geometry By Type",
                "ByType",
                "Sorts geometry by Rhino's own categories. Anything with a Brep form is sorted by face count: one face is a Surface, more than one is a Brep. Input order and paths are kept.",
                "QuickSet",
                "Util")
        {
        }

        public override Guid ComponentGuid => new("A72E5C19-83B4-4D6F-9E05-C1478B26FA3D");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => Icons.Load("GeometryByType");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Geometry", "G", "Geometry to sort.", GH_ParamAccess.tree);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Surface", "S", "Single-face shapes.", GH_ParamAccess.tree);
            pManager.AddGenericParameter("Brep", "B", "Shapes with more than one face.", GH_ParamAccess.tree);
            pManager.AddGenericParameter("SubD", "SD", "SubD objects.", GH_ParamAccess.tree);
            pManager.AddGenericParameter("Mesh", "M", "Meshes.", GH_ParamAccess.tree);
            pManager.AddGenericParameter("Curve", "C", "Curves.", GH_ParamAccess.tree);
            pManager.AddGenericParameter("Point", "P", "Points.", GH_ParamAccess.tree);
            pManager.AddGenericParameter("Others", "O", "Anything that is none of the above.", GH_ParamAccess.tree);
        }

        protected override void SolveQuickSetInstance(IGH_DataAccess DA)
        {
            // One output per kind in 0 through 6: 0 is a Surface, 1 is a Brep with more than one face,
            // 2 to 6 are SubD, Mesh, Curve, Point and Others. Every path of the input is kept in every
            // output, empty ones included, so no branch position shifts.
            if (!DA.GetDataTree(0, out GH_Structure<IGH_Goo> geometry))
            {
                return;
            }

            // Array order must match the order RegisterOutputParams adds outputs, since structure
            // n is written to parameter n.
            var outputs = new GH_Structure<IGH_Goo>[7];
            for (var output = 0; output < outputs.Length; output++)
            {
                outputs[output] = new GH_Structure<IGH_Goo>();
            }

            for (var index = 0; index < geometry.PathCount; index++)
            {
                var path = geometry.Paths[index];
                foreach (var destination in outputs)
                {
                    // Runs before any Append, so a branch with no items of a kind still appears,
                    // empty, in that output.
                    destination.EnsurePath(path);
                }

                foreach (var item in geometry.Branches[index])
                {
                    // Null entries are dropped outright rather than sent to Others, so the output
                    // counts can add up to less than the input count.
                    if (item is not null)
                    {
                        outputs[Kind(item)].Append(item, path);
                    }
                }
            }

            for (var output = 0; output < outputs.Length; output++)
            {
                DA.SetDataTree(output, outputs[output]);
            }
        }

        // 0 Surface, 1 Brep, 2 SubD, 3 Mesh, 4 Curve, 5 Point, 6 Others.
        private static int Kind(object item)
        {
            // A loop rather than a single check, so a wrapper holding another wrapper is unwrapped
            // all the way down.
            while (item is GH_ObjectWrapper wrapper)
            {
                item = wrapper.Value;
            }

            // Meshes are matched before conversion, both as raw RhinoCommon meshes and as
            // Grasshopper goo.
            if (item is Mesh or GH_Mesh)
            {
                return 3;
            }

            // Goo is converted through ScriptVariable, the value it carries, so a wrapped object
            // is sorted by what it holds.
            var geometry = item is IGH_Goo goo ? GH_Convert.ToGeometryBase(goo.ScriptVariable()) : GH_Convert.ToGeometryBase(item);
            if (geometry is null)
            {
                return 6;
            }

            switch (geometry.ObjectType)
            {
                case ObjectType.SubD:
                    return 2;
                case ObjectType.Mesh:
                    return 3;
                case ObjectType.Curve:
                    return 4;
                case ObjectType.Point:
                    return 5;
            }

            // Reached only by geometry outside the four listed types.
            if (!geometry.HasBrepForm)
            {
                return 6;
            }

            var brep = Brep.TryConvertBrep(geometry);
            if (brep is null)
            {
                return 6;
            }

            var faces = brep.Faces.Count;
            // When the conversion hands back the very object it was given, that object came from
            // the input and is not disposed; only a Brep built here is released.
            if (!ReferenceEquals(brep, geometry))
            {
                brep.Dispose();
            }

            // A Brep with zero faces goes to Others; for example one face gives 0 and three faces
            // give 1.
            return faces == 1 ? 0 : faces > 1 ? 1 : 6;
        }
    }
}
