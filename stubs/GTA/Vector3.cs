// Stand-in for the game's script hook API: the vector type the script uses, no more.
using System;

namespace GTA.Math {
    public struct Vector3 {
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.X * f, a.Y * f, a.Z * f); }

        public float Length() { return (float)System.Math.Sqrt(X * X + Y * Y + Z * Z); }

        public void Normalize() {
            float length = Length();
            if (length == 0f) return;
            X /= length; Y /= length; Z /= length;
        }

        public float DistanceToSquared(Vector3 other) {
            Vector3 d = this - other;
            return d.X * d.X + d.Y * d.Y + d.Z * d.Z;
        }

        public float DistanceTo(Vector3 other) { return (float)System.Math.Sqrt(DistanceToSquared(other)); }

        /// <summary>
        /// Prints "(x, y, z)" rounded to two decimals in the invariant culture, unlike
        /// ScriptHookVDotNet's "X:… Y:… Z:…" form.
        /// </summary>
        public override string ToString() { return FormattableString.Invariant($"({X:0.##}, {Y:0.##}, {Z:0.##})"); }
    }
}
