using System;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

using Grasshopper.Kernel;

using Rhino.Geometry;

namespace QuickSet.Components
{
    /// <summary>
    /// Voronoi cells of the seeds, carved from a box, then cut against the skin. Every step works
    /// in a frame whose origin is the box's minimum corner, and the origin is added back only on
    /// output.
    /// </summary>
    public sealed class VoronoiSolidComponent : QuickSetComponent
    {
        public VoronoiSolidComponent() : base(
            "Voronoi Solid", "VorSolid",
            "Voronoi cells cut against a Brep or mesh. Pattern is the crossing curve on the skin, Interior is the wireframe inside a closed solid, and Edges returns the hard edges broken wherever a wall crossed one.",
            "QuickSet", "Pattern")
        {
        }

        public override System.Guid ComponentGuid => new System.Guid("B8471F0C-5A93-4D26-87E1-2FC609B54A3D");
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => Icons.Load("VoronoiSolid");

        protected override void RegisterInputParams( GH_InputParamManager pManager )
        {
            pManager.AddGeometryParameter( "Geometry", "G", "The Brep or mesh to cut against.", GH_ParamAccess.item );
            pManager.AddPointParameter( "Points", "P", "The seeds.", GH_ParamAccess.list );
            pManager.AddBoxParameter( "Bounds", "B", "Box the cells are cut out of. Left empty, the geometry's own box, a little larger, is used.", GH_ParamAccess.item );
            pManager.AddIntegerParameter( "Workers", "W", "How many cells to build at once. Zero chooses for you.", GH_ParamAccess.item, 0 );
            pManager.AddCurveParameter( "HardEdges", "E", "Edges to break wherever a wall crosses them.", GH_ParamAccess.list );

            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
        }

        protected override void RegisterOutputParams( GH_OutputParamManager pManager )
        {
            pManager.AddCurveParameter( "Pattern", "P", "Where the walls meet the skin.", GH_ParamAccess.list );
            pManager.AddLineParameter( "Interior", "I", "The wireframe inside a closed solid.", GH_ParamAccess.list );
            pManager.AddCurveParameter( "Edges", "E", "The hard edges, broken where a wall crossed them.", GH_ParamAccess.list );
        }

        protected override void SolveQuickSetInstance( IGH_DataAccess DA )
        {
            GeometryBase geometry = null;
            // Missing geometry or seeds leave the outputs empty, with no warning.
            if( !DA.GetData( 0, ref geometry ) || geometry == null ) return;

            List<Point3d> points = new List<Point3d>();
            if( !DA.GetDataList( 1, points ) || points.Count == 0 ) return;

            Box bounds = Box.Unset;
            int requestedWorkers = 0;
            List<Curve> hardCurves = new List<Curve>();
            DA.GetData( 2, ref bounds );
            DA.GetData( 3, ref requestedWorkers );
            DA.GetDataList( 4, hardCurves );

            Mesh sourceMesh = geometry as Mesh;
            Brep sourceBrep = geometry as Brep;
            if( sourceMesh == null && sourceBrep == null )
            {
                AddRuntimeMessage( GH_RuntimeMessageLevel.Warning, "Geometry has to be a Brep or a Mesh" );
                return;
            }

            // Without an active document, a tolerance of 0.001 is used.
            double tolerance = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

            // A given Box is used by its world-aligned bounding box.
            BoundingBox workspaceBounds = bounds.IsValid ? bounds.BoundingBox : geometry.GetBoundingBox( true );
            //The geometry's own box is padded, so that no face of a cell lies on the skin
            Vector3d padding = bounds.IsValid ? Vector3d.Zero : workspaceBounds.Diagonal * 0.01;
            // Padding is one percent of each axis's own length. A 100 × 50 × 20 box grows by 1,
            // 0.5 and 0.2 on each side.
            workspaceBounds.Inflate( padding.X, padding.Y, padding.Z );
            double lengthX = workspaceBounds.Max.X - workspaceBounds.Min.X;
            double lengthY = workspaceBounds.Max.Y - workspaceBounds.Min.Y;
            double lengthZ = workspaceBounds.Max.Z - workspaceBounds.Min.Z;
            // The padding on each axis scales with that axis's own length, so a flat geometry with
            // no box given keeps zero depth and stops here.
            if( lengthX <= 0.0 || lengthY <= 0.0 || lengthZ <= 0.0 )
            {
                AddRuntimeMessage( GH_RuntimeMessageLevel.Warning, "The bounding box has no volume" );
                return;
            }

            int count = points.Count;
            double[] px = new double[count];
            double[] py = new double[count];
            double[] pz = new double[count];
            for( int i = 0; i < count; i++ )
            {
                // Seeds are shifted into the box frame. Seeds outside the box are still used, and
                // the grid clamps them into its edge cells.
                px[i] = points[i].X - workspaceBounds.Min.X;
                py[i] = points[i].Y - workspaceBounds.Min.Y;
                pz[i] = points[i].Z - workspaceBounds.Min.Z;
            }

            Shell skin;
            if( sourceMesh != null )
                skin = Shell.FromMesh( sourceMesh, tolerance, workspaceBounds.Min );
            else
                skin = Shell.Build( sourceBrep, tolerance, workspaceBounds.Min );

            if( skin == null )
            {
                AddRuntimeMessage( GH_RuntimeMessageLevel.Warning, "Failed to read the geometry" );
                return;
            }

            bool closed = skin.Source != null && skin.Source.IsClosed;
            // Regions and orientation are only needed to tell inside from outside, which an open
            // skin has no use for.
            if( closed ) skin.MapRegions();
            // With no hard curves this is null, and Edges comes out empty.
            Rails rails = Rails.Build( hardCurves, tolerance, workspaceBounds.Min );

            Grid grid = new Grid( px, py, pz, count, lengthX, lengthY, lengthZ );

            // Zero or less asks for up to four workers, and any request is held to the processor
            // count: 16 on an 8-core machine gives 8.
            int workers = requestedWorkers <= 0 ? Math.Min( 4, Environment.ProcessorCount ) : Math.Min( requestedWorkers, Environment.ProcessorCount );
            ParallelOptions options = new ParallelOptions { MaxDegreeOfParallelism = workers };

            // There is one slot per seed, written only by the iteration for that seed. No lock is
            // needed, and the output keeps seed order.
            System.Collections.Generic.List<Polyline>[] collected = new System.Collections.Generic.List<Polyline>[count];
            System.Collections.Generic.List<Line>[] interiors = new System.Collections.Generic.List<Line>[count];
            string[] failures = new string[count];
            int[] reached = new int[count];

            List<int> crossWhich = new List<int>();
            List<double> crossAlong = new List<double>();
            object gate = new object();

            // One Worker is made per task, with arrays sized to the triangle count, and it is
            // reused for every seed that task runs. The last delegate merges its rail crossings
            // under the lock once the task is done.
            Parallel.For<Worker>( 0, count, options,
                () => new Worker( skin.TriangleCount ),
                ( index, loop, worker ) =>
                {
                    try
                    {
                        // A seed inside a closed solid can own a cell that never touches the skin
                        // but still belongs in the interior wireframe. So only a seed that is
                        // outside, or any seed of an open skin, lets BuildCell drop its cell
                        // early. The probe mark is bumped first so that this query ignores stamps
                        // left by earlier ones.
                        bool seedInside = closed && skin.SeedInside( px[index], py[index], pz[index], worker.Reach, ++worker.Probe, ref worker.Scratch, ref worker.ScratchFace );
                        if( BuildCell( index, px, py, pz, grid, lengthX, lengthY, lengthZ, worker.Cell, skin, worker.Reach, ref worker.Probe, !seedInside ) )
                        {
                            collected[index] = worker.Solve( skin, rails, px[index], py[index], pz[index], workspaceBounds.Min, closed, seedInside, out reached[index] );
                            // Solve starts each cell with Inside at null, and Cut makes a fresh
                            // list, so the list stored here is never written by a later cell.
                            if( worker.Inside != null ) interiors[index] = worker.Inside;
                        }
                    }
                    catch( Exception error )
                    {
                        // failures[index] makes the gathering loop skip this seed, so none of its
                        // pattern or wireframe is output.
                        collected[index] = null;
                        failures[index] = error.GetType().Name;
                    }
                    return worker;
                },
                ( worker ) =>
                {
                    // A worker that found no crossings never takes the lock.
                    if( worker.RailWhich.Count == 0 ) return;
                    lock( gate )
                    {
                        crossWhich.AddRange( worker.RailWhich );
                        crossAlong.AddRange( worker.RailAlong );
                    }
                } );

            List<Polyline> curves = new List<Polyline>();
            List<Line> interior = new List<Line>();
            List<Polyline> brokenEdges = new List<Polyline>();
            int failed = 0;
            string reason = null;
            for( int i = 0; i < count; i++ )
            {
                if( failures[i] != null )
                {
                    failed++;
                    // The reason reported is the first failure in seed order.
                    if( reason == null ) reason = failures[i];
                    continue;
                }
                if( collected[i] != null ) curves.AddRange( collected[i] );
                if( interiors[i] != null ) interior.AddRange( interiors[i] );
            }

            if( rails != null ) brokenEdges.AddRange( rails.Split( crossWhich, crossAlong, tolerance ) );

            if( failed > 0 ) AddRuntimeMessage( GH_RuntimeMessageLevel.Warning, $"{failed} cells failed to build ({reason}) and are missing from the pattern" );
            if( curves.Count == 0 ) AddRuntimeMessage( GH_RuntimeMessageLevel.Warning, "No cell face met the geometry" );

            DA.SetDataList( 0, curves );
            DA.SetDataList( 1, interior );
            DA.SetDataList( 2, brokenEdges );
        }

        //Build a cell, working outwards one ring of grid cells at a time. The search stops
        //once a ring lies farther off than twice the cell's reach, because no seed that far
        //away can cut it any more.
        //
        //Returns false when culling is allowed and the cell, after its first ring, cannot
        //reach the skin at all.
        private static bool BuildCell( int index, double[] px, double[] py, double[] pz, Grid grid, double lengthX, double lengthY, double lengthZ, Workspace workspace, Shell skin, int[] skinStamp, ref int skinMark, bool allowCull )
        {
            double sx = px[index];
            double sy = py[index];
            double sz = pz[index];

            workspace.Reset( lengthX, lengthY, lengthZ );

            int cx = grid.AxisCell( sx, 0 );
            int cy = grid.AxisCell( sy, 1 );
            int cz = grid.AxisCell( sz, 2 );

            for( int r = 0; r <= grid.MaximumRing; r++ )
            {
                if( r > 0 )
                {
                    // A seed in ring r is taken to lie at least (r - 1) * Size from this seed, and
                    // its bisector plane lies half that far away. Once that half distance passes
                    // the farthest vertex, the plane cannot touch the cell, which is the test gap²
                    // > 4 · radius². With Size 2 and a farthest vertex 2.5 away, ring 4 gives a
                    // gap of 6, and 36 > 25 ends the search.
                    double gap = ( r - 1 ) * grid.Size;
                    if( gap > 0.0 && gap * gap > 4.0 * workspace.MaximumRadiusSquared( sx, sy, sz ) ) break;
                }

                bool any = false;
                for( int iz = cz - r; iz <= cz + r; iz++ )
                {
                    if( iz < 0 || iz >= grid.CountZ ) continue;
                    for( int iy = cy - r; iy <= cy + r; iy++ )
                    {
                        if( iy < 0 || iy >= grid.CountY ) continue;
                        for( int ix = cx - r; ix <= cx + r; ix++ )
                        {
                            if( ix < 0 || ix >= grid.CountX ) continue;
                            // Beyond ring 0, only cells on the surface of the ring's cube are new.
                            if( r > 0 && Math.Abs( ix - cx ) != r && Math.Abs( iy - cy ) != r && Math.Abs( iz - cz ) != r ) continue;
                            any = true;
                            int cell = ix + grid.CountX * ( iy + grid.CountY * iz );
                            for( int i = grid.Head[cell]; i >= 0; i = grid.Next[i] )
                            {
                                if( i == index ) continue;
                                double dx = px[i] - sx;
                                double dy = py[i] - sy;
                                double dz = pz[i] - sz;
                                // Two seeds at the same place have no plane between them. The
                                // duplicate is skipped, and both seeds come out with the same
                                // cell.
                                if( dx == 0.0 && dy == 0.0 && dz == 0.0 ) continue;
                                // The plane passes through the midpoint of the two seeds, with its
                                // normal pointing at the other seed. Clip keeps the side the
                                // normal points away from, which is this seed's side. The
                                // neighbour's index goes onto the cap face.
                                workspace.Clip( sx + dx * 0.5, sy + dy * 0.5, sz + dz * 0.5, dx, dy, dz, i );
                            }
                        }
                    }
                }

                // A ring with no cell inside the grid means no later ring has one either.
                if( r > 0 && !any ) break;

                //Once the first ring is in, a cell that cannot reach the skin is dropped
                if( r == 1 && allowCull )
                {
                    // Clips only ever shrink the cell. If the skin is already out of reach of its
                    // farthest vertex after the first ring, it stays out of reach. The mark is
                    // bumped so that Beyond tests every triangle afresh.
                    skinMark++;
                    double extent = Math.Sqrt( workspace.MaximumRadiusSquared( sx, sy, sz ) );
                    if( skin.Beyond( sx, sy, sz, extent, skinStamp, skinMark ) ) return false;
                }
            }
            return true;
        }

        //Working memory, one set per thread and reused for every cell.
        public sealed class Worker
        {
            /// <summary>
            /// stamp and mark serve Pierce inside Remember, while Reach and Probe serve every other
            /// skin query. Each query takes a new mark, so entries from earlier queries never match
            /// and the arrays never need clearing.
            /// </summary>
            private readonly int[] stamp;
            private int mark;

            public readonly Workspace Cell = new Workspace();

            public readonly int[] Reach;
            public int Probe;

            //Scratch for the seed's parity probe
            public double[] Scratch = new double[16];
            /// <summary>
            /// Scratch and ScratchFace are passed by ref because Pierce grows them when it finds
            /// more than 16 crossings. The larger arrays are kept for later seeds.
            /// </summary>
            public int[] ScratchFace = new int[16];

