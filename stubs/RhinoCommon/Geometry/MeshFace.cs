// Stand-in for RhinoCommon's MeshFace: a triangle (C == D) or quad of vertex indices.
namespace Rhino.Geometry
{
    public partial struct MeshFace : IEquatable<MeshFace>
    {
        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        public static MeshFace Unset => new MeshFace(-1, -1, -1, -1);
        /// <summary>
        /// Any corner other than 0, 1 or 2 reads or writes D here, whereas RhinoCommon's MeshFace
        /// indexer throws IndexOutOfRangeException for an index outside 0 to 3.
        /// </summary>
        public int this[int corner] { get => corner switch { 0 => A, 1 => B, 2 => C, _ => D }; set { switch (corner) { case 0: A = value; break; case 1: B = value; break; case 2: C = value; break; default: D = value; break; } } }
        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;
        public bool IsValid() => A >= 0 && B >= 0 && C >= 0 && D >= 0 && A != B && B != C && A != C && (C == D || (D != A && D != B));
        public bool IsValid(int vertexCount) => IsValid() && A < vertexCount && B < vertexCount && C < vertexCount && D < vertexCount;
        public void Set(int a, int b, int c) { A = a; B = b; C = c; D = c; }
        public void Set(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public MeshFace Flip() => IsQuad ? new MeshFace(A, D, C, B) : new MeshFace(A, C, B);
        public static bool operator ==(MeshFace x, MeshFace y) => x.A == y.A && x.B == y.B && x.C == y.C && x.D == y.D;
        public static bool operator !=(MeshFace x, MeshFace y) => !(x == y);
        public bool Equals(MeshFace other) => this == other;
        public override bool Equals(object obj) => obj is MeshFace f && this == f;
        public override int GetHashCode() => HashCode.Combine(A, B, C, D);
        public override string ToString() => IsQuad ? $"Q({A}, {B}, {C}, {D})" : $"T({A}, {B}, {C})";
    }
}
