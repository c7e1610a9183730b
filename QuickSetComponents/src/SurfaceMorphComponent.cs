/*
 * Deforms a list of geometry from a reference box onto a patch of a surface, either bending it
 * with a space morph or placing each item with one affine transform. SolveQuickSetInstance reads
 * the inputs and builds a transform from the reference box into unit space. It also builds a
 * TargetSpace that maps unit coordinates onto the chosen part of the surface, then hands one of
 * two per-item actions to RunPerItem. In bending mode every point passes through SurfaceBoxMorph.
 * In rigid mode TryFitCell fits an affine transform to the corners the item's unit-space bounds
 * reach.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace QuickSet.Components
{
    public sealed class SurfaceMorphComponent : QuickSetComponent
    {
        /// <summary>
        /// Smallest unit-space cell extent TryFitCell keeps before widening an axis, and the morph
        /// tolerance when no Rhino document is active.
        /// </summary>
        private const double MinimumCellExtent = 0.001;

        /// <summary>
        /// Lists shorter than this run on the calling thread; from this count up the items are
        /// processed in parallel.
        /// </summary>
        private const int ParallelItemThreshold = 16;

        public SurfaceMorphComponent()
          : base(
                  "Surface Morph",
                  "SrfMorph",
                  "Morphs geometry from a reference box onto a surface patch, with a rigid mode that stretches without bending.",
                  "QuickSet",
                  "Transform")
        {
        }

        public override Guid ComponentGuid => new("A94F61C8-2D07-4B3E-85A1-6C70E9B24D3F");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => Icons.Load("SurfaceMorph");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("Geometry", "G", "Geometry to morph.", GH_ParamAccess.list);
            pManager.AddBoxParameter("Reference", "R", "Box the geometry is read from. Left empty, the bounding box of the geometry is used.", GH_ParamAccess.item);
            pManager.AddSurfaceParameter("Surface", "S", "Surface to morph onto.", GH_ParamAccess.item);
            pManager.AddIntervalParameter("DomainU", "U", "Part of the surface's U range to use.", GH_ParamAccess.item, new Interval(0.0, 1.0));
            pManager.AddIntervalParameter("DomainV", "V", "Part of the surface's V range to use.", GH_ParamAccess.item, new Interval(0.0, 1.0));
            pManager.AddIntervalParameter("DomainW", "W", "How far off the surface the box reaches.", GH_ParamAccess.item, new Interval(0.0, 1.0));
            pManager.AddBooleanParameter("Rigid", "X", "Stretch each item onto the surface without bending it.", GH_ParamAccess.item, false);

            // Every input but Geometry is optional at the parameter level; a missing Surface still
            // ends the solve early below.
            for (var i = 1; i <= 6; i++)
            {
                pManager[i].Optional = true;
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter("Geometry", "G", "The morphed geometry.", GH_ParamAccess.list);
        }

        protected override void SolveQuickSetInstance(IGH_DataAccess DA)
        {
            var geometry = new List<GeometryBase>();
            if (!DA.GetDataList(0, geometry) || geometry.Count == 0)
            {
                return;
            }

            Surface? surface = null;
            if (!DA.GetData(2, ref surface) || surface is null)
            {
                return;
            }

            // Defaults used when an optional input is empty; Box.Unset stays invalid and triggers
            // the bounding box fallback below.
            var reference = Box.Unset;
            var domainU = new Interval(0.0, 1.0);
            var domainV = new Interval(0.0, 1.0);
            var domainW = new Interval(0.0, 1.0);
            var rigid = false;

            DA.GetData(1, ref reference);
            DA.GetData(3, ref domainU);
            DA.GetData(4, ref domainV);
            DA.GetData(5, ref domainW);
            DA.GetData(6, ref rigid);

            Message = rigid ? "Rigid Stretch" : "Box Morph";

            // An empty or invalid Reference is replaced by the bounding box of all Geometry.
            if (!reference.IsValid)
            {
                if (!TryBuildReferenceBox(geometry, out reference))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input parameter Reference failed to collect data");
                    return;
                }

                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Reference was derived from the bounding box of Geometry.");
            }

            // Maps the reference box onto the unit cube, 0 to 1 on each axis, the coordinates
            // TargetSpace expects.
            var toUnitSpace = CreateUnitSpaceTransform(reference);
            var target = new TargetSpace(surface, ResolveDomain(domainU), ResolveDomain(domainV), ResolveDomain(domainW));
            var results = new List<GeometryBase>(geometry.Count);

            if (rigid)
            {
                // Rigid mode moves each item with one affine transform, so straight edges stay
                // straight.
                RunPerItem(geometry, target, results, (item, space) => TransformCell(item, toUnitSpace, space), "One or more items could not be fitted to the surface patch");
            }
            else
            {
                // The morph uses the active document's absolute tolerance, or MinimumCellExtent
                // when there is no document.
                var tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? MinimumCellExtent;
                RunPerItem(geometry, target, results, (item, space) => MorphItem(item, toUnitSpace, space, tolerance), "One or more items could not be morphed, try Rigid instead");
            }

            DA.SetDataList(0, results);
        }

        // Each worker gets its own copy of the surface, so parallel evaluation never shares one.
        //
        // The results drop out by index at the end rather than being added as they finish. Work that completes
        // in an arbitrary order does not have to mean a result ends up in an arbitrary order too.
        //
        // The failure message is raised from the instance once the pass is done, so AddRuntimeMessage is never
        // called on a worker thread.
        private void RunPerItem(List<GeometryBase> geometry, TargetSpace target, List<GeometryBase> results, Func<GeometryBase, TargetSpace, GeometryBase?> action, string failureMessage)
        {
            var count = geometry.Count;
            var morphed = new GeometryBase?[count];

            if (count >= ParallelItemThreshold)
            {
                // At most four threads, fewer on machines with fewer processors.
                var workers = Math.Min(4, Environment.ProcessorCount);
                // The local-init delegate gives each worker its own TargetSpace with a duplicated
                // surface; the final delegate does nothing, leaving those copies to the garbage
                // collector.
                Parallel.For(0, count, new ParallelOptions { MaxDegreeOfParallelism = workers }, () => target.CreateForWorker(), (index, state, space) =>
                {
                    morphed[index] = action(geometry[index], space);
                    return space;
                },
                _ => { });
            }
            else
            {
                for (var index = 0; index < count; index++)
                {
                    morphed[index] = action(geometry[index], target);
                }
            }

            var failed = false;
            for (var index = 0; index < count; index++)
            {
                // Nulls are kept, so result n always belongs to input n even when that item
                // failed.
                results.Add(morphed[index]!);
                // Only a non-null input that came back null counts as a failure; a null input
                // yields null without a warning.
                failed |= geometry[index] is not null && morphed[index] is null;
            }

            if (failed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, failureMessage);
            }
        }

        /// <summary>
        /// Maps unit coordinates to the surface: u and v are fractions of the chosen sub-domains,
        /// while w is a distance along the surface normal.
        /// </summary>
        private sealed class TargetSpace
        {
            private readonly Surface _surface;
            private readonly Interval _domainU;
            private readonly Interval _domainV;
            private readonly Interval _domainW;
            private readonly double _scaleU;
            private readonly double _offsetU;
            private readonly double _scaleV;
            private readonly double _offsetV;
            private readonly double _scaleW;
            private readonly double _offsetW;

            public TargetSpace(Surface surface, Interval domainU, Interval domainV, Interval domainW)
            {
                _surface = surface;
                _domainU = domainU;
                _domainV = domainV;
                _domainW = domainW;

                var surfaceU = surface.Domain(0);
                var surfaceV = surface.Domain(1);
                // DomainU and DomainV are fractions of the surface's own domain. Example: a U
                // domain of 0 to 10 with DomainU 0.2 to 0.6 gives scale 4 and offset 2, so u 0.5
                // lands at parameter 4.
                _scaleU = domainU.Length * surfaceU.Length;
                _offsetU = surfaceU.T0 + (domainU.T0 * surfaceU.Length);
                _scaleV = domainV.Length * surfaceV.Length;
                _offsetV = surfaceV.T0 + (domainV.T0 * surfaceV.Length);
                // W is not scaled by the surface: with the default 0 to 1, HeightAt(w) equals w in
                // model units along the normal.
                _scaleW = domainW.Length;
                _offsetW = domainW.T0;
            }

            // Duplicates the surface for a worker; everything else in here is a value.
            public TargetSpace CreateForWorker() => _surface.Duplicate() is Surface worker ? new TargetSpace(worker, _domainU, _domainV, _domainW) : this;

            public bool TryGetFrame(double u, double v, out Point3d position, out Vector3d normal)
            {
                var parameterU = _offsetU + (u * _scaleU);
                var parameterV = _offsetV + (v * _scaleV);

                // Without a frame the surface point alone is returned with a zero normal, and
                // Evaluate then places the point with no height offset.
                if (_surface.FrameAt(parameterU, parameterV, out var frame))
                {
                    position = frame.Origin;
                    normal = frame.ZAxis;
                    return position.IsValid;
                }

                position = _surface.PointAt(parameterU, parameterV);
                normal = Vector3d.Zero;
                return position.IsValid;
            }

            public double HeightAt(double w)
            {
                return _offsetW + (w * _scaleW);
            }

            public Point3d Evaluate(double u, double v, double w)
            {
                if (!TryGetFrame(u, v, out var position, out var normal))
                {
                    return Point3d.Unset;
                }

                return normal.IsZero ? position : position + (normal * HeightAt(w));
            }
        }

        /// <summary>
        /// SpaceMorph that sends each point through the unit-space transform and then through
        /// TargetSpace.Evaluate.
        /// </summary>
        private sealed class SurfaceBoxMorph : SpaceMorph
        {
            private readonly TargetSpace _target;

            private readonly double _m00;
            private readonly double _m01;
            private readonly double _m02;
            private readonly double _m03;
            private readonly double _m10;
            private readonly double _m11;
            private readonly double _m12;
            private readonly double _m13;
            private readonly double _m20;
            private readonly double _m21;
            private readonly double _m22;
            private readonly double _m23;

            public SurfaceBoxMorph(Transform toUnitSpace, TargetSpace target)
            {
                _target = target;
                // Only the top three rows are copied; for an affine transform the bottom row is 0
                // 0 0 1, so each point gets a plain 3 by 4 map.
                _m00 = toUnitSpace.M00; _m01 = toUnitSpace.M01; _m02 = toUnitSpace.M02; _m03 = toUnitSpace.M03;
                _m10 = toUnitSpace.M10; _m11 = toUnitSpace.M11; _m12 = toUnitSpace.M12; _m13 = toUnitSpace.M13;
                _m20 = toUnitSpace.M20; _m21 = toUnitSpace.M21; _m22 = toUnitSpace.M22; _m23 = toUnitSpace.M23;
            }

            public override Point3d MorphPoint(Point3d point)
            {
                var x = point.X;
                var y = point.Y;
                var z = point.Z;

                var position = _target.Evaluate(
                    _m00 * x + _m01 * y + _m02 * z + _m03,
                    _m10 * x + _m11 * y + _m12 * z + _m13,
                    _m20 * x + _m21 * y + _m22 * z + _m23);

                // Points whose surface evaluation fails stay where they were rather than moving to
                // an unset position.
                return position.IsValid ? position : point;
            }
        }

        private static GeometryBase? TransformCell(GeometryBase item, Transform toUnitSpace, TargetSpace target)
        {
            if (item is null)
            {
                return null;
            }

            try
            {
                // The box is taken of the item as transformed into unit space, so its extents are
                // the u, v and w range the item covers.
                var bounds = item.GetBoundingBox(toUnitSpace);
                if (!bounds.IsValid)
                {
                    return null;
                }

                if (!TryFitCell(target, bounds, out var rigid))
                {
                    return null;
                }

                var result = item.Duplicate();
                // Rhino multiplies right to left, so toUnitSpace applies first and the fitted
                // transform second; a failed Transform gives null.
                return result is not null && result.Transform(rigid * toUnitSpace) ? result : null;
            }
            catch
            {
                // Any exception from the geometry calls becomes a null result, which RunPerItem
                // reports as a failure.
                return null;
            }
        }

        private static GeometryBase? MorphItem(GeometryBase item, Transform toUnitSpace, TargetSpace target, double tolerance)
        {
            if (item is null)
            {
                return null;
            }

            try
            {
                // PrepareForMorph returns a copy, so the in-place morph below leaves the input
                // untouched.
                var prepared = PrepareForMorph(item);
                if (prepared is null || !SpaceMorph.IsMorphable(prepared))
                {
                    return null;
                }

                // PreserveStructure false lets curves and surfaces be refit to Tolerance rather
                // than only having their control points moved.
                var morph = new SurfaceBoxMorph(toUnitSpace, target)
                {
                    Tolerance = tolerance,
                    QuickPreview = false,
                    PreserveStructure = false,
                };

                return morph.Morph(prepared) ? prepared : null;
            }
            catch
            {
                return null;
            }
        }

        // Fits an affine transform to the eight corners the cell reaches on the surface.
        // False when that transform would be singular, which means the cell has no volume to fit.
        private static bool TryFitCell(TargetSpace target, BoundingBox cell, out Transform xform)
        {
            xform = Transform.Identity;

            var minU = cell.Min.X;
            var maxU = cell.Max.X;
            var minV = cell.Min.Y;
            var maxV = cell.Max.Y;
            var minW = cell.Min.Z;
            var maxW = cell.Max.Z;

            // Keeps flat items, such as a planar curve with no W extent, from producing a zero
            // divisor further down.
            ExpandDegenerateExtent(ref minU, ref maxU);
            ExpandDegenerateExtent(ref minV, ref maxV);
            ExpandDegenerateExtent(ref minW, ref maxW);

            Span<Point3d> bottom = stackalloc Point3d[4];
            Span<Vector3d> bottomNormals = stackalloc Vector3d[4];

            // Corner bits: bit 0 picks max U and bit 1 max V, and in the next loop bit 2 picks max
            // W; corner 3 is (maxU, maxV).
            for (var corner = 0; corner < 4; corner++)
            {
                if (!target.TryGetFrame((corner & 1) == 0 ? minU : maxU, (corner & 2) == 0 ? minV : maxV, out bottom[corner], out bottomNormals[corner]))
                {
                    return false;
                }
            }

            var bottomHeight = target.HeightAt(minW);
            var topHeight = target.HeightAt(maxW);

            var centre = Vector3d.Zero;
            var toMaxU = Vector3d.Zero;
            var toMaxV = Vector3d.Zero;
            var toMaxW = Vector3d.Zero;

            for (var corner = 0; corner < 8; corner++)
            {
                var floor = corner & 3;
                var height = (corner & 4) == 0 ? bottomHeight : topHeight;
                // Each of the eight vertices is a bottom surface point pushed along that point's
                // normal by the bottom or top height.
                var vertex = new Vector3d(bottom[floor]) + (bottomNormals[floor] * height);

                centre += vertex;
                // Each sum adds the four vertices on the max side and subtracts the four on the
                // min side. Divided by 4 below, it is the average edge vector across that axis: a
                // flat cell with x at 0 and 1 gives toMaxU (1, 0, 0).
                toMaxU += (corner & 1) != 0 ? vertex : -vertex;
                toMaxV += (corner & 2) != 0 ? vertex : -vertex;
                toMaxW += (corner & 4) != 0 ? vertex : -vertex;
            }

            var origin = centre / 8.0;

            toMaxU /= 4.0;
            toMaxV /= 4.0;
            toMaxW /= 4.0;

            // The triple product of the three edge vectors is the cell's signed volume. If no
            // corner has a normal, top and bottom coincide, toMaxW is zero and the fit fails here.
            var determinant = Vector3d.CrossProduct(toMaxU, toMaxV) * toMaxW;
            if (!RhinoMath.IsValidDouble(determinant) || Math.Abs(determinant) < RhinoMath.ZeroTolerance)
            {
                return false;
            }

            // Edge vectors per unit of u, v and w form the columns of the linear part; each
            // divisor is at least MinimumCellExtent after the widening above.
            var across = toMaxU / (maxU - minU);
            var deep = toMaxV / (maxV - minV);
            var away = toMaxW / (maxW - minW);

            // Corner of the fitted box that the point (minU, minV, minW) must land on.
            var minCorner = origin - (0.5 * (toMaxU + toMaxV + toMaxW));

            xform.M00 = across.X;
            xform.M01 = deep.X;
            xform.M02 = away.X;
            // The translation is chosen so that across*minU + deep*minV + away*minW plus
            // translation equals minCorner.
            xform.M03 = (minCorner - (minU * across) - (minV * deep) - (minW * away)).X;

            xform.M10 = across.Y;
            xform.M11 = deep.Y;
            xform.M12 = away.Y;
            xform.M13 = (minCorner - (minU * across) - (minV * deep) - (minW * away)).Y;

            xform.M20 = across.Z;
            xform.M21 = deep.Z;
            xform.M22 = away.Z;
            xform.M23 = (minCorner - (minU * across) - (minV * deep) - (minW * away)).Z;

            xform.M30 = 0;
            xform.M31 = 0;
            xform.M32 = 0;
            xform.M33 = 1;

            return true;
        }

        // Widens an axis narrower than MinimumCellExtent symmetrically about its midpoint.
        private static void ExpandDegenerateExtent(ref double minimum, ref double maximum)
        {
            if (maximum - minimum >= MinimumCellExtent)
            {
                return;
            }

            // Example: a minimum and maximum of 0.3 become 0.2995 and 0.3005, a width of 0.001.
            var midpoint = 0.5 * (minimum + maximum);
            minimum = midpoint - 0.0005;
            maximum = midpoint + 0.0005;
        }

        private static Transform CreateUnitSpaceTransform(Box reference)
        {
            var minimumX = reference.X.Min;
            var minimumY = reference.Y.Min;
            var minimumZ = reference.Z.Min;
            // X, Y and Z are intervals measured in the box's own plane, not in world coordinates.
            var sizeX = reference.X.Max - minimumX;
            var sizeY = reference.Y.Max - minimumY;
            var sizeZ = reference.Z.Max - minimumZ;

            // A flat axis keeps size 1 to avoid dividing by zero, so that axis is only shifted,
            // not scaled.
            if (Math.Abs(sizeX) < RhinoMath.ZeroTolerance)
            {
                sizeX = 1.0;
            }

            if (Math.Abs(sizeY) < RhinoMath.ZeroTolerance)
            {
                sizeY = 1.0;
            }

            if (Math.Abs(sizeZ) < RhinoMath.ZeroTolerance)
            {
                sizeZ = 1.0;
            }

            var normalize = Transform.Identity;
            // Example: an X interval of 2 to 6 gives scale 0.25 and offset -0.5, so x 4 maps to
            // 0.5.
            normalize.M00 = 1.0 / sizeX;
            normalize.M03 = -minimumX / sizeX;
            normalize.M11 = 1.0 / sizeY;
            normalize.M13 = -minimumY / sizeY;
            normalize.M22 = 1.0 / sizeZ;
            normalize.M23 = -minimumZ / sizeZ;

            // PlaneToPlane applies first and takes world points into the box plane's frame, where
            // normalize then maps the intervals onto 0 to 1.
            return normalize * Transform.PlaneToPlane(reference.Plane, Plane.WorldXY);
        }

        private static Interval ResolveDomain(Interval domain)
        {
            // Invalid or zero-length domains fall back to the full 0 to 1 range.
            return domain.IsValid && !domain.IsSingleton
                ? domain
                : new Interval(0.0, 1.0);
        }

        private static bool TryBuildReferenceBox(List<GeometryBase> geometry, out Box box)
        {
            box = Box.Unset;

            var bounds = BoundingBox.Empty;
            foreach (var item in geometry)
            {
                if (item is not null)
                {
                    // Accurate bounding boxes of the non-null items are merged; with none, bounds
                    // stays empty and invalid and the method returns false.
                    bounds = BoundingBox.Union(bounds, item.GetBoundingBox(true));
                }
            }

            if (!bounds.IsValid)
            {
                return false;
            }

            // The derived box is aligned with world XY.
            box = new Box(bounds);
            return box.IsValid;
        }

        private static GeometryBase? PrepareForMorph(GeometryBase geometry)
        {
            // Extrusions are morphed as their Brep form.
            if (geometry is Extrusion extrusion)
            {
                // ToBrep(true) builds a new Brep with kinky faces split, so the extrusion passed
                // in is not changed.
                return extrusion.ToBrep(true);
            }

            if (geometry is null)
            {
                return null;
            }

            // The caller's geometry is never morphed in place.
            return geometry.Duplicate();
        }
    }
}