            //The crossings of one edge with the skin, as [Shell.Pierce] hands them back
            private double[] parameter = new double[16];
            private int[] triangle = new int[16];

            //Crossings remembered per edge of the cell, so that the two faces sharing an edge
            //do not measure it twice. Open addressing over a fixed table, stamped rather
            //than cleared between cells.
            private const int EdgeSlots = 1024;
            private const int EdgeMask = 1023;
            private readonly int[] edgeLow = new int[EdgeSlots];
            private readonly int[] edgeHigh = new int[EdgeSlots];
            private readonly int[] edgeAt = new int[EdgeSlots];
            private readonly int[] edgeCount = new int[EdgeSlots];
            private readonly int[] edgeStamp = new int[EdgeSlots];
            private int edgeMark;

            //The crossings found so far for the current cell, grown as it needs room
            private double[] pool = new double[256];
            private int poolCount;

            //The crossings found along the current face, in mesh space and ordered around it
            private double[] hitX = new double[32];
            private double[] hitY = new double[32];
            private double[] hitZ = new double[32];
            private int hitCount;

            //The cell's own edges: their end vertices, where their crossings start in the pool,
            //how many there are, and whether the first one enters the solid
            private int[] ownLo = new int[64];
            private int[] ownHi = new int[64];
            private int[] ownAt = new int[64];
            private int[] ownHits = new int[64];
            private bool[] ownEnters = new bool[64];
            private int ownCount;

            private int markCount;

            //Whether the interior wireframe is wanted, and per vertex of the cell:
            //0 unknown, 1 inside, 2 outside
            private bool wantInside;
            private int[] state = new int[64];

            //The interior wireframe of the current cell
            public System.Collections.Generic.List<Line> Inside;

            //Every crossing with the hard curves this worker found, gathered after the loop
            public readonly System.Collections.Generic.List<int> RailWhich = new System.Collections.Generic.List<int>();
            public readonly System.Collections.Generic.List<double> RailAlong = new System.Collections.Generic.List<double>();

            //Where the hard curves cross the current wall, which segment crossed and how far along it
            private double[] markX = new double[8];
            private double[] markY = new double[8];
            private double[] markZ = new double[8];
            private int[] markWhich = new int[8];
            private double[] markAlong = new double[8];

            //Which run of this cell's pattern a crossing has been placed in, where in it, and
            //how far along it - kept apart from the coordinates because ordering them along
            //the curve means sorting a permutation rather than dragging three arrays about
            private int[] markRun = new int[8];
            private int[] markSeg = new int[8];
            private double[] markT = new double[8];

            //The crossings of one run, in read order. Reused across faces and cells.
            private readonly System.Collections.Generic.List<int> cutAt = new System.Collections.Generic.List<int>();
            private readonly System.Collections.Generic.List<double> cutT = new System.Collections.Generic.List<double>();
            private readonly System.Collections.Generic.List<int> cutMark = new System.Collections.Generic.List<int>();
            private readonly System.Collections.Generic.List<Polyline> scratchRuns = new System.Collections.Generic.List<Polyline>();
            private readonly System.Collections.Generic.List<Point3d> scratchEnds = new System.Collections.Generic.List<Point3d>();
            private double[] cutEnds = new double[64 * 6];
            private double[] edgeX = new double[16];
            private double[] edgeY = new double[16];
            private double[] edgeZ = new double[16];
            private double[] edgeD = new double[16];
            private bool[] seen = new bool[64];
            
            //Reused while joining pieces into runs
            private readonly System.Collections.Generic.List<Point3d> run = new System.Collections.Generic.List<Point3d>();

            public Worker( int triangleCount )
            {
                stamp = new int[triangleCount];
                Reach = new int[triangleCount];
            }

            //Build this cell's walls, cut them against the skin, and join what is left into
            //whole lines. Thread safe: everything it touches is either owned by this worker or
            //only ever read.
            public System.Collections.Generic.List<Polyline> Solve( Shell skin, Rails rails, double sx, double sy, double sz, Point3d origin, bool closed, bool seedInside, out int near )
            {
                wantInside = closed;

                near = 0;
                ownCount = 0;
                Inside = null;

                double reach = Math.Sqrt( Cell.MaximumRadiusSquared( sx, sy, sz ) );
                Probe++;
                // A cell whose farthest vertex cannot reach the skin has no pattern. In a closed
                // solid with its seed inside, the whole cell is inside.
                if( skin.Beyond( sx, sy, sz, reach, Reach, Probe ) )
                {
                    if( wantInside && seedInside ) Whole( origin );
                    return null;
                }
                near = 1;

                System.Collections.Generic.List<Polyline> results = null;

                edgeMark++;
                // A mark of zero would match every slot never stamped, so the table is cleared and
                // counting restarts at one.
                if( edgeMark == 0 )
                {
                    System.Array.Clear( edgeStamp, 0, EdgeSlots );
                    edgeMark = 1;
                }

                // Pool offsets stored in the edge table are only valid within one cell. The new
                // edge mark has already hidden the old entries before the pool is reused from
                // zero.
                poolCount = 0;

                for( int f = 0; f < Cell.FaceCount; f++ )
                {
                    int start = Cell.FaceStart( f );
                    int length = Cell.FaceLength( f );
                    if( length < 3 ) continue;

                    // Gather runs before the normal is checked because it is also what records the
                    // cell's own edges for the interior wireframe. A face whose normal cannot be
                    // found still has to give up its edges, and Trace reads the hitCount that
                    // Gather leaves.
                    Gather( skin, start, length );

                    double nx, ny, nz;
                    if( !WallNormal( start, length, out nx, out ny, out nz ) ) continue;

                    Trace( skin, rails, start, length, nx, ny, nz, origin, ref results );
                }

                //The interior wireframe, once every edge of the cell has been measured
                if( wantInside ) Spans( skin, origin, seedInside );

                return results;
            }

            //One wall: skipped when the skin is out of its reach, otherwise the skin is sliced
            //with the wall's plane, the pieces are joined into runs, and the runs are divided
            //where the hard curves cross the wall.
            private void Trace( Shell skin, Rails rails, int start, int length, double nx, double ny, double nz, Point3d origin, ref System.Collections.Generic.List<Polyline> arcs )
            {
                // Two or more crossings on the wall's edges already show the skin within reach.
                // With fewer, the skin can still pass through the inside of the wall without
                // touching an edge, so the distance test decides.
                if( hitCount < 2 && Away( skin, start, length ) ) return;

                double span;
                int kept = Cut( skin, start, length, nx, ny, nz, out span );
                if( kept == 0 ) return;

                scratchRuns.Clear();
                scratchEnds.Clear();
                // Pieces join when their ends lie within 1e-7 of the face's span of each other:
                // 1e-6 on a face 10 across.
                Chain( kept, span * 0.0000001, origin, scratchRuns, scratchEnds );
                if( scratchRuns.Count == 0 ) return;

                if( arcs == null ) arcs = new System.Collections.Generic.List<Polyline>();

                //The crossings with the user's hard curves, placed in the runs the pattern
                //came out as
                markCount = rails == null ? 0 : Marked( rails, start, length, nx, ny, nz, origin );
                if( markCount == 0 )
                {
                    arcs.AddRange( scratchRuns );
                    return;
                }

                Divide( arcs );
            }

            //Every place the user's hard curves cross this wall, keeping only the ones inside
            //the wall polygon, moved back into world space and recorded for splitting the
            //curves later.
            private int Marked( Rails rails, int start, int length, double nx, double ny, double nz, Point3d origin )
            {
                double minX = double.MaxValue, minY = minX, minZ = minX;
                double maxX = double.MinValue, maxY = maxX, maxZ = maxX;
                for( int f = 0; f < length; f++ )
                {
                    int v = Cell.FaceVertex( start + f );
                    double x = Cell.VertexX( v ), y = Cell.VertexY( v ), z = Cell.VertexZ( v );
                    if( x < minX ) minX = x; if( y < minY ) minY = y; if( z < minZ ) minZ = z;
                    if( x > maxX ) maxX = x; if( y > maxY ) maxY = y; if( z > maxZ ) maxZ = z;
                }

                int a = Cell.FaceVertex( start );
                // The plane passes through the face's first vertex with the wall's normal. The
                // face's box filters segments before any plane test.
                int found = rails.Cross( Cell.VertexX( a ), Cell.VertexY( a ), Cell.VertexZ( a ), nx, ny, nz, minX, minY, minZ, maxX, maxY, maxZ, ref markX, ref markY, ref markZ, ref markWhich, ref markAlong );

                int kept = 0;
                for( int f = 0; f < found; f++ )
                {
                    // Within reads the edge planes that BuildWalls left while Cut was slicing this
                    // same face, so this is only right after Cut has run for the face. Trace
                    // returns before calling Marked whenever Cut kept nothing.
                    if( !Within( length, markX[f], markY[f], markZ[f] ) ) continue;

                    markX[kept] = markX[f];
                    markY[kept] = markY[f];
                    markZ[kept] = markZ[f];
                    markWhich[kept] = markWhich[f];
                    markAlong[kept] = markAlong[f];
                    kept++;
                }

                // markRun and its partners only grow when Cross has returned more crossings than
                // they can hold.
                if( kept > markRun.Length )
                {
                    markRun = new int[kept];
                    markSeg = new int[kept];
                    markT = new double[kept];
                }

                // Points move back to world space only after Within, because the edge planes are
                // in the box frame. Each crossing is also queued for splitting the hard curves.
                // The cell on the other side of the wall may queue it again.
                for( int i = 0; i < kept; i++ )
                {
                    markX[i] += origin.X;
                    markY[i] += origin.Y;
                    markZ[i] += origin.Z;
                    RailWhich.Add( markWhich[i] );
                    RailAlong.Add( markAlong[i] );
                }

                return kept;
            }

            private bool Within( int length, double px, double py, double pz )
            {
                for( int e = 0; e < length; e++ )
                {
                    if( edgeX[e] * px + edgeY[e] * py + edgeZ[e] * pz - edgeD[e] < 0.0 ) return false;
                }
                return true;
            }

            //Divide the pattern's runs at the places the hard curves crossed the wall: each
            //crossing is tied to the nearest segment of a run, then each run is split in order
            //along it.
            private void Divide( System.Collections.Generic.List<Polyline> arcs )
            {
                for( int k = 0; k < markCount; k++ )
                {
                    int best = -1, bestSegment = 0;
                    double bestAt = 0.0, nearest = double.MaxValue;

                    for( int r = 0; r < scratchRuns.Count; r++ )
                    {
                        Polyline line = scratchRuns[r];
                        for( int s = 0; s + 1 < line.Count; s++ )
                        {
                            Point3d a = line[s], b = line[s + 1];
                            double vx = b.X - a.X, vy = b.Y - a.Y, vz = b.Z - a.Z;
                            double length2 = vx * vx + vy * vy + vz * vz;
                            if( length2 <= 0.0 ) continue;

                            double d = ( ( markX[k] - a.X ) * vx + ( markY[k] - a.Y ) * vy + ( markZ[k] - a.Z ) * vz ) / length2;
                            // The projection is clamped, so the distance is to the segment and not
                            // to its line.
                            if( d < 0.0 ) d = 0.0; else if( d > 1.0 ) d = 1.0;

                            double cx = a.X + vx * d - markX[k];
                            double cy = a.Y + vy * d - markY[k];
                            double cz = a.Z + vz * d - markZ[k];
                            double off = cx * cx + cy * cy + cz * cz;
                            if( off >= nearest ) continue;

                            nearest = off;
                            best = r; bestSegment = s; bestAt = d;
                        }
                    }

                    // A crossing that found no segment of positive length keeps -1 and matches no
                    // run. It divides nothing here, though it is still recorded for the hard
                    // curves.
                    markRun[k] = best;
                    markSeg[k] = bestSegment;
                    markT[k] = bestAt;
                }

                for( int r = 0; r < scratchRuns.Count; r++ )
                {
                    Polyline line = scratchRuns[r];

                    cutAt.Clear();
                    cutT.Clear();
                    cutMark.Clear();
                    for( int k = 0; k < markCount; k++ )
                    {
                        if( markRun[k] == r ) { cutAt.Add( markSeg[k] ); cutT.Add( markT[k] ); cutMark.Add( k ); }
                    }

                    if( cutAt.Count == 0 ) { arcs.Add( line ); continue; }

                    //Read along the run, so each fragment goes out already in order
                    for( int q = 1; q < cutAt.Count; q++ )
                    {
                        // This is an insertion sort on segment, then fraction. A face gives only a
                        // few crossings.
                        int sg = cutAt[q]; double at = cutT[q]; int mk = cutMark[q];
                        int j = q - 1;
                        while( j >= 0 && ( cutAt[j] > sg || ( cutAt[j] == sg && cutT[j] > at ) ) )
                        {
                            cutAt[j + 1] = cutAt[j]; cutT[j + 1] = cutT[j]; cutMark[j + 1] = cutMark[j]; j--;
                        }
                        cutAt[j + 1] = sg; cutT[j + 1] = at; cutMark[j + 1] = mk;
                    }

                    Polyline piece = new Polyline();
                    piece.Add( line[0] );

                    int slice = 0;
                    for( int s = 0; s + 1 < line.Count; s++ )
                    {
                        Point3d end = line[s + 1];

                        // Every crossing on segment s is placed before that segment's end point.
                        // The piece closes at the crossing, and the next piece starts there.
                        while( slice < cutAt.Count && cutAt[slice] == s )
                        {
                            int k = cutMark[slice];
                            Point3d crossing = new Point3d( markX[k], markY[k], markZ[k] );
                            Push( piece, crossing );
                            if( piece.Count >= 2 ) arcs.Add( piece );

                            piece = new Polyline();
                            piece.Add( crossing );
                            slice++;
                        }

                        Push( piece, end );
                    }

                    if( piece.Count >= 2 ) arcs.Add( piece );
                }
            }

            private static void Push( Polyline line, Point3d point )
            {
                // Only an exact repeat is dropped.
                if( line.Count > 0 && line[line.Count - 1].DistanceTo( point ) <= 0.0 ) return;
                line.Add( point );
            }

