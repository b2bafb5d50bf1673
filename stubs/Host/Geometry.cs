// Stand-in for the CAD host's geometry API (Autodesk.AutoCAD.Geometry): 2D/3D points, vectors, matrices.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public double X { get; }
        public double Y { get; }
        public Point2d(double x, double y) { X = x; Y = y; }
        public static Point2d Origin => new Point2d(0, 0);
        public double GetDistanceTo(Point2d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y));
        public override string ToString() => $"({X:0.###},{Y:0.###})";
    }

    public struct Vector2d
    {
        public double X { get; }
        public double Y { get; }
        public Vector2d(double x, double y) { X = x; Y = y; }
    }

    public struct Vector3d
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public static Vector3d operator *(Vector3d v, double s) => new Vector3d(v.X * s, v.Y * s, v.Z * s);
    }

    public struct Scale3d
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Scale3d(double s) : this(s, s, s) { }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    public struct Point3d : IEquatable<Point3d>
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public double DistanceTo(Point3d p) => (this - p).Length;
        public Point2d Convert2d() => new Point2d(X, Y);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
        public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);
        public bool Equals(Point3d p) => X == p.X && Y == p.Y && Z == p.Z;
        public override bool Equals(object o) => o is Point3d p && Equals(p);
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
        public override string ToString() => $"({X:0.###},{Y:0.###},{Z:0.###})";
    }

    public class Point3dCollection : System.Collections.Generic.List<Point3d> { }

    public struct CoordinateSystem3d
    {
        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
        public Vector3d Zaxis => Vector3d.ZAxis;
        public CoordinateSystem3d(Point3d origin, Vector3d x, Vector3d y) { Origin = origin; Xaxis = x; Yaxis = y; }
    }

    /// <summary>Affine 3D transform (row-major 3x4).</summary>
    public struct Matrix3d
    {
        readonly double[] m;
        Matrix3d(double[] v) { m = v; }
        /// <summary>
        /// Takes the 12 values of a row-major 3x4 matrix; AutoCAD's constructor takes the 16 values
        /// of a full 4x4 matrix.
        /// </summary>
        public Matrix3d(double[] values, bool unused = false) { m = values; }
        double[] M => m ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0 };
        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0 });
        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z });
        public static Matrix3d Scaling(double s, Point3d c) => new Matrix3d(new double[] { s, 0, 0, c.X * (1 - s), 0, s, 0, c.Y * (1 - s), 0, 0, s, c.Z * (1 - s) });
        /// <summary>
        /// The axis argument is ignored, so the result always rotates about a line through c
        /// parallel to Z. AutoCAD rotates about the given axis.
        /// </summary>
        public static Matrix3d Rotation(double a, Vector3d axis, Point3d c)
        {
            double cos = Math.Cos(a), sin = Math.Sin(a);
            return new Matrix3d(new double[] { cos, -sin, 0, c.X - cos * c.X + sin * c.Y, sin, cos, 0, c.Y - sin * c.X - cos * c.Y, 0, 0, 1, 0 });
        }
        public Point3d Apply(Point3d p)
        {
            var a = M;
            return new Point3d(a[0] * p.X + a[1] * p.Y + a[2] * p.Z + a[3], a[4] * p.X + a[5] * p.Y + a[6] * p.Z + a[7], a[8] * p.X + a[9] * p.Y + a[10] * p.Z + a[11]);
        }
        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var x = a.M; var y = b.M; var r = new double[12];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 4; j++)
                    r[i * 4 + j] = x[i * 4] * y[j] + x[i * 4 + 1] * y[4 + j] + x[i * 4 + 2] * y[8 + j] + (j == 3 ? x[i * 4 + 3] : 0);
            return new Matrix3d(r);
        }
        public Matrix3d Inverse()
        {
            var a = M;
            double det = a[0] * (a[5] * a[10] - a[6] * a[9]) - a[1] * (a[4] * a[10] - a[6] * a[8]) + a[2] * (a[4] * a[9] - a[5] * a[8]);
            var r = new double[12];
            r[0] = (a[5] * a[10] - a[6] * a[9]) / det; r[1] = (a[2] * a[9] - a[1] * a[10]) / det; r[2] = (a[1] * a[6] - a[2] * a[5]) / det;
            r[4] = (a[6] * a[8] - a[4] * a[10]) / det; r[5] = (a[0] * a[10] - a[2] * a[8]) / det; r[6] = (a[2] * a[4] - a[0] * a[6]) / det;
            r[8] = (a[4] * a[9] - a[5] * a[8]) / det; r[9] = (a[1] * a[8] - a[0] * a[9]) / det; r[10] = (a[0] * a[5] - a[1] * a[4]) / det;
            for (int i = 0; i < 3; i++) r[i * 4 + 3] = -(r[i * 4] * a[3] + r[i * 4 + 1] * a[7] + r[i * 4 + 2] * a[11]);
            return new Matrix3d(r);
        }
        public double GetScale() => Math.Sqrt(M[0] * M[0] + M[4] * M[4]);
        public Vector3d Translation => new Vector3d(M[3], M[7], M[11]);
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByAci, ByLayer, ByBlock, ByColor, None }

    public class Color
    {
        public ColorMethod ColorMethod { get; private set; }
        public short ColorIndex { get; private set; }
        public byte Red { get; private set; }
        public byte Green { get; private set; }
        public byte Blue { get; private set; }
        public static Color FromColorIndex(ColorMethod method, short index) => new Color { ColorMethod = method, ColorIndex = index };
        public static Color FromRgb(byte r, byte g, byte b) => new Color { ColorMethod = ColorMethod.ByColor, Red = r, Green = g, Blue = b };
        public override string ToString() => ColorMethod == ColorMethod.ByColor ? $"RGB:{Red},{Green},{Blue}" : ColorIndex.ToString();
    }
}
