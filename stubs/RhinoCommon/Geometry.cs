// Stand-in for RhinoCommon's geometry values (Point3d, Vector3d, Plane, Transform) and the
// disposable base of its geometry objects, computed plainly in managed code.
using System.Runtime.CompilerServices;

namespace Rhino.Geometry;

public record struct Point3d(double X, double Y, double Z)
{
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
}

public record struct Vector3d(double X, double Y, double Z)
{
    public readonly double SquareLength => X * X + Y * Y + Z * Z;

    public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    /// <summary>Dot product.</summary>
    public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static Vector3d operator -(Vector3d v) => new(-v.X, -v.Y, -v.Z);

    /// <summary>This vector at length 1, or zero when it has no length.</summary>
    internal readonly Vector3d Unit()
    {
        var length = Math.Sqrt(SquareLength);
        return length == 0 ? default : new(X / length, Y / length, Z / length);
    }

    /// <summary>
    /// Newell's sum: the area-weighted normal of a closed polygon, zero when its points are
    /// collinear. A repeated closing point adds nothing.
    /// </summary>
    internal static Vector3d PolygonNormal(IReadOnlyList<Point3d> points)
    {
        Vector3d sum = default;
        for (var i = 1; i + 1 < points.Count; i++)
            sum += CrossProduct(points[i] - points[0], points[i + 1] - points[0]);
        return sum;
    }
}

/// <summary>A plane through Origin with a unit Normal.</summary>
public record struct Plane(Point3d Origin, Vector3d Normal)
{
    internal readonly double DistanceTo(Point3d point) => Math.Abs((point - Origin) * Normal);

    /// <summary>Fits a plane to the points and fails when they are collinear or stray past tolerance.</summary>
    internal static bool TryFit(IReadOnlyList<Point3d> points, double tolerance, out Plane plane)
    {
        plane = new(points.Count == 0 ? default : points[0], Vector3d.PolygonNormal(points).Unit());
        var fitted = plane;
        return plane.Normal.SquareLength > 0 && points.All(point => fitted.DistanceTo(point) <= tolerance);
    }
}

/// <summary>A 4x4 row-major matrix acting on column vectors, as [row, column].</summary>
public struct Transform
{
    private Cells cells;

    public static Transform Identity
    {
        get
        {
            var t = new Transform();
            t[0, 0] = t[1, 1] = t[2, 2] = t[3, 3] = 1;
            return t;
        }
    }

    public double this[int row, int column]
    {
        readonly get => cells[row * 4 + column];
        set => cells[row * 4 + column] = value;
    }

    public readonly double M00 => this[0, 0];
    public readonly double M01 => this[0, 1];
    public readonly double M02 => this[0, 2];
    public readonly double M10 => this[1, 0];
    public readonly double M11 => this[1, 1];
    public readonly double M12 => this[1, 2];
    public readonly double M20 => this[2, 0];
    public readonly double M21 => this[2, 1];
    public readonly double M22 => this[2, 2];

    internal readonly Point3d Apply(Point3d p)
    {
        var t = this;
        double Row(int r) => t[r, 0] * p.X + t[r, 1] * p.Y + t[r, 2] * p.Z + t[r, 3];
        var w = Row(3);
        return new(Row(0) / w, Row(1) / w, Row(2) / w);
    }

    /// <summary>
    /// Maps a normal with the cofactor matrix of the linear part, the way a cross product of two
    /// mapped edges goes, so normals keep agreeing with the face winding (a mirror turns both).
    /// </summary>
    internal readonly Vector3d ApplyToNormal(Vector3d n)
    {
        var t = this;
        double C(int r, int c) =>
            t[(r + 1) % 3, (c + 1) % 3] * t[(r + 2) % 3, (c + 2) % 3] -
            t[(r + 1) % 3, (c + 2) % 3] * t[(r + 2) % 3, (c + 1) % 3];
        return new Vector3d(
            C(0, 0) * n.X + C(0, 1) * n.Y + C(0, 2) * n.Z,
            C(1, 0) * n.X + C(1, 1) * n.Y + C(1, 2) * n.Z,
            C(2, 0) * n.X + C(2, 1) * n.Y + C(2, 2) * n.Z).Unit();
    }

    [InlineArray(16)]
    private struct Cells
    {
        private double first;
    }
}

/// <summary>Base of the geometry objects; the stand-in holds no native memory, so Dispose frees nothing.</summary>
public abstract class GeometryBase : IDisposable
{
    public void Dispose()
    {
    }
}