            //Whether the skin is out of reach of a wall, measured from the centre of the face
            //out to its farthest vertex.
            private bool Away( Shell skin, int start, int length )
            {
                double cx = 0.0, cy = 0.0, cz = 0.0;
                for( int f = 0; f < length; f++ )
                {
                    int v = Cell.FaceVertex( start + f );
                    cx += Cell.VertexX( v );
                    cy += Cell.VertexY( v );
                    cz += Cell.VertexZ( v );
                }
                // The centre is the average of the vertices, and the radius runs to the farthest
                // one. The face is convex, so all of it lies inside that sphere.
                cx /= length; cy /= length; cz /= length;

                double squared = 0.0;
                for( int f = 0; f < length; f++ )
                {
                    int v = Cell.FaceVertex( start + f );
                    double dx = Cell.VertexX( v ) - cx;
                    double dy = Cell.VertexY( v ) - cy;
                    double dz = Cell.VertexZ( v ) - cz;
                    double d2 = dx * dx + dy * dy + dz * dz;
                    if( d2 > squared ) squared = d2;
                }

                Probe++;
                return skin.Beyond( cx, cy, cz, Math.Sqrt( squared ), Reach, Probe );
            }

            //Record one of the cell's own edges, how many times it crosses the skin, and
            //whether the first crossing enters the solid.
            private void Own( Shell skin, int lo, int hi, double dx, double dy, double dz, int found )
            {
                if( ownCount == ownLo.Length )
                {
                    int n = ownCount * 2;
                    System.Array.Resize( ref ownLo, n );
                    System.Array.Resize( ref ownHi, n );
                    System.Array.Resize( ref ownAt, n );
                    System.Array.Resize( ref ownHits, n );
                    System.Array.Resize( ref ownEnters, n );
                }

                ownLo[ownCount] = lo;
                ownHi[ownCount] = hi;
                ownAt[ownCount] = poolCount;
                ownHits[ownCount] = found;
                if( found > 0 )
                {
                    //Which way the edge meets the first triangle it crosses
                    double nx, ny, nz;
                    skin.TriangleNormal( triangle[0], out nx, out ny, out nz );
                    bool entering = dx * nx + dy * ny + dz * nz < 0.0;
                    // The edge runs against the triangle's normal when the dot product is
                    // negative. That is entering only when the normals point outward, so the
                    // answer is flipped for an inward-facing skin. triangle[0] is the first
                    // crossing along the edge, because Pierce sorts by parameter.
                    ownEnters[ownCount] = skin.Outward ? entering : !entering;
                }
                ownCount++;
            }

            //A cell of a closed solid that never reaches the skin lies wholly inside, so all of
            //its edges go into the wireframe.
            private void Whole( Point3d origin )
            {
                for( int f = 0; f < Cell.FaceCount; f++ )
                {
                    int start = Cell.FaceStart( f );
                    int length = Cell.FaceLength( f );
                    for( int e = 0; e < length; e++ )
                    {
                        int a = Cell.FaceVertex( start + e );
                        int b = Cell.FaceVertex( start + ( e + 1 == length ? 0 : e + 1 ) );
                        // Every face is wound the same way round the cell, so each edge appears
                        // once in each of its two faces, in opposite directions. Keeping only a <
                        // b writes each edge once.
                        if( a > b ) continue;
                        Cut( origin, Cell.VertexX( a ), Cell.VertexY( a ), Cell.VertexZ( a ), Cell.VertexX( b ) - Cell.VertexX( a ), Cell.VertexY( b ) - Cell.VertexY( a ), Cell.VertexZ( b ) - Cell.VertexZ( a ), 0.0, 1.0 );
                    }
                }
            }

            //The interior wireframe of the cell. Edges that cross the skin give their end
            //vertices a state from their crossings; the other vertices take theirs along edges
            //that do not cross; and where no edge crosses at all, the seed decides.
            private void Spans( Shell skin, Point3d origin, bool seedInside )
            {
                if( ownCount == 0 ) return;

                int count = Cell.VertexCount;
                if( state.Length < count ) state = new int[count * 2];
                for( int v = 0; v < count; v++ ) state[v] = 0;

                bool any = false;
                for( int e = 0; e < ownCount; e++ )
                {
                    int hits = ownHits[e];
                    if( hits == 0 ) continue;
                    any = true;

                    bool startsInside = !ownEnters[e];                    //inside to begin with
                    state[ownLo[e]] = startsInside ? 1 : 2;               //1 = IN, 2 =  OUT
                    // Each crossing flips the state, so the far vertex is inside when the count is
                    // even and the edge starts inside. An edge that starts inside and is crossed
                    // three times ends outside. Where two edges give a shared vertex different
                    // states, the later edge's state is the one kept.
                    state[ownHi[e]] = ( ( hits & 1 ) == 0 ? startsInside : !startsInside ) ? 1 : 2;
                }

                //Where no edge meets the mesh at all, that is what the seed says

                if( !any )
                {
                    // No edge crosses and the seed is outside, so nothing of the cell is inside.
                    if( !seedInside ) return;
                    for( int v = 0; v < count; v++ ) state[v] = 1;
                }
                else
                {
                    //Spread known states along edges that do not cross the skin until
                    //nothing changes
                    bool changed = true;
                    // Each pass copies states one step across uncrossed edges, and it stops once a
                    // pass changes nothing. Vertices that no such path reaches stay at 0.
                    while( changed )
                    {
                        changed = false;
                        for( int e = 0; e < ownCount; e++ )
                        {
                            if( ownHits[e] != 0 ) continue;
                            int lo = ownLo[e], hi = ownHi[e];
                            if( state[lo] != 0 && state[hi] == 0 )
                            {
                                state[hi] = state[lo]; changed = true;
                            }
                            else if( state[hi] != 0 && state[lo] == 0 )
                            {
                                state[lo] = state[hi]; changed = true;
                            }
                        }
                    }
                }

                for( int e = 0; e < ownCount; e++ )
                {
                    int lo = ownLo[e], hi = ownHi[e];
                    double rx = Cell.VertexX( lo ), ry = Cell.VertexY( lo ), rz = Cell.VertexZ( lo );
                    double dx = Cell.VertexX( hi ) - rx, dy = Cell.VertexY( hi ) - ry, dz = Cell.VertexZ( hi ) - rz;
                    int hits = ownHits[e];

                    //Edges that do not cross the skin are kept whole when they start inside

                    if( hits == 0 )
                    {
                        // An uncrossed edge whose start vertex never got a state is left out.
                        if( state[lo] == 1 ) Cut( origin, rx, ry, rz, dx, dy, dz, 0.0, 1.0 );
                        continue;
                    }

                    //Inside and outside stretches alternate between the crossings
                    bool keep = !ownEnters[e];
                    int at = ownAt[e];
                    double last = 0.0;
                    // With n crossings the edge falls into n + 1 stretches that alternate,
                    // starting as the first crossing says. Crossings at 0.2, 0.5 and 0.8 on an
                    // edge that starts inside keep 0 to 0.2 and 0.5 to 0.8.
                    for( int c = 0; c <= hits; c++ )
                    {
                        double end = c == hits ? 1.0 : pool[at + c];
                        if( keep ) Cut( origin, rx, ry, rz, dx, dy, dz, last, end );
                        last = end;
                        keep = !keep;
                    }
                }
            }

            private void Cut( Point3d origin, double ax, double ay, double az, double dx, double dy, double dz, double from, double to )
            {
                // Parameters run from 0 to 1 along the edge, so stretches shorter than 1e-9 of the
                // edge are dropped.
                if( to - from <= 0.000000001 ) return;

                if( Inside == null ) Inside = new System.Collections.Generic.List<Line>();
                Inside.Add( new Line( new Point3d( ax + dx * from + origin.X, ay + dy * from + origin.Y, az + dz * from + origin.Z ), new Point3d( ax + dx * to + origin.X, ay + dy * to + origin.Y, az + dz * to + origin.Z ) ) );
            }

            //Every crossing the skin has with the edges of one wall, in order around it, with
            //near duplicates merged.
            private void Gather( Shell skin, int start, int length )
            {
                hitCount = 0;

                //The size of the face, which scales the merge tolerance
                double minX = double.MaxValue, minY = minX, minZ = minX;
                double maxX = double.MinValue, maxY = maxX, maxZ = maxX;
                for( int f = 0; f < length; f++ )
                {
                    int v = Cell.FaceVertex( start + f );
                    double x = Cell.VertexX( v ), y = Cell.VertexY( v ), z = Cell.VertexZ( v );
                    if( x < minX ) minX = x; if( y < minY ) minY = y; if( z < minZ ) minZ = z;
                    if( x > maxX ) maxX = x; if( y > maxY ) maxY = y; if( z > maxZ ) maxZ = z;
                }
                double span = Math.Max( maxX - minX, Math.Max( maxY - minY, maxZ - minZ ) );

                for( int f = 0; f < length; f++ )
                {
                    //Each edge is measured from its lower vertex, so the two faces either
                    //side of it ask the same question.
                    int here = Cell.FaceVertex( start + f );
                    int there = Cell.FaceVertex( start + ( f + 1 == length ? 0 : f + 1 ) );
                    bool reversed = here >= there;
                    if( reversed )
                    {
                        int swap = here; here = there; there = swap;
                    }

                    double px = Cell.VertexX( here ), py = Cell.VertexY( here ), pz = Cell.VertexZ( here );
                    double dx = Cell.VertexX( there ) - px, dy = Cell.VertexY( there ) - py, dz = Cell.VertexZ( there ) - pz;

                    int at, found;
                    Remember( skin, here, there, px, py, pz, dx, dy, dz, out at, out found );

                    for( int h = 0; h < found; h++ )
                    {
                        // Edges are measured from their lower vertex. When this face walks an edge
                        // the other way, its crossings are read back to front to keep them in
                        // order round the face. Crossings at 0.2 and 0.6 from vertex 3 come out as
                        // 0.6, then 0.2, when the face runs from vertex 7 to vertex 3.
                        double t = pool[at + ( reversed ? found - 1 - h : h )];

                        EnsureHit();
                        hitX[hitCount] = px + dx * t;
                        hitY[hitCount] = py + dy * t;
                        hitZ[hitCount] = pz + dz * t;
                        hitCount++;
                    }
                }

                Merge( span );
            }

            //The crossings on one edge, always measured from the lower vertex to the higher,
            //so the faces sharing an edge get the same answer. Looked up in the edge table
            //first; measured against the skin and stored otherwise.
            private void Remember( Shell skin, int lo, int hi, double rx, double ry, double rz, double dx, double dy, double dz, out int at, out int found )
            {
                // Only the low ten bits of the two products matter: edge 2 to 5 lands in slot 929.
                // Probing stops at the first slot not stamped for this cell, which means the edge
                // has not been measured yet.
                int slot = ( lo * 73856093 ^ hi * 19349663 ) & EdgeMask;
                for( int probe = 0; probe < EdgeSlots; probe++ )
                {
                    if( edgeStamp[slot] != edgeMark ) break;
                    if( edgeLow[slot] == lo && edgeHigh[slot] == hi )
                    {
                        at = edgeAt[slot]; found = edgeCount[slot]; return;
                    }
                    slot = ( slot + 1 ) & EdgeMask;
                }

                mark++;
                found = skin.Pierce( rx, ry, rz, dx, dy, dz, stamp, mark, ref parameter, ref triangle );

                // Own has to run before the crossings are copied into the pool, because it takes
                // poolCount as the place where this edge's crossings will start. It also runs only
                // when the table has no entry for the edge, so each edge of the cell is recorded
                // once, however many faces share it.
                if( wantInside ) Own( skin, lo, hi, dx, dy, dz, found );

                //Growable, rather than guessed at
                while( poolCount + found > pool.Length ) System.Array.Resize( ref pool, pool.Length * 2 );
                at = poolCount;
                for( int c = 0; c < found; c++ ) pool[poolCount++] = parameter[c];

                edgeStamp[slot] = edgeMark;
                edgeLow[slot] = lo; edgeHigh[slot] = hi;
                edgeAt[slot] = at; edgeCount[slot] = found;
            }

            //Whether two crossings are the same point measured from either side. Tolerance has
            //to scale with the cell, because a fixed distance either swallows adjacent cells
            //whole or leaves ones that belong together.
            private void Merge( double span )
            {
                if( hitCount < 2 || span <= 0.0 ) return;

                // The tolerance is squared to compare with squared distances. On a face 10 across,
                // crossings closer than 1e-8 are merged, compared as 1e-16.
                double tolerance = span * 0.000000001 * ( span * 0.000000001 );
                int kept = 0;
                for( int i = 0; i < hitCount; i++ )
                {
                    // Only neighbours in order round the face are compared. The same point, met at
                    // the end of one edge and the start of the next, is kept once.
                    if( kept > 0 )
                    {
                        double dx = hitX[i] - hitX[kept - 1];
                        double dy = hitY[i] - hitY[kept - 1];
                        double dz = hitZ[i] - hitZ[kept - 1];
                        if( dx * dx + dy * dy + dz * dz <= tolerance ) continue;
                    }

                    hitX[kept] = hitX[i];
                    hitY[kept] = hitY[i];
                    hitZ[kept] = hitZ[i];
                    kept++;
                }

                //A run that comes back round on itself is one crossing met twice
                if( kept > 2 )
                {
                    double dx = hitX[kept - 1] - hitX[0];
                    double dy = hitY[kept - 1] - hitY[0];
                    double dz = hitZ[kept - 1] - hitZ[0];
                    if( dx * dx + dy * dy + dz * dz <= tolerance ) kept--;
                }

                hitCount = kept;
            }

            private void EnsureHit()
            {
                if( hitCount < hitX.Length )
                {
                    return;
                }
                int room = hitX.Length * 2;
                System.Array.Resize( ref hitX, room );
                System.Array.Resize( ref hitY, room );
                System.Array.Resize( ref hitZ, room );
            }

