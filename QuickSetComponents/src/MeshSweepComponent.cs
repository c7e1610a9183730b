/*
 * Builds a quad mesh by sweeping a profile curve along an open rail. The solve first turns the
 * angle inputs into radian tolerances and finds where the profile meets the rail. It then picks
 * rail parameters by recursive halving and greedy merging, and adds more wherever neighbouring
 * perpendicular frames turn too far. All frames are twisted so the anchor frame's X axis follows
 * the profile, and the profile is sampled into points in anchor-frame coordinates. A copy of those
 * points is placed at every frame, consecutive rings are joined by quads, and end caps are
 * appended when Close is set and the profile is closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace QuickSet.Components
{
    public sealed class MeshSweepComponent : QuickSetComponent
    {
        /// <summary>
        /// Caps recursion in RefineInterval: a span is halved at most 14 times, so its smallest
        /// piece is 1/16384 of the span.
        /// </summary>
        private const int MaximumDepth = 14;

        public MeshSweepComponent()
            : base("Mesh Sweep", "MSweep", "Creates an adaptive quad sweep with optional hard-edged triangle caps.",
                "QuickSet", "Mesh")
        {
        }

        public override Guid ComponentGuid => new Guid("2A7C4E58-B316-49D0-A87F-C5E0296B4D71");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon => Icons.Load("MeshSweep");

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Rail", "R", "Curve to sweep along.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Profile", "P",
                "Section to sweep. Taken in place, wherever it sits on the rail.", GH_ParamAccess.item);
            pManager.AddNumberParameter("SectionAngle", "SA",
                "How far the rail may turn between rings, in degrees. Zero takes the document tolerance.",
                GH_ParamAccess.item, 0d);
            pManager.AddNumberParameter("ProfileAngle", "PA",
                "How far the profile may turn between points, in degrees. Zero takes the document tolerance.",
                GH_ParamAccess.item, 0d);
            pManager.AddNumberParameter("MaximumLength", "L",
                "Longest run of rail between rings. Zero leaves it to the angle.", GH_ParamAccess.item, 0d);
            pManager.AddBooleanParameter("Close", "C", "Cap both ends. Needs a closed profile.", GH_ParamAccess.item,
                false);

            // Indices 2 to 5 are the two angles, MaximumLength and Close, each with a default, so
            // only Rail and Profile must be supplied.
            for (var i = 2; i <= 5; i++)
                pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager) =>
            pManager.AddMeshParameter("Mesh", "M", "The swept mesh.", GH_ParamAccess.item);

        protected override void SolveQuickSetInstance(IGH_DataAccess DA)
        {
            Curve rail = null;
            Curve profile = null;
            if (!DA.GetData(0, ref rail) || rail is null) return;
            if (!DA.GetData(1, ref profile) || profile is null) return;

            var sectionAngle = 0.0;
            var profileAngle = 0.0;
            var maxLength = 0.0;
            var close = false;
            DA.GetData(2, ref sectionAngle);
            DA.GetData(3, ref profileAngle);
            DA.GetData(4, ref maxLength);
            DA.GetData(5, ref close);

            if (rail.IsClosed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Closed rails are not supported yet");
                return;
            }

            // With no active document, the fallback tolerance is one degree in radians.
            var documentTolerance = RhinoDoc.ActiveDoc?.ModelAngleToleranceRadians ?? RhinoMath.ToRadians(1.0);
            var sectionTolerance = AngleTolerance(sectionAngle, documentTolerance);
            var profileTolerance = AngleTolerance(profileAngle, documentTolerance);

            if (!FindProfileAnchor(rail, profile, out var anchorRailParameter, out var profileParameter))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to locate the Profile on the Rail");
                return;
            }

            var parameters = BuildRailParameters(rail, sectionTolerance, maxLength);
            // The anchor is clamped into the domain and inserted so one ring lies exactly where
            // the profile sits; SortAndCull drops it again if an existing parameter is within
            // tolerance.
            AddParameter(parameters, anchorRailParameter, rail.Domain);

            // RefineAndCreateFrames may append to parameters in place, so the count check and the
            // index search below use the updated list.
            var frames = RefineAndCreateFrames(rail, parameters, sectionTolerance);
            if (frames is null || frames.Length != parameters.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to calculate sweep frames");
                return;
            }

            // The anchor was inserted above, so this is normally the anchor itself, or its
            // near-equal neighbour if it was culled.
            var anchorIndex = ClosestParameterIndex(parameters, anchorRailParameter);
            AlignFramesToProfile(frames, profile.TangentAt(profileParameter), anchorIndex);

            var samples = SampleProfile(profile, profileTolerance);
            // A closed profile needs three points to wrap into a loop of faces; an open one needs
            // two for a single column of quads.
            var minimum = profile.IsClosed ? 3 : 2;
            if (samples.Count < minimum)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Profile resolution is too low");
                return;
            }

            // Points are stored relative to the anchor frame, so the anchor ring reproduces the
            // profile in place and every other ring carries it along the rail.
            var localProfile = ToLocalPoints(samples, frames[anchorIndex]);
            // Only a warning: the sweep is still built, and BuildMesh adds no caps unless the
            // profile is closed.
            if (close && !profile.IsClosed)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Close requires a closed Profile");

            var sweep = BuildMesh(frames, localProfile, profile.IsClosed, close);
            if (!sweep.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to create a valid sweep mesh");
                return;
            }

            DA.SetData(0, sweep);
        }

        private static double AngleTolerance(double degrees, double fallback)
        {
            // Zero, negative, NaN or infinite degrees take the fallback, and the result is clamped
            // to [ZeroTolerance, π]; 720° gives 4π, clamped to π, whose cosine of -1 lets every
            // tangent pair pass, so only MaximumLength can split the rail.
            var radians = degrees > 0.0 && !double.IsNaN(degrees) && !double.IsInfinity(degrees)
                ? RhinoMath.ToRadians(degrees)
                : fallback;
            return Math.Max(RhinoMath.ZeroTolerance, Math.Min(Math.PI, radians));
        }

        private static bool FindProfileAnchor(Curve rail, Curve profile, out double railParameter,
            out double profileParameter)
        {
            railParameter = RhinoMath.UnsetValue;
            profileParameter = RhinoMath.UnsetValue;
            // Uses the closest pair of points between the curves and their parameters; if any step
            // fails, it falls back to the rail point nearest the profile's bounding-box centre and
            // the profile point nearest that.
            if (rail.ClosestPoints(profile, out var onRail, out var onProfile)
                && rail.ClosestPoint(onRail, out railParameter)
                && profile.ClosestPoint(onProfile, out profileParameter))
            {
                return true;
            }

            var centre = profile.GetBoundingBox(true).Center;
            return rail.ClosestPoint(centre, out railParameter)
                   && profile.ClosestPoint(rail.PointAt(railParameter), out profileParameter);
        }

        private static List<double> BuildRailParameters(Curve rail, double angleTolerance, double maxLength)
        {
            var cosineTolerance = Math.Cos(angleTolerance);
            // RefineInterval adds only interval ends, so the domain start is seeded here; the last
            // leaf of each span ends at the span end, so every span boundary enters the list.
            var parameters = new List<double> { rail.Domain.T0 };
            var samples = new Vector3d[5];

            for (var span = 0; span < rail.SpanCount; span++)
            {
                var interval = rail.SpanDomain(span);
                RefineInterval(rail, interval.T0, interval.T1, cosineTolerance, maxLength, 0, parameters, samples);
            }

            // Removes parameters within the domain-scaled tolerance of a neighbour before merging.
            SortAndCull(parameters, rail.Domain);
            SimplifyRailParameters(rail, parameters, cosineTolerance, maxLength, samples);
            return parameters;
        }

        private static void RefineInterval(Curve rail, double start, double end, double cosineTolerance,
            double maxLength, int depth, List<double> parameters, Vector3d[] samples)
        {
            // A failing interval is halved, while an accepted one adds only its end, so shared
            // midpoints are never added twice; at depth 14 an interval is accepted whatever the
            // test says.
            if (depth < MaximumDepth &&
                !RailIntervalWithinTolerance(rail, start, end, cosineTolerance, maxLength, samples))
            {
                var middle = 0.5 * (start + end);
                RefineInterval(rail, start, middle, cosineTolerance, maxLength, depth + 1, parameters, samples);
                RefineInterval(rail, middle, end, cosineTolerance, maxLength, depth + 1, parameters, samples);
            }
            else
            {
                parameters.Add(end);
            }
        }

        private static void SimplifyRailParameters(Curve rail, List<double> parameters, double cosineTolerance,
            double maxLength, Vector3d[] samples)
        {
            // Greedy merge: if the interval from the left neighbour to the right neighbour passes,
            // the middle parameter is dropped and the same index is retested against the new right
            // neighbour; with [0, 0.25, 0.5, 1], if [0, 0.5] passes, 0.25 goes and [0, 1] is then
            // tested for 0.5. The first and last parameters are never removed.
            var index = 1;
            while (index < parameters.Count - 1)
            {
                if (RailIntervalWithinTolerance(rail, parameters[index - 1], parameters[index + 1], cosineTolerance,
                        maxLength, samples))
                {
                    parameters.RemoveAt(index);
                }
                else
                {
                    index++;
                }
            }
        }

        private static bool RailIntervalWithinTolerance(Curve rail, double start, double end,
            double cosineTolerance, double maxLength, Vector3d[] samples)
        {
            // The length limit is checked first, so an interval longer than maxLength fails
            // however straight it is; zero or less disables it.
            if (maxLength > 0.0 && rail.GetLength(new Interval(start, end)) > maxLength)
                return false;

            // Five tangents are sampled at the quarter points, both ends included; invalid or
            // zero-length ones are skipped, and fewer than two valid tangents leaves the interval
            // passing.
            var step = 0.25 * (end - start);
            var validSamples = 0;
            for (var sample = 0; sample < 5; sample++)
            {
                var tangent = rail.TangentAt(start + sample * step);
                if (tangent.IsValid && tangent.Unitize())
                    samples[validSamples++] = tangent;
            }

            for (var first = 0; first < validSamples - 1; first++)
            for (var second = first + 1; second < validSamples; second++)
            {
                // Every pair is compared, not just neighbours; a dot product below the cosine
                // means an angle above the tolerance, so at 10° (cosine ≈ 0.985) tangents 12°
                // apart (≈ 0.978) fail.
                if (Vector3d.Multiply(samples[first], samples[second]) < cosineTolerance)
                    return false;
            }

            return true;
        }

        private static Plane[] RefineAndCreateFrames(Curve rail, List<double> parameters, double angleTolerance)
        {
            // Each pass computes frames and inserts a midpoint between any neighbours that turn
            // too far, for at most eight passes; inserts go into the caller's list, which
            // SolveQuickSetInstance relies on for its count check.
            const int maximumPasses = 8;
            for (var pass = 0; pass < maximumPasses; pass++)
            {
                var frames = rail.GetPerpendicularFrames(parameters);
                if (frames is null || frames.Length != parameters.Count)
                    return null;

                var inserts = new List<double>();
                for (var frame = 0; frame < frames.Length - 1; frame++)
                {
                    // The larger of the X-axis and Y-axis angles is used, so a large change in
                    // either axis between neighbouring frames triggers an insert.
                    var rotation = Math.Max(Vector3d.VectorAngle(frames[frame].XAxis, frames[frame + 1].XAxis),
                        Vector3d.VectorAngle(frames[frame].YAxis, frames[frame + 1].YAxis));
                    if (rotation > angleTolerance)
                        inserts.Add(0.5 * (parameters[frame] + parameters[frame + 1]));
                }

                if (inserts.Count == 0)
                    return frames;

                parameters.AddRange(inserts);
                SortAndCull(parameters, rail.Domain);
            }

            // The last pass inserted parameters, so frames are rebuilt once more for the final
            // list without checking them again.
            return rail.GetPerpendicularFrames(parameters);
        }

        private static void AlignFramesToProfile(Plane[] frames, Vector3d profileTangent, int anchorIndex)
        {
            var anchor = frames[anchorIndex];
            var normal = anchor.ZAxis;
            // Projects the profile tangent into the anchor frame's plane; if the tangent is
            // parallel to the normal, the projection fails to unitize and the frames stay as they
            // are.
            var projected = profileTangent - normal * Vector3d.Multiply(profileTangent, normal);
            if (!projected.Unitize())
                return;

            var sine = Vector3d.Multiply(Vector3d.CrossProduct(anchor.XAxis, projected), normal);
            var cosine = Vector3d.Multiply(anchor.XAxis, projected);
            // Signed angle from the anchor X axis to the projection: a projection equal to the
            // anchor Y axis gives sine 1 and cosine 0, so the twist is π/2.
            var twist = Math.Atan2(sine, cosine);

            for (var index = 0; index < frames.Length; index++)
            {
                // Plane is a struct, so each frame is rotated as a copy and written back; the same
                // twist is applied to every frame, which keeps their relative orientation.
                var frame = frames[index];
                frame.Rotate(twist, frame.ZAxis);
                frames[index] = frame;
            }
        }

        private static List<Point3d> SampleProfile(Curve profile, double angleTolerance)
        {
            // Polyline profiles are used as they are; other curves go through ToPolyline with the
            // angle tolerance, and a failure yields an empty list, which the caller reports as too
            // low a resolution.
            if (!profile.TryGetPolyline(out var polyline))
            {
                var simplified = profile.ToPolyline(0, 0, angleTolerance, 0, 0, 0, 0, 0, true);
                if (simplified is null || !simplified.TryGetPolyline(out polyline))
                    return new List<Point3d>();
            }

            var points = new List<Point3d>(polyline.Count);
            for (var index = 0; index < polyline.Count; index++)
                points.Add(polyline[index]);

            // A closed polyline repeats its first point at the end; dropping it keeps each point
            // once, and BuildMesh's modulo wrap rejoins the last column to the first.
            if (profile.IsClosed && points.Count > 1)
                points.RemoveAt(points.Count - 1);

            return points;
        }

        private static List<Point3d> ToLocalPoints(List<Point3d> points, Plane frame)
        {
            var result = new List<Point3d>(points.Count);
            foreach (var point in points)
            {
                // Projecting the offset onto each axis gives coordinates in the frame; BuildMesh
                // reverses this with Origin + X·x + Y·y + Z·z.
                var offset = point - frame.Origin;
                result.Add(new Point3d(
                    Vector3d.Multiply(offset, frame.XAxis),
                    Vector3d.Multiply(offset, frame.YAxis),
                    Vector3d.Multiply(offset, frame.ZAxis)));
            }

            return result;
        }

        private static Mesh BuildMesh(Plane[] frames, List<Point3d> profile, bool closedProfile, bool close)
        {
            var profileCount = profile.Count;
            var ringCount = frames.Length;
            // A closed four-point profile gives four columns of faces, the last wrapping to column
            // 0; an open four-point profile gives three.
            var faceColumns = closedProfile ? profileCount : profileCount - 1;

            var mesh = new Mesh();
            // Vertices are laid out ring by ring: point c of ring r has index r * profileCount +
            // c.
            foreach (var frame in frames)
            {
                foreach (var point in profile)
                    mesh.Vertices.Add(frame.Origin + frame.XAxis * point.X + frame.YAxis * point.Y +
                                      frame.ZAxis * point.Z);
            }

            for (var ring = 0; ring < ringCount - 1; ring++)
            {
                for (var column = 0; column < faceColumns; column++)
                {
                    // With profileCount 4 at ring 0, column 3: nextColumn is 0, so the quad is 3,
                    // 0, 4, 7.
                    var nextColumn = (column + 1) % profileCount;
                    var i0 = ring * profileCount + column;
                    var i1 = ring * profileCount + nextColumn;
                    var i2 = (ring + 1) * profileCount + nextColumn;
                    var i3 = (ring + 1) * profileCount + column;
                    mesh.Faces.AddFace(i0, i1, i2, i3);
                }
            }

            if (close && closedProfile)
            {
                AddCap(mesh, frames[0], profile, true);
                AddCap(mesh, frames[ringCount - 1], profile, false);
            }

            // Faces are made consistent first; for a capped, closed mesh, a negative
            // SolidOrientation means the normals point inward, so face orientation is flipped
            // before the normals are recomputed.
            mesh.UnifyNormals();
            if (close && closedProfile && mesh.IsClosed && mesh.SolidOrientation() < 0)
                mesh.Flip(false, false, true);
            mesh.FaceNormals.ComputeFaceNormals();
            mesh.Normals.ComputeNormals();
            mesh.Compact();
            return mesh;
        }

        private static void AddCap(Mesh mesh, Plane frame, List<Point3d> profile, bool start)
        {
            var count = profile.Count;
            // The cap boundary is rebuilt in world coordinates and closed by repeating its first
            // point; the centre sums feed the fan fallback below.
            var boundary = new Polyline(count + 1);
            var centerX = 0.0;
            var centerY = 0.0;
            var centerZ = 0.0;

            for (var i = 0; i < count; i++)
            {
                var point = profile[i];
                var world = frame.Origin + frame.XAxis * point.X + frame.YAxis * point.Y + frame.ZAxis * point.Z;
                boundary.Add(world);
                centerX += world.X;
                centerY += world.Y;
                centerZ += world.Z;
            }

            boundary.Add(boundary[0]);
            Mesh cap = Mesh.CreateFromClosedPolyline(boundary);
            if (cap != null && cap.Faces.Count > 0)
            {
                cap.FaceNormals.ComputeFaceNormals();
                var normal = cap.FaceNormals[0];
                var capNormal = new Vector3d(normal.X, normal.Y, normal.Z);
                // The start cap should face back along the rail and the end cap forward; the first
                // face normal decides whether the whole cap is flipped.
                var outward = start ? -frame.ZAxis : frame.ZAxis;
                if (Vector3d.Multiply(capNormal, outward) < 0.0)
                    cap.Flip(true, true, true);
                // Appending adds the cap's own vertices, so its rim does not share vertices with
                // the last ring, giving the hard edge.
                mesh.Append(cap);
                return;
            }

            // Fallback fan: the rim points are added again as new vertices, and each triangle
            // joins the averaged centre to one rim edge.
            var rim = new int[count];
            for (var i = 0; i < count; i++)
                rim[i] = mesh.Vertices.Add(boundary[i]);

            var centerIndex = mesh.Vertices.Add(new Point3d(centerX / count, centerY / count, centerZ / count));
            for (var i = 0; i < count; i++)
            {
                var next = (i + 1) % count;
                // The start cap is wound the opposite way to the end cap so that the two face in
                // opposite directions along the rail.
                if (start)
                    mesh.Faces.AddFace(centerIndex, rim[next], rim[i]);
                else
                    mesh.Faces.AddFace(centerIndex, rim[i], rim[next]);
            }
        }

        private static int ClosestParameterIndex(List<double> parameters, double parameter)
        {
            var index = 0;
            var distance = double.MaxValue;

            for (var i = 0; i < parameters.Count; i++)
            {
                var currentDistance = Math.Abs(parameters[i] - parameter);
                // Written as a negated less-than, so a NaN distance is never chosen; on ties the
                // earliest index is kept.
                if (!(currentDistance < distance)) continue;

                distance = currentDistance;
                index = i;
            }

            return index;
        }

        private static void AddParameter(List<double> parameters, double parameter, Interval domain)
        {
            // Clamping keeps a parameter outside the domain from reaching the frame calculation.
            parameters.Add(Math.Max(domain.T0, Math.Min(domain.T1, parameter)));
            SortAndCull(parameters, domain);
        }

        private static void SortAndCull(List<double> parameters, Interval domain)
        {
            parameters.Sort();
            // The tolerance scales with the domain: 0 to 10 gives 1e-11, with a floor of 1e-14 for
            // tiny domains. Walking backwards means a removal never shifts entries still to be
            // visited, and of a near-equal pair the later one is dropped.
            var tolerance = Math.Max(Math.Abs(domain.Length) * 1e-12, 1e-14);
            for (var index = parameters.Count - 1; index > 0; index--)
            {
                if (Math.Abs(parameters[index] - parameters[index - 1]) <= tolerance)
                    parameters.RemoveAt(index);
            }
        }
    }
}
