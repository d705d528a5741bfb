// Stand-in for the game's .NET script host, not the real thing: the vector maths the GarriBex mod uses.
using System;

namespace GTA.Math
{
    public struct Vector3
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Vector3 Zero => new Vector3(0f, 0f, 0f);
        public float Length() => (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);
        internal float LengthSquared() => X * X + Y * Y + Z * Z;
        internal Vector3 Normalized { get { float l = Length(); return l > 0f ? this / l : Zero; } }
        public void Normalize() { this = Normalized; }
        public static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        internal static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.X, -a.Y, -a.Z);
        public static Vector3 operator *(Vector3 a, float s) => new Vector3(a.X * s, a.Y * s, a.Z * s);
        public static Vector3 operator /(Vector3 a, float s) => new Vector3(a.X / s, a.Y / s, a.Z / s);
        public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
        public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);
        public bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Vector3 v && Equals(v);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() << 2) ^ (Z.GetHashCode() >> 2);
        /// <summary>
        /// This stub prints X,Y,Z with at most two decimals in the invariant culture; the library
        /// writes them as "X:… Y:… Z:…".
        /// </summary>
        public override string ToString() => FormattableString.Invariant($"{X:0.##},{Y:0.##},{Z:0.##}");
    }

    public struct Quaternion
    {
        /// <summary>
        /// The components are internal in this stub, while the library's Quaternion exposes X, Y, Z
        /// and W as public fields.
        /// </summary>
        internal float X, Y, Z, W;
        internal Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        /// <summary>Rotation whose local +Y axis points along forward and local +Z as near up as it can (the game's entity axes).</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 f = forward.Normalized; if (f.LengthSquared() == 0f) f = new Vector3(0f, 1f, 0f);
            Vector3 r = Vector3.Cross(f, up).Normalized; if (r.LengthSquared() == 0f) r = Vector3.Cross(f, new Vector3(0f, 0f, 1f)).Normalized; if (r.LengthSquared() == 0f) r = new Vector3(1f, 0f, 0f);
            Vector3 u = Vector3.Cross(r, f);
            // Columns of the rotation matrix: right (X), forward (Y), up (Z).
            float m00 = r.X, m01 = f.X, m02 = u.X, m10 = r.Y, m11 = f.Y, m12 = u.Y, m20 = r.Z, m21 = f.Z, m22 = u.Z;
            float trace = m00 + m11 + m22;
            if (trace > 0f) { float s = (float)System.Math.Sqrt(trace + 1f) * 2f; return new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s); }
            if (m00 > m11 && m00 > m22) { float s = (float)System.Math.Sqrt(1f + m00 - m11 - m22) * 2f; return new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s); }
            if (m11 > m22) { float s = (float)System.Math.Sqrt(1f + m11 - m00 - m22) * 2f; return new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s); }
            { float s = (float)System.Math.Sqrt(1f + m22 - m00 - m11) * 2f; return new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s); }
        }
        internal Vector3 Rotate(Vector3 v)
        {
            Vector3 q = new Vector3(X, Y, Z); Vector3 t = Vector3.Cross(q, v) * 2f;
            return v + t * W + Vector3.Cross(q, t);
        }
    }
}