            private bool WallNormal( int start, int length, out double nx, out double ny, out double nz )
            {
                nx = 0; ny = 0; nz = 0;
                for( int i = 0; i < length; i++ )
                {
                    int a = Cell.FaceVertex( start + i );
                    int b = Cell.FaceVertex( start + ( i + 1 == length ? 0 : i + 1 ) );
                    double ax = Cell.VertexX( a ), ay = Cell.VertexY( a ), az = Cell.VertexZ( a );
                    double bx = Cell.VertexX( b ), by = Cell.VertexY( b ), bz = Cell.VertexZ( b );
                    // The Newell sum holds for a planar polygon of any vertex count. Its length is
                    // twice the face's area, so a face with no area gives no normal and is
                    // skipped.
                    nx += ( ay - by ) * ( az + bz );
                    ny += ( az - bz ) * ( ax + bx );
                    nz += ( ax - bx ) * ( ay + by );
                }

                double magnitude = Math.Sqrt( nx * nx + ny * ny + nz * nz );
                if( magnitude <= 0.0 ) return false;

                nx /= magnitude; ny /= magnitude; nz /= magnitude;
                return true;
            }

            //Slice the skin with a wall's plane inside the wall's box, clip each piece to the
            //wall polygon and drop pieces too short to matter. Returns how many pieces were
            //kept at the front of [cutEnds].
            private int Cut( Shell skin, int start, int length, double nx, double ny, double nz, out double span )
            {
                double minX = double.MaxValue, minY = minX, minZ = minX;
                double maxX = double.MinValue, maxY = maxX, maxZ = maxX;
                for( int f = 0; f < length; f++ )
                {
                    int v = Cell.FaceVertex( start + f );
                    double x = Cell.VertexX( v ), y = Cell.VertexY( v ), z = Cell.VertexZ( v );
                    if( x < minX ) minX = x; if( y < minY ) minY = y; if( z < minZ ) minZ = z;
                    if( x > maxX ) maxX = x; if( y > maxY ) maxY = y; if( z > maxZ ) maxZ = z;
                }
                span = Math.Max( maxX - minX, Math.Max( maxY - minY, maxZ - minZ ) );

                // This also turns away NaN.
                if( !( span > 0.0 ) ) return 0;

                //How far the slice box reaches past the face
                double slack = span * 0.000001;

                //Pieces shorter than this are dropped
                double stub2 = span * 0.0000001 * ( span * 0.0000001 );

                // On a face 10 across, the slice box reaches 1e-5 past the face, and pieces no
                // longer than 1e-6 are dropped.
                int a = Cell.FaceVertex( start );
                double x0 = Cell.VertexX( a );
                double y0 = Cell.VertexY( a );
                double z0 = Cell.VertexZ( a );

                Probe++;
                int kept = skin.Slice( x0, y0, z0, nx, ny, nz, minX - slack, minY - slack, minZ - slack, maxX + slack, maxY + slack, maxZ + slack, Reach, Probe, ref cutEnds );
                if( kept == 0 ) return 0;

                BuildWalls( start, length, nx, ny, nz );

                int count = 0;
                for( int f = 0; f < kept; f++ )
                {
                    int i = f * 6;

                    double ex = cutEnds[i + 0], ey = cutEnds[i + 1], ez = cutEnds[i + 2];
                    double fx = cutEnds[i + 3], fy = cutEnds[i + 4], fz = cutEnds[i + 5];
                    if( !ClipToWall( length, ref ex, ref ey, ref ez, ref fx, ref fy, ref fz ) ) continue;

                    double ddx = fx - ex, ddy = fy - ey, ddz = fz - ez;
                    if( ddx * ddx + ddy * ddy + ddz * ddz <= stub2 ) continue;

                    // Pieces are packed to the front in place. The write slot never passes the
                    // read slot.
                    cutEnds[count * 6 + 0] = ex; cutEnds[count * 6 + 1] = ey; cutEnds[count * 6 + 2] = ez;
                    cutEnds[count * 6 + 3] = fx; cutEnds[count * 6 + 4] = fy; cutEnds[count * 6 + 5] = fz;
                    count++;
                }

                return count;
            }

            //Join up the pieces a cut has left of a wall into runs: from each unused piece the
            //run is followed forward and back while another piece starts where it stops.
            private void Chain( int kept, double join, Point3d origin, System.Collections.Generic.List<Polyline> arcs, System.Collections.Generic.List<Point3d> ends )
            {
                // join is compared squared, against squared distances.
                double join2 = join * join;
                if( seen.Length < kept ) seen = new bool[kept * 2];
                for( int i = 0; i < kept; i++ ) seen[i] = false;

                for( int first = 0; first < kept; first++ )
                {
                    if( seen[first] ) continue;
                    seen[first] = true;
                    int o = first * 6;
                    double start_x = cutEnds[o + 0], start_y = cutEnds[o + 1], start_z = cutEnds[o + 2];
                    double end_x = cutEnds[o + 3], end_y = cutEnds[o + 4], end_z = cutEnds[o + 5];

                    run.Clear();
                    run.Add( new Point3d( start_x + origin.X, start_y + origin.Y, start_z + origin.Z ) );
                    run.Add( new Point3d( end_x + origin.X, end_y + origin.Y, end_z + origin.Z ) );

                    //Followed forward while a piece begins where the last one ended.....
                    bool grew = true;
                    while( grew )
                    {
                        grew = false;
                        for( int j = 0; j < kept; j++ )
                        {
                            if( seen[j] ) continue;
                            int q = j * 6;

                            // A piece may touch the run with either end. It is taken reversed when
                            // it meets the run at its far end.
                            if( Meets( q + 0, end_x, end_y, end_z, join2 ) )
                            {
                                end_x = cutEnds[q + 3]; end_y = cutEnds[q + 4]; end_z = cutEnds[q + 5];
                            }
                            else if( Meets( q + 3, end_x, end_y, end_z, join2 ) )
                            {
                                end_x = cutEnds[q + 0]; end_y = cutEnds[q + 1]; end_z = cutEnds[q + 2];
                            }
                            else continue;

                            seen[j] = true;
                            run.Add( new Point3d( end_x + origin.X, end_y + origin.Y, end_z + origin.Z ) );
                            grew = true;
                            // After each addition the scan starts over, so pieces are taken in
                            // whatever order they touch the run's end.
                            break;
                        }
                    }

                    //...and followed back the other way, with the same rule reversed
                    grew = true;
                    while( grew )
                    {
                        grew = false;
                        for( int j = 0; j < kept; j++ )
                        {
                            if( seen[j] ) continue;
                            int q = j * 6;

                            if( Meets( q + 0, start_x, start_y, start_z, join2 ) )
                            {
                                start_x = cutEnds[q + 3]; start_y = cutEnds[q + 4]; start_z = cutEnds[q + 5];
                            }
                            else if( Meets( q + 3, start_x, start_y, start_z, join2 ) )
                            {
                                start_x = cutEnds[q + 0]; start_y = cutEnds[q + 1]; start_z = cutEnds[q + 2];
                            }
                            else continue;

                            seen[j] = true;
                            // Growing backwards puts each new point in front, so the run stays in
                            // order from end to end.
                            run.Insert( 0, new Point3d( start_x + origin.X, start_y + origin.Y, start_z + origin.Z ) );
                            grew = true;
                            break;
                        }
                    }

                    if( run.Count < 2 ) continue;

                    arcs.Add( new Polyline( run ) );

                    //The two ends of each run
                    ends.Add( run[0] );
                    ends.Add( run[run.Count - 1] );
                }
            }

            private bool Meets( int slot, double px, double py, double pz , double joinSquared )
            {
                double dx = cutEnds[slot + 0] - px;
                double dy = cutEnds[slot + 1] - py;
                double dz = cutEnds[slot + 2] - pz;
                return dx * dx + dy * dy + dz * dz <= joinSquared;
            }

            //The planes through the edges of the face, at right angles to it, flipped when the
            //centre of the face falls behind one of them.
            private void BuildWalls( int start, int length , double nx, double ny, double nz )
            {
                if( edgeX.Length < length )
                {
                    edgeX = new double[length * 2];
                    edgeY = new double[length * 2];
                    edgeZ = new double[length * 2];
                    edgeD = new double[length * 2];
                }

                for( int e = 0; e < length; e++ )
                {
                    int a = Cell.FaceVertex( start + e );
                    int b = Cell.FaceVertex( start + ( e + 1 == length ? 0 : e + 1 ) );
                    double px = Cell.VertexX( a ), py = Cell.VertexY( a ), pz = Cell.VertexZ( a );
                    double cx = Cell.VertexX( b ) - px, cy = Cell.VertexY( b ) - py, cz = Cell.VertexZ( b ) - pz;

                    // n × edge lies in the face's plane at right angles to the edge, so each plane
                    // holds the edge and stands square to the face.
                    edgeX[e] = ny * cz - nz * cy;
                    edgeY[e] = nz * cx - nx * cz;
                    edgeZ[e] = nx * cy - ny * cx;
                    edgeD[e] = edgeX[e] * px + edgeY[e] * py + edgeZ[e] * pz;
                }

                double vx = 0, vy = 0, vz = 0;
                for( int f = 0; f < length; f++ )
                {
                    int v = Cell.FaceVertex( start + f );
                    vx += Cell.VertexX( v ); vy += Cell.VertexY( v ); vz += Cell.VertexZ( v );
                }
                vx /= length; vy /= length; vz /= length;

                // The cell is a box cut only by planes, so its faces are convex and the centre
                // lies on the same side of every edge plane. One negative test is enough to flip
                // them all, which leaves the inside on the non-negative side.
                bool inside = false;
                for( int e = 0; e < length; e++ )
                {
                    if( edgeX[e] * vx + edgeY[e] * vy + edgeZ[e] * vz - edgeD[e] < 0.0 ) { inside = true; break; }
                }
                if( !inside ) return;

                for( int e = 0; e < length; e++ )
                {
                    edgeX[e] = -edgeX[e]; edgeY[e] = -edgeY[e]; edgeZ[e] = -edgeZ[e]; edgeD[e] = -edgeD[e];
                }
            }

            //Clip a segment to the wall polygon - returning false when nothing of it is left
            private bool ClipToWall( int length, ref double x0, ref double y0, ref double z0, ref double x1, ref double y1, ref double z1 )
            {
                double dx = x1 - x0, dy = y1 - y0, dz = z1 - z0;
                double enter = 0.0, leave = 1.0;

                for( int w = 0; w < length; w++ )
                {
                    double e0 = edgeX[w] * x0 + edgeY[w] * y0 + edgeZ[w] * z0 - edgeD[w];
                    double e1 = edgeX[w] * dx + edgeY[w] * dy + edgeZ[w] * dz;

                    // A segment parallel to an edge plane is either wholly outside it or not
                    // limited by it at all.
                    if( e1 > -1e-300 && e1 < 1e-300 )
                    {
                        if( e0 < 0.0 ) return false;
                        continue;
                    }

                    double at = -e0 / e1;
                    // e1 > 0 means the segment moves towards the inside of this plane, so the
                    // crossing is an entry. Otherwise it is an exit.
                    if( e1 > 0.0 ) { if( at > enter ) enter = at; }
                    else { if( at < leave ) leave = at; }
                    if( enter > leave ) return false;
                }

                // The far end is moved first because it is measured from the old near end. Moving
                // the near end first would shift the far end by the entry parameter as well.
                x1 = x0 + dx * leave; y1 = y0 + dy * leave; z1 = z0 + dz * leave;
                x0 = x0 + dx * enter; y0 = y0 + dy * enter; z0 = z0 + dz * enter;
                return true;
            }
        }

        //The skin as triangles plus a uniform grid over them, so the workers can ask which
        //parts of it lie near a point, along a segment or across a plane without each one
        //walking the whole mesh. Nothing writes to it once it is built, so the workers share
        //one copy.
        public sealed class Shell
        {
            public int TriangleCount { get; private set; }

            //Triangles as an origin and two edges
            private double[] originX, originY, originZ;
            private double[] edge1X, edge1Y, edge1Z;
            private double[] edge2X, edge2Y, edge2Z;

            //The grid: [bucketStart] indexes the triangles of each cell in [bucketTriangle]
            private int[] bucketStart, bucketTriangle;
            private int countX, countY, countZ;
            private double cellX, cellY, cellZ;
            private double boxMinX, boxMinY, boxMinZ;
            private double boxMaxX, boxMaxY, boxMaxZ;

            //Per grid cell: 0 holds triangles, 1 outside, 2 inside - found by flooding the
            //empty cells from the border of the grid
            private byte[] region;

            public Mesh Source { get; private set; }

            //Built from a Brep by meshing its faces and joining them into one mesh.
            public static Shell Build( Brep brep, double tolerance, Point3d origin )
            {
                // Faces the mesher returns as null are skipped below. No mesh at all gives no
                // shell.
                Mesh[] meshes = Mesh.CreateFromBrep( brep, MeshingParameters.Default );
                if( meshes == null || meshes.Length == 0 ) return null;

                Mesh polysurface = new Mesh();
                foreach( Mesh face in meshes )
                {
                    if( face != null ) polysurface.Append( face );
                }
                if( polysurface.Faces.Count == 0 ) return null;

                //The faces were meshed apart, so corners that share a position are welded
                //together.
                polysurface.Weld( Math.PI );

                polysurface.Compact();

                return new Shell( polysurface, tolerance, origin );
            }

            //Built straight from a mesh
            public static Shell FromMesh( Mesh mesh, double tolerance, Point3d origin )
            {
                if( mesh == null || mesh.Faces.Count == 0 ) return null;
                return new Shell( mesh, tolerance, origin );
            }

            //The unnormalised normal of triangle [i]
            public void TriangleNormal( int i, out double nx, out double ny, out double nz )
            {
                nx = edge1Y[i] * edge2Z[i] - edge1Z[i] * edge2Y[i];
                ny = edge1Z[i] * edge2X[i] - edge1X[i] * edge2Z[i];
                nz = edge1X[i] * edge2Y[i] - edge1Y[i] * edge2X[i];
            }

            //Whether the triangles' normals point out of the solid, settled by sampling
            public bool Outward { get; private set; }

