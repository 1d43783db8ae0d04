/*
 * An integer 3D point with componentwise arithmetic and value equality, plus conversions to and
 * from XNA's Vector3. A float position turns into a cell in one of two ways: by truncation for
 * normals and offsets, or by flooring to find the cell that holds the position.
 */
using System;
using Microsoft.Xna.Framework;

namespace BlockData
{
    /// <summary>An integer 3D position: a block cell, a chunk index or an axis normal.</summary>
    public struct Point3D : IEquatable<Point3D>
    {
        public int X;
        public int Y;
        public int Z;

        public Point3D(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static readonly Point3D Zero = new Point3D(0, 0, 0);
        public static readonly Point3D One = new Point3D(1, 1, 1);
        public static readonly Point3D UnitX = new Point3D(1, 0, 0);
        public static readonly Point3D UnitY = new Point3D(0, 1, 0);
        public static readonly Point3D UnitZ = new Point3D(0, 0, 1);

        /// <summary>Each component cast to int (truncated toward zero), for normals and offsets.</summary>
        public static Point3D FromVector3(Vector3 v)
        {
            // For -0.5 this gives 0, while ConvertFromFloat gives -1; the two agree only for
            // components that are whole, zero or positive.
            return new Point3D((int)v.X, (int)v.Y, (int)v.Z);
        }

        /// <summary>The cell that holds a float position (each component rounded down).</summary>
        public static Point3D ConvertFromFloat(Vector3 v)
        {
            return new Point3D((int)Math.Floor(v.X), (int)Math.Floor(v.Y), (int)Math.Floor(v.Z));
        }

        public Vector3 ToVector3
        {
            get { return new Vector3(X, Y, Z); }
        }

        public static Point3D operator +(Point3D a, Point3D b) { return new Point3D(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Point3D operator -(Point3D a, Point3D b) { return new Point3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Point3D operator *(Point3D a, int n) { return new Point3D(a.X * n, a.Y * n, a.Z * n); }
        /// <summary>
        /// Integer division per component truncates toward zero, so (-1, 17, 32) / (16, 16, 16)
        /// gives (0, 1, 2). A zero component in b throws DivideByZeroException.
        /// </summary>
        public static Point3D operator /(Point3D a, Point3D b) { return new Point3D(a.X / b.X, a.Y / b.Y, a.Z / b.Z); }
        public static bool operator ==(Point3D a, Point3D b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }
        public static bool operator !=(Point3D a, Point3D b) { return !(a == b); }

        public bool Equals(Point3D other) { return this == other; }
        public override bool Equals(object obj) { return obj is Point3D && this == (Point3D)obj; }
        /// <summary>
        /// Hashes the same three components that == compares, so equal points hash alike and
        /// Point3D can serve as a dictionary or set key.
        /// </summary>
        public override int GetHashCode() { return HashCode.Combine(X, Y, Z); }
        public override string ToString() { return "{X:" + X + " Y:" + Y + " Z:" + Z + "}"; }
    }
}