            //Classify the grid cells of a closed skin: cells holding triangles stay unknown,
            //empty cells reached from the border are outside, and the empty cells left over are
            //inside. Then the orientation of the normals is settled.
            public void MapRegions()
            {
                int cells = countX * countY * countZ;
                region = new byte[cells];
                // 3 marks an empty cell the flood has not reached yet. It ends up as 1 or 2.
                for( int c = 0; c < cells; c++ ) region[c] = bucketStart[c + 1] > bucketStart[c] ? (byte)0 : (byte)3;

                int[] queue = new int[cells];
                int head = 0, tail = 0;
                for( int iz = 0; iz < countZ; iz++ )
                {
                    for( int iy = 0; iy < countY; iy++ )
                    {
                        for( int ix = 0; ix < countX; ix++ )
                        {
                            // Only cells on the border of the grid seed the flood.
                            if( ix != 0 && ix != countX - 1 && iy != 0 && iy != countY - 1 && iz != 0 && iz != countZ - 1 ) continue;
                            int cell = ix + countX * ( iy + countY * iz );
                            if( region[cell] != 3 ) continue;
                            // Cells are marked when queued rather than when taken, so none is
                            // queued twice. The queue never needs more than one slot per cell.
                            region[cell] = 1;
                            queue[tail++] = cell;
                        }
                    }
                }

                while( head < tail )
                {
                    int cell = queue[head++];
                    int cx = cell % countX;
                    int cy = cell / countX % countY;
                    int cz = cell / ( countX * countY );
                    // The flood moves to face neighbours only. Cells that hold triangles are never
                    // entered, so they are the wall it cannot pass.
                    for( int n = 0; n < 6; n++ )
                    {
                        int ix = cx + ( n == 0 ? -1 : n == 1 ? 1 : 0 );
                        int iy = cy + ( n == 2 ? -1 : n == 3 ? 1 : 0 );
                        int iz = cz + ( n == 4 ? -1 : n == 5 ? 1 : 0 );
                        if( ix < 0 || ix >= countX || iy < 0 || iy >= countY || iz < 0 || iz >= countZ ) continue;
                        int next = ix + countX * ( iy + countY * iz );
                        if( region[next] != 3 ) continue;
                        region[next] = 1;
                        queue[tail++] = next;
                    }
                }

                for( int c = 0; c < cells; c++ )
                {
                    // Empty cells the flood never reached are taken as inside.
                    if( region[c] == 3 ) region[c] = 2;
                }

                FindOrientation();
            }

            //Sample up to 32 triangles, step a little off each along its normal, and count how
            //often that lands outside. Outward when at least half of them do.
            private void FindOrientation()
            {
                Outward = true;
                if( TriangleCount == 0 ) return;

                // The step off each triangle is 1e-5 of the largest box side. A box with no extent
                // leaves Outward at its default.
                double offset = Math.Max( boxMaxX - boxMinX, Math.Max( boxMaxY - boxMinY, boxMaxZ - boxMinZ ) ) * 0.00001;
                if( !( offset > 0.0 ) ) return;

                int[] stamp = new int[TriangleCount];
                double[] parameter = new double[16];
                int[] triangle = new int[16];
                int mark = 0;
                // 1000 triangles give a step of 31 and samples at 0, 31, ..., 961, which is 32 of
                // them.
                int step = Math.Max( 1, TriangleCount / 32 );
                int outside = 0;
                int sampled = 0;

                for( int i = 0; i < TriangleCount && sampled < 32; i += step )
                {
                    double nx, ny, nz;
                    TriangleNormal( i, out nx, out ny, out nz );
                    double length = Math.Sqrt( nx * nx + ny * ny + nz * nz );
                    if( !( length > 0.0 ) ) continue;

                    nx /= length; ny /= length; nz /= length;
                    double cx = originX[i] + ( edge1X[i] + edge2X[i] ) / 3.0;
                    double cy = originY[i] + ( edge1Y[i] + edge2Y[i] ) / 3.0;
                    double cz = originZ[i] + ( edge1Z[i] + edge2Z[i] ) / 3.0;

                    mark++;
                    sampled++;
                    if( !Parity( cx + nx * offset, cy + ny * offset, cz + nz * offset, stamp, mark, ref parameter, ref triangle ) ) outside++;
                }

                // A tie counts as outward.
                if( sampled > 0 ) Outward = outside * 2 >= sampled;
            }

            //Whether a point lies inside, by the parity of the crossings of a long ray from it
            private bool Parity( double px, double py, double pz, int[] stamp, int mark, ref double[] parameter, ref int[] triangle )
            {
                // reach is at least the box's diagonal, so the ray from any point in the box ends
                // outside it. The ray is tilted slightly off the x axis so it is less likely to
                // meet the skin exactly along an edge or at a corner, where a crossing could be
                // counted twice or lost.
                double reach = ( boxMaxX - boxMinX ) + ( boxMaxY - boxMinY ) + ( boxMaxZ - boxMinZ );
                return ( Pierce( px, py, pz, reach, reach * 0.0137, reach * 0.0071, stamp, mark, ref parameter, ref triangle ) & 1 ) != 0;
            }

            //Whether a seed lies inside the solid: read off the region map where its grid cell
            //is empty, and by parity where the cell holds triangles.
            public bool SeedInside( double px, double py, double pz, int[] stamp, int mark, ref double[] parameter, ref int[] triangle )
            {
                // region is only built for closed skins, so on an open one every seed counts as
                // outside, as does any seed outside the grid box.
                if( region == null ) return false;

                if( px < boxMinX || px > boxMaxX ) return false;
                if( py < boxMinY || py > boxMaxY ) return false;
                if( pz < boxMinZ || pz > boxMaxZ ) return false;

                int cell = CellOf( px, boxMinX, cellX, countX )
                         + countX * ( CellOf( py, boxMinY, cellY, countY ) + countY * CellOf( pz, boxMinZ, cellZ, countZ ) );

                byte known = region[cell];

                // Cells that hold triangles are 0 in the map and fall through to the parity test.
                if( known == 1 ) return false;
                if( known == 2 ) return true;

                return Parity( px, py, pz, stamp, mark, ref parameter, ref triangle );
            }

            //Whether no triangle comes within [limit] of a point. Rings of grid cells are
            //searched outwards from the point's own cell until a ring lies farther off than
            //the limit or holds no cell of the grid at all.
            public bool Beyond( double px, double py, double pz, double limit, int[] stamp, int mark )
            {
                // This also turns away NaN: nothing lies within no distance.
                if( !( limit > 0.0 ) ) return true;

                // A point farther than the limit from the grid box on any axis cannot be near any
                // triangle.
                if( px + limit < boxMinX || px - limit > boxMaxX ) return true;
                if( py + limit < boxMinY || py - limit > boxMaxY ) return true;
                if( pz + limit < boxMinZ || pz - limit > boxMaxZ ) return true;

                double limit2 = limit * limit;

                int cx = CellOf( px, boxMinX, cellX, countX );
                int cy = CellOf( py, boxMinY, cellY, countY );
                int cz = CellOf( pz, boxMinZ, cellZ, countZ );

                double step = Math.Min( cellX, Math.Min( cellY, cellZ ) );
                int farthest = Math.Max( countX, Math.Max( countY, countZ ) );

                for( int r = 0; r <= farthest; r++ )
                {
                    // The point may sit anywhere in its cell, so ring r is only known to be (r -
                    // 1) cells away, measured with the narrowest cell side.
                    double need = ( r - 1 ) * step;
                    if( need > 0.0 && need > limit ) return true;

                    bool any = false;
                    for( int iz = cz - r; iz <= cz + r; iz++ )
                    {
                        if( iz < 0 || iz >= countZ ) continue;
                        for( int iy = cy - r; iy <= cy + r; iy++ )
                        {
                            if( iy < 0 || iy >= countY ) continue;
                            for( int ix = cx - r; ix <= cx + r; ix++ )
                            {
                                if( ix < 0 || ix >= countX ) continue;
                                if( r > 0 && Math.Abs( ix - cx ) != r && Math.Abs( iy - cy ) != r && Math.Abs( iz - cz ) != r ) continue;

                                any = true;

                                int cell = ix + countX * ( iy + countY * iz );
                                int first = bucketStart[cell];
                                int after = bucketStart[cell + 1];
                                for( int i = first; i < after; i++ )
                                {
                                    int t = bucketTriangle[i];
                                    // Marks are per query, so a triangle listed in several cells
                                    // is measured once.
                                    if( stamp[t] == mark ) continue;

                                    stamp[t] = mark;

                                    if( Near( t, px, py, pz ) <= limit2 ) return false;
                                }
                            }
                        }
                    }

                    //No cell of this ring lies within the grid, so no further ring will either
                    if( r > 0 && !any ) return true;
                }

                return true;
            }

            //The squared distance from a point to triangle [i]
            private double Near( int i, double px, double py, double pz )
            {
                double ax = originX[i];
                double ay = originY[i];
                double az = originZ[i];

                double edge1x = edge1X[i], edge1y = edge1Y[i], edge1z = edge1Z[i];
                double edge2x = edge2X[i], edge2y = edge2Y[i], edge2z = edge2Z[i];

                double aax = px - ax, aay = py - ay, aaz = pz - az;

                double d = edge1x * aax + edge1y * aay + edge1z * aaz;
                double e = edge2x * aax + edge2y * aay + edge2z * aaz;

                //Nearest to the first corner
                if( d <= 0.0 && e <= 0.0 )
                {
                    return aax * aax + aay * aay + aaz * aaz;
                }

                double bbx = px - ax - edge1x, bby = py - ay - edge1y, bbz = pz - az - edge1z;
                double f = edge1x * bbx + edge1y * bby + edge1z * bbz;
                double g = edge2x * bbx + edge2y * bby + edge2z * bbz;

                if( f >= 0.0 && g <= f )
                {
                    return bbx * bbx + bby * bby + bbz * bbz;
                }

                double vc = d * g - f * e;
                if( vc <= 0.0 && d >= 0.0 && f <= 0.0 )
                {
                    double t = d / ( d - f );
                    double rx = aax - edge1x * t, ry = aay - edge1y * t, rz = aaz - edge1z * t;
                    return rx * rx + ry * ry + rz * rz;
                }

                double ccx = px - ax - edge2x, ccy = py - ay - edge2y, ccz = pz - az - edge2z;
                double h = edge1x * ccx + edge1y * ccy + edge1z * ccz;
                double j = edge2x * ccx + edge2y * ccy + edge2z * ccz;

                if( j >= 0.0 && h <= j )
                {
                    return ccx * ccx + ccy * ccy + ccz * ccz;
                }

                double vb = h * e - d * j;
                if( vb <= 0.0 && e >= 0.0 && j <= 0.0 )
                {
                    double t = e / ( e - j );
                    double rx = aax - edge2x * t, ry = aay - edge2y * t, rz = aaz - edge2z * t;
                    return rx * rx + ry * ry + rz * rz;
                }

                double va = f * j - h * g;
                if( va <= 0.0 && ( g - f ) >= 0.0 && ( h - j ) >= 0.0 )
                {
                    double t = ( g - f ) / ( ( g - f ) + ( h - j ) );
                    double rx = bbx + ( ccx - bbx ) * t, ry = bby + ( ccy - bby ) * t, rz = bbz + ( ccz - bbz ) * t;
                    return rx * rx + ry * ry + rz * rz;
                }

                // A triangle with no area, or rounding that leaves the sum at or below zero, is
                // measured to its first corner.
                double area = va + vb + vc;
                if( area <= 0.0 )
                {
                    return aax * aax + aay * aay + aaz * aaz;
                }

                // v and w are the weights of edge1 and edge2 at the closest point inside the face.
                double v = vb / area;
                double w = vc / area;

                double qx = aax - edge1x * v - edge2x * w;
                double qy = aay - edge1y * v - edge2y * w;
                double qz = aaz - edge1z * v - edge2z * w;
                return qx * qx + qy * qy + qz * qz;
            }

            //Every crossing of the segment [a, a + d] with the skin, as parameters along it in
            //increasing order with the triangle crossed, near duplicates dropped. Returns how
            //many there are.
            public int Pierce( double ax, double ay, double az, double dx, double dy, double dz, int[] stamp, int mark, ref double[] parameter, ref int[] triangle )
            {
                // A segment whose box misses the grid box has no crossing.
                if( Math.Max( ax, ax + dx ) < boxMinX || Math.Min( ax, ax + dx ) > boxMaxX ) return 0;
                if( Math.Max( ay, ay + dy ) < boxMinY || Math.Min( ay, ay + dy ) > boxMaxY ) return 0;
                if( Math.Max( az, az + dz ) < boxMinZ || Math.Min( az, az + dz ) > boxMaxZ ) return 0;

                int found = 0;
                Walk( ax, ay, az, dx, dy, dz, stamp, mark, ref parameter, ref triangle, ref found );
                if( found < 2 ) return found;

                for( int i = 1; i < found; i++ )
                {
                    double value = parameter[i];
                    int face = triangle[i];
                    int j = i - 1;
                    while( j >= 0 && parameter[j] > value )
                    {
                        parameter[j + 1] = parameter[j];
                        triangle[j + 1] = triangle[j];
                        j--;
                    }
                    parameter[j + 1] = value;
                    triangle[j + 1] = face;
                }

                int kept = 1;
                for( int i = 1; i < found; i++ )
                {
                    // Each value is compared with the last crossing kept, so a run of near-equal
                    // values collapses to its first. A crossing on an edge shared by two triangles
                    // is found in both and kept once. Parameters 0.3, 0.3 + 4e-10 and 0.7 leave
                    // 0.3 and 0.7.
                    if( parameter[i] - parameter[kept - 1] <= 0.000000001 ) continue;
                    parameter[kept] = parameter[i];
                    triangle[kept] = triangle[i];
                    kept++;
                }
                return kept;
            }

            private void Walk( double startX, double startY, double startZ, double dx, double dy, double dz, int[] stamp, int mark, ref double[] parameter, ref int[] triangle, ref int found )
            {
                //Only the stretch of the segment that lies inside the bounds is walked, cell by
                //cell along the grid.
                double enter = 0.0, leave = 1.0;
                if( !Slab( startX, dx, boxMinX, boxMaxX, ref enter, ref leave ) ) return;
                if( !Slab( startY, dy, boxMinY, boxMaxY, ref enter, ref leave ) ) return;
                if( !Slab( startZ, dz, boxMinZ, boxMaxZ, ref enter, ref leave ) ) return;

                int cx = CellOf( startX + dx * enter, boxMinX, cellX, countX );
                int cy = CellOf( startY + dy * enter, boxMinY, cellY, countY );
                int cz = CellOf( startZ + dz * enter, boxMinZ, cellZ, countZ );

                int stepX = dx > 0.0 ? 1 : dx < 0.0 ? -1 : 0;
                int stepY = dy > 0.0 ? 1 : dy < 0.0 ? -1 : 0;
                int stepZ = dz > 0.0 ? 1 : dz < 0.0 ? -1 : 0;

                // next* hold the parameter where the segment reaches the next cell boundary on
                // each axis, on the same scale as enter and leave. An axis the segment does not
                // move along never comes first.
                double nextX = stepX == 0 ? double.MaxValue : ( Boundary( cx, stepX, boxMinX, cellX ) - startX ) / dx;
                double nextY = stepY == 0 ? double.MaxValue : ( Boundary( cy, stepY, boxMinY, cellY ) - startY ) / dy;
                double nextZ = stepZ == 0 ? double.MaxValue : ( Boundary( cz, stepZ, boxMinZ, cellZ ) - startZ ) / dz;

                // The parameter step from one boundary to the next on each axis.
                double deltaX = stepX == 0 ? double.MaxValue : cellX / Math.Abs( dx );
                double deltaY = stepY == 0 ? double.MaxValue : cellY / Math.Abs( dy );
                double deltaZ = stepZ == 0 ? double.MaxValue : cellZ / Math.Abs( dz );

                // at is where the walk entered the current cell. The walk ends once that passes
                // where the segment leaves the grid box.
                double at = enter;

                while( at <= leave )
                {
                    int cell = cx + countX * ( cy + countY * cz );
                    int first = bucketStart[cell];
                    int after = bucketStart[cell + 1];
                    for( int i = first; i < after; i++ )
                    {
                        int t = bucketTriangle[i];
                        // A triangle listed in several cells is tested once per query.
                        if( stamp[t] == mark ) continue;
                        stamp[t] = mark;

                        double d;
                        if( !Intersect( t, startX, startY, startZ, dx, dy, dz, out d ) ) continue;

                        if( found == parameter.Length )
                        {
                            System.Array.Resize( ref parameter, found * 2 );
                            System.Array.Resize( ref triangle, found * 2 );
                        }
                        parameter[found] = d;
                        triangle[found] = t;
                        found++;
                    }

                    //Step into the next cell across whichever boundary the segment reaches first
                    if( nextX < nextY && nextX < nextZ )
                    {
                        // x is taken only when it is strictly nearer than both other boundaries.
                        // On a tie between y and z, z is taken. Stepping off the grid on any axis
                        // ends the walk.
                        cx += stepX;
                        if( cx < 0 || cx >= countX ) return;
                        at = nextX;
                        nextX += deltaX;
                    }

                    else if( nextY < nextZ ) 
                    {
                        cy += stepY;
                        if( cy < 0 || cy >= countY ) return;
                        at = nextY;
                        nextY += deltaY;
                    }

                    else 
                    {
                        cz += stepZ;
                        if( cz < 0 || cz >= countZ ) return;
                        at = nextZ;
                        nextZ += deltaZ;
                    }
                }
            }

            //Narrow [enter, leave] to where [start + delta * t] lies between [low] and [high].
            //Where [delta] is zero the point cannot move across the slab, so it is inside or it is not.
            private static bool Slab( double start, double delta, double low, double high, ref double enter, ref double leave )
            {
                // A delta within 1e-300 of zero is treated as not moving along this axis.
                if( delta > -1e-300 && delta < 1e-300 )
                {
                    return start >= low && start <= high;
                }

                double inv = 1.0 / delta;
                double t0 = ( low - start ) * inv;
                double t1 = ( high - start ) * inv;
                if( t0 > t1 ) { double swap = t0; t0 = t1; t1 = swap; }

                if( t0 > enter ) enter = t0;
                if( t1 < leave ) leave = t1;
                return enter <= leave;
            }

            //Where the segment leaves this cell on this side
            private static double Boundary( int cell, int step, double origin, double size )
            {
                if( step > 0 ) return origin + ( cell + 1 ) * size;
                if( step < 0 ) return origin + cell * size;
                return double.MaxValue;
            }

            //Where the segment [origin + dir * t], t in [0, 1], crosses triangle [i], if it does
            private bool Intersect( int i, double ox, double oy, double oz, double dx, double dy, double dz, out double parameter )
            {
                parameter = 0;

                double ax = edge1X[i], ay = edge1Y[i], az = edge1Z[i];
                double cx = edge2X[i], cy = edge2Y[i], cz = edge2Z[i];

                double pax = dy * cz - dz * cy;
                double pay = dz * cx - dx * cz;
                double paz = dx * cy - dy * cx;

                double det = ax * pax + ay * pay + az * paz;
                // A determinant this near zero means the segment runs parallel to the triangle's
                // plane, or the triangle has almost no area. No crossing is reported.
                if( det > -0.000000000000001 && det < 0.000000000000001 ) return false;

                double invDet = 1.0 / det;

                double tx = ox - originX[i], ty = oy - originY[i], tz = oz - originZ[i];

                double u = invDet * ( tx * pax + ty * pay + tz * paz );
                if( u < 0.0 || u > 1.0 ) return false;

                double qx = ty * az - tz * ay;
                double qy = tz * ax - tx * az;
                double qz = tx * ay - ty * ax;

                double v = invDet * ( dx * qx + dy * qy + dz * qz );
                if( v < 0.0 || u + v > 1.0 ) return false;

                double t = invDet * ( cx * qx + cy * qy + cz * qz );

                //Outside the segment, allowing for rounding at either end
                if( t < -0.000000001 || t > 1.000000001 ) return false;

                parameter = t;
                return true;
            }

            public int Slice( double ox, double oy, double oz, double nx, double ny, double nz, double minX, double minY, double minZ, double maxX, double maxY, double maxZ, int[] stamp, int mark, ref double[] ends )
            {
                //The plane only ever crosses a triangle where the triangle crosses the box, so the triangles handed on are the ones in the cells the box covers. Each yields at most the two ends of the one slice

                int start_x = CellOf( minX, boxMinX, cellX, countX );
                // Cell ranges are clamped to the grid, and they are only walked once the box is
                // known to overlap it.
                int finish_x = CellOf( maxX, boxMinX, cellX, countX );
                int start_y = CellOf( minY, boxMinY, cellY, countY );
                int finish_y = CellOf( maxY, boxMinY, cellY, countY );
                int start_z = CellOf( minZ, boxMinZ, cellZ, countZ );
                int finish_z = CellOf( maxZ, boxMinZ, cellZ, countZ );

                //A box entirely beyond the mesh leaves the plane nothing to cross
                if( maxX < boxMinX || minX > boxMaxX ) return 0;
                if( maxY < boxMinY || minY > boxMaxY ) return 0;
                if( maxZ < boxMinZ || minZ > boxMaxZ ) return 0;

                int kept = 0;
                double[] ax = new double[] { 0, 0, 0 };
                double[] ay = new double[] { 0, 0, 0 };
                double[] az = new double[] { 0, 0, 0 };
                double[] signed = new double[3];

                for( int cz = start_z; cz <= finish_z; cz++ )
                {
                    for( int cy = start_y; cy <= finish_y; cy++ )
                    {
                        for( int cx = start_x; cx <= finish_x; cx++ )
                        {
                            int cell = cx + countX * ( cy + countY * cz );
                            int first = bucketStart[cell], after = bucketStart[cell + 1];

                            for( int i = first; i < after; i++ )
                            {
                                int t = bucketTriangle[i];
                                if( stamp[t] == mark ) continue;
                                stamp[t] = mark;

                                ax[0] = originX[t]; ay[0] = originY[t]; az[0] = originZ[t];
                                ax[1] = ax[0] + edge1X[t]; ay[1] = ay[0] + edge1Y[t]; az[1] = az[0] + edge1Z[t];
                                ax[2] = ax[0] + edge2X[t]; ay[2] = ay[0] + edge2Y[t]; az[2] = az[0] + edge2Z[t];

                                bool positive = false, negative = false;
                                for( int v = 0; v < 3; v++ )
                                {
                                    signed[v] = ( ax[v] - ox ) * nx + ( ay[v] - oy ) * ny + ( az[v] - oz ) * nz;
                                    if( signed[v] > 0.0 ) positive = true; else if( signed[v] < 0.0 ) negative = true;
                                }

                                //The triangle must have corners on both sides of the plane
                                if( !positive || !negative ) continue;

                                //Walking the triangle's three edges, and wherever one is
                                //crossed, or touched at a vertex
                                int found = 0;
                                double ex = 0, ey = 0, ez = 0, dx = 0, dy = 0, dz = 0;
                                for( int e = 0; e < 3 && found < 2; e++ )
                                {
                                    int next = e + 1 == 3 ? 0 : e + 1;
                                    double s0 = signed[e], s1 = signed[next];
                                    //A corner on the plane is taken once, as the start of its next edge
                                    if( s1 == 0.0 ) continue;

                                    // An edge with both ends strictly on one side has no crossing.
                                    // With signs (+, 0, -), the first edge ends on the plane and
                                    // is skipped, the second starts there and gives the corner at
                                    // 0, and the third gives its crossing, so the corner is taken
                                    // once.
                                    if( s0 > 0.0 == s1 > 0.0 && s0 != 0.0 && s1 != 0.0 ) continue;

                                    double at = s0 / ( s0 - s1 );
                                    if( at < 0.0 || at > 1.0 ) continue;

                                    double px = ax[e] + ( ax[next] - ax[e] ) * at;
                                    double py = ay[e] + ( ay[next] - ay[e] ) * at;
                                    double pz = az[e] + ( az[next] - az[e] ) * at;

                                    if( found == 0 ) { ex = px; ey = py; ez = pz; found = 1; }
                                    else { dx = px; dy = py; dz = pz; found = 2; }
                                }

                                if( found < 2 ) continue;

                                if( kept * 6 + 6 > ends.Length ) System.Array.Resize( ref ends, ends.Length * 2 );
                                int slot = kept * 6;
                                ends[slot + 0] = ex; ends[slot + 1] = ey; ends[slot + 2] = ez;
                                ends[slot + 3] = dx; ends[slot + 4] = dy; ends[slot + 5] = dz;
                                kept++;
                            }
                        }
                    }
                }

                return kept;
            }

            private Shell( Mesh polysurface, double tolerance, Point3d origin )
            {
                Source = polysurface;

                int faces = polysurface.Faces.Count;
                // There is room for two triangles per face, because a quad is split along its A to
                // C diagonal. Max keeps the arrays from being empty.
                int room = Math.Max( 1, faces * 2 );
                originX = new double[room]; originY = new double[room]; originZ = new double[room];
                edge1X = new double[room]; edge1Y = new double[room]; edge1Z = new double[room];
                edge2X = new double[room]; edge2Y = new double[room]; edge2Z = new double[room];

                TriangleCount = 0;
                for( int f = 0; f < faces; f++ )
                {
                    MeshFace face = polysurface.Faces[f];
                    Add( polysurface, face.A, face.B, face.C, origin );
                    if( face.IsQuad ) Add( polysurface, face.A, face.C, face.D, origin );
                }

                BuildGrid( tolerance );
            }

            private void Add( Mesh polysurface, int a, int b, int c, Point3d origin )
            {
                Point3f pa = polysurface.Vertices[a], pb = polysurface.Vertices[b], pc = polysurface.Vertices[c];

                int i = TriangleCount;
                originX[i] = pa.X - origin.X; originY[i] = pa.Y - origin.Y; originZ[i] = pa.Z - origin.Z;
                edge1X[i] = pb.X - pa.X; edge1Y[i] = pb.Y - pa.Y; edge1Z[i] = pb.Z - pa.Z;
                edge2X[i] = pc.X - pa.X; edge2Y[i] = pc.Y - pa.Y; edge2Z[i] = pc.Z - pa.Z;
                TriangleCount++;
            }

            private void BuildGrid( double tolerance )
            {
                boxMinX = boxMinY = boxMinZ = double.MaxValue;
                boxMaxX = boxMaxY = boxMaxZ = double.MinValue;

                for( int i = 0; i < TriangleCount; i++ )
                {
                    double x0 = originX[i], y0 = originY[i], z0 = originZ[i];
                    double x1 = x0 + edge1X[i], y1 = y0 + edge1Y[i], z1 = z0 + edge1Z[i];
                    double x2 = x0 + edge2X[i], y2 = y0 + edge2Y[i], z2 = z0 + edge2Z[i];

                    boxMinX = Math.Min( boxMinX, Math.Min( x0, Math.Min( x1, x2 ) ) );
                    boxMinY = Math.Min( boxMinY, Math.Min( y0, Math.Min( y1, y2 ) ) );
                    boxMinZ = Math.Min( boxMinZ, Math.Min( z0, Math.Min( z1, z2 ) ) );
                    boxMaxX = Math.Max( boxMaxX, Math.Max( x0, Math.Max( x1, x2 ) ) );
                    boxMaxY = Math.Max( boxMaxY, Math.Max( y0, Math.Max( y1, y2 ) ) );
                    boxMaxZ = Math.Max( boxMaxZ, Math.Max( z0, Math.Max( z1, z2 ) ) );
                }

                // The box is padded so that a flat mesh still has volume and cells of non-zero
                // size. A planar mesh at tolerance 0.001 gets a depth of 0.002.
                double pad = Math.Max( tolerance, 0.000000001 );
                boxMinX -= pad; boxMinY -= pad; boxMinZ -= pad;
                boxMaxX += pad; boxMaxY += pad; boxMaxZ += pad;

                double rangeX = boxMaxX - boxMinX, rangeY = boxMaxY - boxMinY, rangeZ = boxMaxZ - boxMinZ;

                //Sized for roughly one cell per triangle
                double volume = rangeX * rangeY * rangeZ;
                // A 10 × 10 × 10 box over 1000 triangles gives a size of 1 and a 10 × 10 × 10
                // grid, before counts are held between 1 and 128.
                double size = Math.Pow( Math.Max( volume, 1e-30 ) / Math.Max( 1, TriangleCount ), 1.0 / 3.0 );

                countX = Clamp( (int)( rangeX / size ) );
                countY = Clamp( (int)( rangeY / size ) );
                countZ = Clamp( (int)( rangeZ / size ) );
                // Cell sizes divide each range exactly, so the cells cover the padded box with
                // nothing left over.
                cellX = rangeX / countX; cellY = rangeY / countY; cellZ = rangeZ / countZ;

                int cells = countX * countY * countZ;

                //Two passes - count first, then fill a single shared array - rather than a list per cell

                int[] count = new int[cells + 1];

                for( int pass = 0; pass < 2; pass++ )
                {
                    if( pass == 1 )
                    {
                        bucketStart = new int[cells + 1];
                        int running = 0;
                        for( int c = 0; c < cells; c++ )
                        {
                            bucketStart[c] = running;
                            running += count[c];
                        }
                        // The extra entry holds the total, so bucketStart[c + 1] ends the list of
                        // every cell, the last one included.
                        bucketStart[cells] = running;
                        bucketTriangle = new int[running];
                        System.Array.Clear( count, 0, count.Length );
                    }

                    for( int i = 0; i < TriangleCount; i++ )
                    {
                        double x0 = originX[i], y0 = originY[i], z0 = originZ[i];
                        double x1 = x0 + edge1X[i], y1 = y0 + edge1Y[i], z1 = z0 + edge1Z[i];
                        double x2 = x0 + edge2X[i], y2 = y0 + edge2Y[i], z2 = z0 + edge2Z[i];

                        // A triangle goes into every cell its bounding box touches, so it can be
                        // listed more than once. That is why every query stamps triangles.
                        int minX = CellOf( Math.Min( x0, Math.Min( x1, x2 ) ), boxMinX, cellX, countX );
                        int maxX = CellOf( Math.Max( x0, Math.Max( x1, x2 ) ), boxMinX, cellX, countX );
                        int minY = CellOf( Math.Min( y0, Math.Min( y1, y2 ) ), boxMinY, cellY, countY );
                        int maxY = CellOf( Math.Max( y0, Math.Max( y1, y2 ) ), boxMinY, cellY, countY );
                        int minZ = CellOf( Math.Min( z0, Math.Min( z1, z2 ) ), boxMinZ, cellZ, countZ );
                        int maxZ = CellOf( Math.Max( z0, Math.Max( z1, z2 ) ), boxMinZ, cellZ, countZ );

                        for( int cz = minZ; cz <= maxZ; cz++ )
                            for( int cy = minY; cy <= maxY; cy++ )
                                for( int cx = minX; cx <= maxX; cx++ )
                                {
                                    int cell = cx + countX * ( cy + countY * cz );
                                    if( pass == 0 ) count[cell]++;
                                    else bucketTriangle[bucketStart[cell] + count[cell]++] = i;
                                }
                    }
                }
            }

            private static int Clamp( int value ) => value < 1 ? 1 : value > 128 ? 128 : value;

            //Where [value] lies, along an axis of [count] cells from [origin], clamped to
            //those cells.
            private static int CellOf( double value, double origin, double size, int count )
            {
                double t = ( value - origin ) / size;
                // Values outside the box fall into the edge cells, and a value on the upper face
                // maps to the last cell.
                if( t <= 0.0 ) return 0;
                if( t >= count ) return count - 1;
                return (int)t;
            }

        }

        //The hard curves as polylines, and their crossings with a wall. A crossing is
        //returned as which segment crossed and how far along it, so that the curves can be
        //split there afterwards rather than matched with a tolerance.
        public sealed class Rails
        {
            //The curves as given, for splitting
            private readonly System.Collections.Generic.List<Polyline> shapes;

            public int Count { get; private set; }

            public static Rails Build( System.Collections.Generic.List<Curve> curves, double tolerance, Point3d origin )
            {
                if( curves == null || curves.Count == 0 ) return null;

                System.Collections.Generic.List<Polyline> shapes = new System.Collections.Generic.List<Polyline>();
                foreach( Curve curve in curves )
                {
                    if( curve == null ) continue;

                    Polyline polyline;
                    if( !curve.TryGetPolyline( out polyline ) || polyline == null )
                    {
                        double length = curve.GetBoundingBox( false ).Diagonal.Length;
                        // A curve that is not already a polyline is divided into about one segment
                        // per fifty tolerances of its box diagonal, held between 16 and 2048. A
                        // 10-unit diagonal at tolerance 0.001 gives 200 segments. The negated test
                        // also sends NaN to 16.
                        double wanted = length / System.Math.Max( tolerance * 50.0, 0.000000000001 );
                        int segments;
                        if( !( wanted > 16 ) ) segments = 16;
                        else if( wanted >= 2048 ) segments = 2048;
                        else segments = (int)wanted;
                        
                        Point3d[] points;
                        // With the ends included, this gives segments + 1 points.
                        curve.DivideByCount( segments, true, out points );
                        if( points == null || points.Length < 2 ) continue;
                        polyline = new Polyline( points );
                    }
                    if( polyline.Count >= 2 ) shapes.Add( polyline );
                }

                return shapes.Count == 0 ? null : new Rails( shapes, origin );
            }

            //Every segment as a flat point pair in the mesh's frame, with its bounds, the curve
            //it belongs to and its index within that curve
            private readonly double[] ax, ay, az, bx, by, bz;
            private readonly double[] loX, loY, loZ, hiX, hiY, hiZ;
            private readonly int[] owner, within;

            private Rails( System.Collections.Generic.List<Polyline> shapes, Point3d origin )
            {
                this.shapes = shapes;

                int total = 0;
                for( int i = 0; i < shapes.Count ; i++ ) total += shapes[i].Count - 1;
                Count = total;

                ax = new double[Count]; ay = new double[Count]; az = new double[Count];
                bx = new double[Count]; by = new double[Count]; bz = new double[Count];
                loX = new double[Count]; loY = new double[Count]; loZ = new double[Count];
                hiX = new double[Count]; hiY = new double[Count]; hiZ = new double[Count];
                owner = new int[Count]; within = new int[Count];

                int slot = 0;
                for( int s = 0; s < shapes.Count; s++ )
                {
                    Polyline line = shapes[s];
                    for( int i = 0; i + 1 < line.Count; i++ )
                    {
                        Point3d a = line[i], b = line[i + 1];
                        ax[slot] = a.X - origin.X; ay[slot] = a.Y - origin.Y; az[slot] = a.Z - origin.Z;
                        bx[slot] = b.X - origin.X; by[slot] = b.Y - origin.Y; bz[slot] = b.Z - origin.Z;
                        loX[slot] = Math.Min( ax[slot], bx[slot] ); hiX[slot] = Math.Max( ax[slot], bx[slot] );
                        loY[slot] = Math.Min( ay[slot], by[slot] ); hiY[slot] = Math.Max( ay[slot], by[slot] );
                        loZ[slot] = Math.Min( az[slot], bz[slot] ); hiZ[slot] = Math.Max( az[slot], bz[slot] );
                        owner[slot] = s; within[slot] = i; slot++;
                    }
                }
            }

            //Every place a segment within the box crosses the plane through (ox,oy,oz) with
            //normal (nx,ny,nz): the point, which segment, and how far along it.
            public int Cross( double ox, double oy, double oz, double nx, double ny, double nz, double minX, double minY, double minZ, double maxX, double maxY, double maxZ, ref double[] px, ref double[] py, ref double[] pz, ref int[] which, ref double[] along )
            {
                int count = 0;

                for( int i = 0; i < Count; i++ )
                {
                    if( hiX[i] < minX || loX[i] > maxX ) continue;
                    if( hiY[i] < minY || loY[i] > maxY ) continue;
                    if( hiZ[i] < minZ || loZ[i] > maxZ ) continue;

                    //The two ends must lie on different sides of the plane
                    double s0 = ( ax[i] - ox ) * nx + ( ay[i] - oy ) * ny + ( az[i] - oz ) * nz;
                    double s1 = ( bx[i] - ox ) * nx + ( by[i] - oy ) * ny + ( bz[i] - oz ) * nz;
                    // An end exactly on the plane counts as being on the non-positive side. Past
                    // this test the signs differ, so s0 - s1 is never zero and at lies in [0, 1].
                    if( s0 > 0.0 == s1 > 0.0 ) continue;

                    double at = s0 / ( s0 - s1 );

                    if( count == px.Length )
                    {
                        System.Array.Resize( ref px, count * 2 ); System.Array.Resize( ref py, count * 2 ); System.Array.Resize( ref pz, count * 2 );
                        System.Array.Resize( ref which, count * 2 ); System.Array.Resize( ref along, count * 2 );
                    }

                    px[count] = ax[i] + ( bx[i] - ax[i] ) * at;
                    py[count] = ay[i] + ( by[i] - ay[i] ) * at;
                    pz[count] = az[i] + ( bz[i] - az[i] ) * at;
                    which[count] = i;
                    along[count] = at;
                    count++;
                }

                return count;
            }

            //The hard curves split at every crossing found, one polyline per stretch between
            //crossings; points closer than [weld] are not repeated.
            public System.Collections.Generic.List<Polyline> Split( System.Collections.Generic.List<int> which, System.Collections.Generic.List<double> along, double weld )
            {
                System.Collections.Generic.List<Polyline> results = new System.Collections.Generic.List<Polyline>();

                //Where in its curve each crossing fell, grouped by the curve it belongs to
                System.Collections.Generic.List<double>[] divisions = new System.Collections.Generic.List<double>[shapes.Count];
                for( int i = 0; i < which.Count; i++ )
                {
                    int slot = which[i];
                    int curve = owner[slot];
                    if( divisions[curve] == null ) divisions[curve] = new System.Collections.Generic.List<double>();
                    // The segment index plus the fraction along it gives one number that sorts
                    // along the whole curve. A crossing 0.25 of the way along segment 3 is 3.25.
                    divisions[curve].Add( within[slot] + along[i] );
                }

                for( int s = 0; s < shapes.Count; s++ )
                {
                    Polyline line = shapes[s];
                    System.Collections.Generic.List<double> ats = divisions[s];

                    //A curve no wall crossed, is returned as it was given
                    if( ats == null || ats.Count == 0 )
                    {
                        results.Add( line );
                        continue;
                    }

                    // Sorted, the crossings of each segment come in order, and the while loop
                    // below consumes exactly those below e + 1.
                    ats.Sort();
                    Polyline piece = new Polyline();
                    piece.Add( line[0] );

                    int next = 0;
                    for( int e = 0; e + 1 < line.Count; e++ )
                    {
                        Point3d a = line[e], b = line[e + 1];
                        while( next < ats.Count && ats[next] < e + 1 )
                        {
                            double part = ats[next] - e;
                            next++;
                            if( part < 0.0 ) part = 0.0; else if( part > 1.0 ) part = 1.0;

                            Point3d cut = new Point3d( a.X + ( b.X - a.X ) * part, a.Y + ( b.Y - a.Y ) * part, a.Z + ( b.Z - a.Z ) * part );
                            // A crossing found by both cells that share a wall lands on the same
                            // point. It is within weld of the piece's last point, so the piece
                            // stays at one point and is not emitted twice.
                            if( piece[piece.Count - 1].DistanceTo( cut ) > weld ) piece.Add( cut );

                            //A crossing at a point of the edge is not a piece with nothing in it
                            if( piece.Count >= 2 )
                            {
                                results.Add( piece );
                                piece = new Polyline();
                                piece.Add( cut );
                            }
                        }

                        if( piece[piece.Count - 1].DistanceTo( b ) > weld ) piece.Add( b );
                    }

                    if( piece.Count >= 2 ) results.Add( piece );
                }

                return results;
            }
        }

        //The seeds binned on a regular grid, as a linked list per cell.
        private sealed class Grid
        {
            public readonly int[] Head, Next;
            public readonly int CountX, CountY, CountZ, MaximumRing;
            public readonly double Size;
            private readonly double scaleX, scaleY, scaleZ;

            public Grid( double[] x, double[] y, double[] z, int count, double lengthX, double lengthY, double lengthZ )
            {
                //About two seeds per cell
                double volume = lengthX * lengthY * lengthZ;
                // count / 2 is integer division, and Max keeps a single seed from dividing by
                // zero. 1000 seeds in a 10 × 10 × 10 box give cells of volume 2, a Size of about
                // 1.26, and 7 cells per axis.
                Size = Math.Pow( volume / Math.Max( 1, count / 2 ), 1.0 / 3.0 );
                if( Size <= 0.0 ) Size = Math.Max( lengthX, Math.Max( lengthY, lengthZ ) );

                CountX = Clamp( (int)( lengthX / Size ) );
                CountY = Clamp( (int)( lengthY / Size ) );
                CountZ = Clamp( (int)( lengthZ / Size ) );
                // From any cell, a ring this many cells out reaches past every edge of the grid.
                MaximumRing = Math.Max( CountX, Math.Max( CountY, CountZ ) );

                // The scales are cells per unit length. AxisCell maps 0 to length onto cells 0 to
                // count - 1 and clamps anything outside.
                scaleX = CountX / lengthX;
                scaleY = CountY / lengthY;
                scaleZ = CountZ / lengthZ;

                Head = new int[CountX * CountY * CountZ];
                for( int i = 0; i < Head.Length; i++ ) Head[i] = -1;

                Next = new int[count];
                for( int i = 0 ; i < count ; i++ )
                {
                    int cell = AxisCell( x[i], 0 ) + CountX * ( AxisCell( y[i], 1 ) + CountY * AxisCell( z[i], 2 ) );
                    // Seeds are pushed on the front of their cell's list, so each list runs in
                    // falling seed order and ends at -1.
                    Next[i] = Head[cell];
                    Head[cell] = i;
                }
            }

            private static int Clamp( int value ) => value < 1 ? 1 : value > 256 ? 256 : value;

            public int AxisCell( double value, int axis )
            {
                int count = axis == 0 ? CountX : axis == 1 ? CountY : CountZ;
                double scale = axis == 0 ? scaleX : axis == 1 ? scaleY : scaleZ;
                double t = value * scale;
                if( t <= 0.0 ) return 0;
                if( t >= count ) return count - 1;
                return (int)t;
            }
        }

        //One cell being carved from the box, kept between cells so that building one does
        //not cost a set of arrays of its own.
        public sealed class Workspace
        {
            private double[] vertexX = new double[64];
            private double[] vertexY = new double[64];
            private double[] vertexZ = new double[64];

            private int[] faceStart = new int[32];
            private int[] faceLength = new int[32];
            private int[] faceNeighbour = new int[32];
            private int[] faceVertex = new int[256];

            private double[] nextVertexX = new double[64];
            private double[] nextVertexY = new double[64];
            private double[] nextVertexZ = new double[64];

            private int[] nextFaceStart = new int[32];
            private int[] nextFaceLength = new int[32];
            private int[] nextFaceNeighbour = new int[32];
            private int[] nextFaceVertex = new int[256];

            private double[] side = new double[64];
            private int[] map = new int[64];
            private int[] cut = new int[64];
            private double[] angle = new double[64];

            //Open-addressed table of the crossings made by the current cut
            private const int HashSize = 1024;
            private const int HashMask = 1023;
            private readonly int[] hashA = new int[HashSize];
            private readonly int[] hashB = new int[HashSize];
            private readonly int[] hashValue = new int[HashSize];
            private readonly int[] hashStamp = new int[HashSize];

            //The neighbour of a face of the starting box
            private const int BoxFace = -1;

            private int vertexCount, faceCount, faceVertexCount;
            private int nextVertexCount, nextFaceCount, nextFaceVertexCount;
            private int cutCount;
            private int stamp;

            //Vertices no farther than this in front of a cutting plane are kept
            private double tolerance;

            public int VertexCount => vertexCount;
            public int FaceCount => faceCount;

            public int FaceStart( int f ) => faceStart[f];
            public int FaceLength( int f ) => faceLength[f];
            public int FaceVertex( int i ) => faceVertex[i];
            public double VertexX( int i ) => vertexX[i];
            public double VertexY( int i ) => vertexY[i];
            public double VertexZ( int i ) => vertexZ[i];

            //Back to being the box the field is boxed in - what every one of its cells starts as
            public void Reset( double lengthX, double lengthY, double lengthZ )
            {
                // The tolerance is 1e-13 of the box's longest side: a side of 100 gives 1e-11.
                tolerance = Math.Max( lengthX, Math.Max( lengthY, lengthZ ) ) * 0.0000000000001;

                vertexCount = 0; faceCount = 0; faceVertexCount = 0;

                AddVertex( 0, 0, 0 );
                AddVertex( lengthX, 0, 0 );
                AddVertex( lengthX, lengthY, 0 );
                AddVertex( 0, lengthY, 0 );
                AddVertex( 0, 0, lengthZ );
                AddVertex( lengthX, 0, lengthZ );
                AddVertex( lengthX, lengthY, lengthZ );
                AddVertex( 0, lengthY, lengthZ );

                //The faces of the box, wound to face outward
                AddFace( 0, 3, 2, 1 );
                AddFace( 4, 5, 6, 7 );
                AddFace( 0, 1, 5, 4 );
                AddFace( 2, 3, 7, 6 );
                AddFace( 1, 2, 6, 5 );
                AddFace( 0, 4, 7, 3 );


                void AddVertex( double x, double y, double z )
                {
                    if( vertexCount == vertexX.Length )
                    {
                        int count = vertexCount * 2;
                        System.Array.Resize( ref vertexX, count );
                        System.Array.Resize( ref vertexY, count );
                        System.Array.Resize( ref vertexZ, count );
                        System.Array.Resize( ref side, count );
                        System.Array.Resize( ref map, count );
                    }
                    vertexX[vertexCount] = x; vertexY[vertexCount] = y; vertexZ[vertexCount] = z;
                    vertexCount++;
                }

                //A face as four indexes into the cell's vertex list.
                void AddFace( int a, int b, int c, int d )
                {
                    faceStart[faceCount] = faceVertexCount;
                    faceLength[faceCount] = 4;
                    // Faces of the starting box have no neighbour seed.
                    faceNeighbour[faceCount] = BoxFace;
                    faceCount++;
                    faceVertex[faceVertexCount++] = a; faceVertex[faceVertexCount++] = b;
                    faceVertex[faceVertexCount++] = c; faceVertex[faceVertexCount++] = d;
                }
            }

            //How far the cell can still reach - every face of what is left lies within this of
            //its seed, which is the other half of the search for an early finish.
            public double MaximumRadiusSquared( double sx, double sy, double sz )
            {
                // The cell is convex, so the sphere about the seed through its farthest vertex
                // holds all of it.
                double extent = 0.0;
                for( int i = 0; i < vertexCount; i++ )
                {
                    double x = vertexX[i] - sx, y = vertexY[i] - sy, z = vertexZ[i] - sz;
                    double d = x * x + y * y + z * z;
                    if( d > extent ) extent = d;
                }
                return extent;
            }

            //Cut what is left of the cell down to the side of the plane through (mx,my,mz)
            //that the normal (dx,dy,dz) points away from, and cap the cell where it was cut.
            public void Clip( double mx, double my, double mz, double dx, double dy, double dz, int neighbour )
            {
                //Distance of each current vertex from the plane, positive on the side that
                //is cut away.
                bool anyCutAway = false, anyKept = false;
                for( int i = 0; i < vertexCount; i++ )
                {
                    side[i] = ( vertexX[i] - mx ) * dx + ( vertexY[i] - my ) * dy + ( vertexZ[i] - mz ) * dz;
                    // A vertex within the tolerance in front of the plane counts as kept, so a
                    // vertex already lying on the plane is not split off as a sliver.
                    if( side[i] > tolerance ) anyCutAway = true;
                    else anyKept = true;
                }

                //The plane misses the cell
                if( !anyCutAway || !anyKept ) return;

                nextVertexCount = 0;
                for( int i = 0; i < vertexCount; i++ )
                {
                    // map takes an old vertex index to its index after the cut, or -1 when the
                    // vertex is dropped.
                    if( side[i] > tolerance ) map[i] = -1;
                    else
                    {
                        map[i] = nextVertexCount;
                        EnsureNextVertex();
                        nextVertexX[nextVertexCount] = vertexX[i];
                        nextVertexY[nextVertexCount] = vertexY[i];
                        nextVertexZ[nextVertexCount] = vertexZ[i];
                        nextVertexCount++;
                    }
                }

                //Crossings shared between the faces either side of an edge have to come out
                //as the one vertex between them. They are found by marking each crossing as it
                //is made rather than scanning for it, and stamping marks rather than clearing
                //them between cuts.
                stamp++;
                // A stamp of zero would match every slot never written. On wrapping round, the
                // table is cleared and counting starts again at one.
                if( stamp == 0 ) { System.Array.Clear( hashStamp, 0, HashSize ); stamp = 1; }
                cutCount = 0;

                nextFaceCount = 0;
                nextFaceVertexCount = 0;

                for( int f = 0; f < faceCount; f++ )
                {
                    int start = faceStart[f], length = faceLength[f];
                    int mark = nextFaceVertexCount;

                    for( int i = 0; i < length; i++ )
                    {
                        int a = faceVertex[start + i];
                        int b = faceVertex[start + ( i + 1 == length ? 0 : i + 1 )];
                        bool outA = side[a] <= tolerance, outB = side[b] <= tolerance;

                        // Each face is clipped on its own. A kept corner is written, then the
                        // crossing wherever the edge passes between the kept and cut sides.
                        if( outA ) AppendFaceVertex( map[a] );
                        if( outA != outB ) AppendFaceVertex( CutVertex( a, b ) );
                    }

                    int kept = nextFaceVertexCount - mark;

                    //Fewer than three points left is no face; its vertices are overwritten by
                    //the next face.
                    if( kept < 3 )
                    {
                        nextFaceVertexCount = mark;
                        continue;
                    }

                    EnsureNextFace();
                    nextFaceStart[nextFaceCount] = mark;
                    nextFaceLength[nextFaceCount] = kept;
                    nextFaceNeighbour[nextFaceCount] = faceNeighbour[f];
                    nextFaceCount++;
                }

                // The cap goes in after every old face, since it is built from the crossings
                // CutVertex gathered while those faces were clipped.
                AddCapFace( dx, dy, dz, neighbour );
                SwapBuffers();
            }

            //Join up the crossings made on the last cut, ordered by angle around their centre
            //in the cutting plane, and put a face over the lot.
            private void AddCapFace( double dx, double dy, double dz, int neighbour )
            {
                if( cutCount < 3 ) return;

                double cx = 0, cy = 0, cz = 0;
                for( int i = 0; i < cutCount; i++ )
                {
                    cx += nextVertexX[cut[i]]; cy += nextVertexY[cut[i]]; cz += nextVertexZ[cut[i]];
                }
                cx /= cutCount; cy /= cutCount; cz /= cutCount;

                double length = Math.Sqrt( dx * dx + dy * dy + dz * dz );
                if( length <= 0.0 ) return;
                dx /= length; dy /= length; dz /= length;

                //Two axes in the plane, to read the angle of each crossing around the normal
                double ax = Math.Abs( dx ) < 0.9 ? 1 : 0, ay = Math.Abs( dx ) < 0.9 ? 0 : 1;
                double along = ax * dx + ay * dy;
                double ux = ax - dx * along, uy = ay - dy * along, uz = -dz * along;
                double ulength = Math.Sqrt( ux * ux + uy * uy + uz * uz );
                if( ulength <= 0.0 ) return;
                ux /= ulength; uy /= ulength; uz /= ulength;

                double vx = dy * uz - dz * uy, vy = dz * ux - dx * uz, vz = dx * uy - dy * ux;

                //Insertion sort by angle
                for( int i = 0; i < cutCount; i++ )
                {
                    // The cut through a convex cell is a convex polygon. Ordering its corners by
                    // angle about their centre therefore gives them in order round its boundary.
                    double rx = nextVertexX[cut[i]] - cx, ry = nextVertexY[cut[i]] - cy, rz = nextVertexZ[cut[i]] - cz;
                    angle[i] = Math.Atan2( rx * vx + ry * vy + rz * vz, rx * ux + ry * uy + rz * uz );
                }
                for( int i = 1; i < cutCount; i++ )
                {
                    double value = angle[i];
                    int point = cut[i];
                    int j = i - 1;
                    while( j >= 0 && angle[j] > value ) { angle[j + 1] = angle[j]; cut[j + 1] = cut[j]; j--; }
                    angle[j + 1] = value; cut[j + 1] = point;
                }

                // The cap is sorted by rising angle from u towards v = d × u, which runs
                // counter-clockwise about d. d points to the side that was cut away, so the cap
                // comes out wound to face outward, like the faces of the starting box.
                EnsureNextFace();
                nextFaceStart[nextFaceCount] = nextFaceVertexCount;
                nextFaceLength[nextFaceCount] = cutCount;
                nextFaceNeighbour[nextFaceCount] = neighbour;
                nextFaceCount++;
                for( int i = 0; i < cutCount; i++ ) AppendFaceVertex( cut[i] );
            }

            //The crossing between two vertices, made once and marked - marking it is what
            //lets the faces either side find it again rather than re-measure it, and in the
            //same slot however the pair is ordered.
            private int CutVertex( int a, int b )
            {
                // Ordering the pair makes a to b and b to a land on the same slot. The two faces
                // either side of an edge walk it in opposite directions.
                int low = a < b ? a : b, high = a < b ? b : a;
                int slot = ( low * 73856093 ^ high * 19349663 ) & HashMask;

                for( int probe = 0; probe < HashSize; probe++ )
                {
                    if( hashStamp[slot] != stamp ) break;
                    if( hashA[slot] == low && hashB[slot] == high ) return hashValue[slot];
                    slot = ( slot + 1 ) & HashMask;
                }

                // One side value is above the tolerance and the other is not, so the denominator
                // is never zero. The point is the same whichever way round the pair is met, and
                // the stored index then serves both faces.
                double t = side[a] / ( side[a] - side[b] );

                EnsureNextVertex();
                int index = nextVertexCount;
                nextVertexX[index] = vertexX[a] + ( vertexX[b] - vertexX[a] ) * t;
                nextVertexY[index] = vertexY[a] + ( vertexY[b] - vertexY[a] ) * t;
                nextVertexZ[index] = vertexZ[a] + ( vertexZ[b] - vertexZ[a] ) * t;
                nextVertexCount++;

                hashStamp[slot] = stamp;
                hashA[slot] = low; hashB[slot] = high; hashValue[slot] = index;

                if( cutCount == cut.Length ) 
                {
                    System.Array.Resize( ref cut, cutCount * 2 );
                    System.Array.Resize( ref angle, cutCount * 2 );
                }
                // Only new crossings join cut, so the cap lists each of them once.
                cut[cutCount++] = index;
                return index;
            }

            private void EnsureNextVertex()
            {
                if( nextVertexCount < nextVertexX.Length ) return;
                int count = nextVertexX.Length * 2;
                System.Array.Resize( ref nextVertexX, count );
                System.Array.Resize( ref nextVertexY, count );
                System.Array.Resize( ref nextVertexZ, count );
            }

            private void EnsureNextFace()
            {
                if( nextFaceCount < nextFaceStart.Length ) return;
                int count = nextFaceStart.Length * 2;
                System.Array.Resize( ref nextFaceStart, count );
                System.Array.Resize( ref nextFaceLength, count );
                System.Array.Resize( ref nextFaceNeighbour, count );
            }

            private void AppendFaceVertex( int index )
            {
                if( nextFaceVertexCount == nextFaceVertex.Length ) System.Array.Resize( ref nextFaceVertex, nextFaceVertexCount * 2 );
                nextFaceVertex[nextFaceVertexCount++] = index;
            }

            private void SwapBuffers()
            {
                double[] sx = vertexX; vertexX = nextVertexX; nextVertexX = sx;
                double[] sy = vertexY; vertexY = nextVertexY; nextVertexY = sy;
                double[] sz = vertexZ; vertexZ = nextVertexZ; nextVertexZ = sz;
                vertexCount = nextVertexCount;

                int[] ss = faceStart; faceStart = nextFaceStart; nextFaceStart = ss;
                int[] sl = faceLength; faceLength = nextFaceLength; nextFaceLength = sl;
                int[] sn = faceNeighbour; faceNeighbour = nextFaceNeighbour; nextFaceNeighbour = sn;
                int[] sv = faceVertex; faceVertex = nextFaceVertex; nextFaceVertex = sv;
                faceCount = nextFaceCount;
                faceVertexCount = nextFaceVertexCount;

                // side and map must cover every vertex for the next Clip. Vertices made by cuts
                // only grew the next* arrays.
                if( side.Length < vertexCount )
                {
                    System.Array.Resize( ref side, vertexCount );
                    System.Array.Resize( ref map, vertexCount );
                }
            }
        }
    }
}
