// Stand-in for the CAD host's geometry types (Rhino.Geometry): points, vectors, 4x4 transforms,
// boxes, lines, rays, planes, with real math. Only what the plug-in calls.
namespace Rhino.Geometry;

public record struct Point3d(double X, double Y, double Z)
{
    public static readonly Point3d Origin = new(0, 0, 0);
    public static readonly Point3d Unset = new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
    public readonly bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
    public readonly double DistanceTo(Point3d o) => (this - o).Length;
    public void Transform(Transform xf) => this = xf * this;
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator +(Point3d a, Vector3d v) => new(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
    public static Point3d operator -(Point3d a, Vector3d v) => new(a.X - v.X, a.Y - v.Y, a.Z - v.Z);
    public static explicit operator Point3d(Point3f p) => new(p.X, p.Y, p.Z);
    /// <summary>
    /// Rounds each coordinate to at most three decimals, while RhinoCommon's Point3d prints its
    /// values unrounded.
    /// </summary>
    public override readonly string ToString() => $"{X:0.###},{Y:0.###},{Z:0.###}";
}

public record struct Point3f(float X, float Y, float Z);

public record struct Point2d(double X, double Y);

public record struct Vector3d(double X, double Y, double Z)
{
    public static readonly Vector3d XAxis = new(1, 0, 0), YAxis = new(0, 1, 0), ZAxis = new(0, 0, 1);
    public readonly double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public bool Unitize()
    {
        var l = Length;
        if (!(l > 1e-300) || !double.IsFinite(l)) return false;
        this = this / l;
        return true;
    }
    public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator *(Vector3d a, double f) => new(a.X * f, a.Y * f, a.Z * f);
    public static Vector3d operator *(double f, Vector3d a) => a * f;
    public static Vector3d operator /(Vector3d a, double f) => new(a.X / f, a.Y / f, a.Z / f);
    /// <summary>Dot product.</summary>
    public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
}

public record struct Interval(double T0, double T1);

/// <summary>A 4x4 row-major transform acting on column points.</summary>
public struct Transform
{
    /// <summary>
    /// The sixteen values live in a referenced array, so a copy of a Transform that already holds
    /// one writes through to the original when either is changed; RhinoCommon's Transform keeps its
    /// values in the struct itself, and each copy is independent.
    /// </summary>
    private double[] _m;
    private double[] M => _m ??= IdentityArray();
    /// <summary>
    /// A Transform whose array was never set, such as default(Transform), reads as the identity
    /// here, while a default RhinoCommon Transform is the all-zero matrix.
    /// </summary>
    public double this[int row, int col] { readonly get => _m == null ? (row == col ? 1 : 0) : _m[row * 4 + col]; set => M[row * 4 + col] = value; }

    private static double[] IdentityArray() => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
    public static Transform Identity => new() { _m = IdentityArray() };
    public readonly bool IsIdentity
    {
        get
        {
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    if (this[r, c] != (r == c ? 1 : 0)) return false;
            return true;
        }
    }

    public static Transform Translation(Vector3d v) => Translation(v.X, v.Y, v.Z);
    public static Transform Translation(double x, double y, double z)
    {
        var t = Identity;
        t[0, 3] = x; t[1, 3] = y; t[2, 3] = z;
        return t;
    }

    public static Transform Scale(Point3d center, double f)
    {
        var t = Identity;
        t[0, 0] = t[1, 1] = t[2, 2] = f;
        t[0, 3] = center.X * (1 - f); t[1, 3] = center.Y * (1 - f); t[2, 3] = center.Z * (1 - f);
        return t;
    }

    /// <summary>Right-handed rotation by angle (radians) about an axis through center.</summary>
    public static Transform Rotation(double angle, Vector3d axis, Point3d center)
    {
        axis.Unitize();
        double c = Math.Cos(angle), s = Math.Sin(angle), k = 1 - c, x = axis.X, y = axis.Y, z = axis.Z;
        var r = Identity;
        r[0, 0] = c + x * x * k; r[0, 1] = x * y * k - z * s; r[0, 2] = x * z * k + y * s;
        r[1, 0] = y * x * k + z * s; r[1, 1] = c + y * y * k; r[1, 2] = y * z * k - x * s;
        r[2, 0] = z * x * k - y * s; r[2, 1] = z * y * k + x * s; r[2, 2] = c + z * z * k;
        return Translation(center - Point3d.Origin) * r * Translation(Point3d.Origin - center);
    }

    public static Transform operator *(Transform a, Transform b)
    {
        var t = Identity;
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
            {
                double sum = 0;
                for (int i = 0; i < 4; i++) sum += a[r, i] * b[i, c];
                t[r, c] = sum;
            }
        return t;
    }

    public static Point3d operator *(Transform m, Point3d p)
    {
        double w = m[3, 0] * p.X + m[3, 1] * p.Y + m[3, 2] * p.Z + m[3, 3];
        if (w == 0) w = 1;
        return new Point3d((m[0, 0] * p.X + m[0, 1] * p.Y + m[0, 2] * p.Z + m[0, 3]) / w,
                           (m[1, 0] * p.X + m[1, 1] * p.Y + m[1, 2] * p.Z + m[1, 3]) / w,
                           (m[2, 0] * p.X + m[2, 1] * p.Y + m[2, 2] * p.Z + m[2, 3]) / w);
    }
}

public struct BoundingBox
{
    public Point3d Min, Max;
    public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
    public BoundingBox(double x0, double y0, double z0, double x1, double y1, double z1) : this(new(x0, y0, z0), new(x1, y1, z1)) { }
    public BoundingBox(IEnumerable<Point3d> points)
    {
        this = Empty;
        foreach (var p in points) Union(p);
    }
    public static BoundingBox Empty => new(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
    public readonly bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
    public readonly Point3d Center => new((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);
    public readonly Vector3d Diagonal => Max - Min;

    /// <summary>Corners 0-3 are the bottom face (minimum Z) counter-clockwise from Min, 4-7 the top.</summary>
    public readonly Point3d[] GetCorners() => new Point3d[]
    {
        new(Min.X, Min.Y, Min.Z), new(Max.X, Min.Y, Min.Z), new(Max.X, Max.Y, Min.Z), new(Min.X, Max.Y, Min.Z),
        new(Min.X, Min.Y, Max.Z), new(Max.X, Min.Y, Max.Z), new(Max.X, Max.Y, Max.Z), new(Min.X, Max.Y, Max.Z),
    };

    public bool Transform(Transform xf)
    {
        if (!IsValid) return false;
        var corners = GetCorners();
        this = new BoundingBox(corners.Select(c => xf * c));
        return IsValid;
    }

    public void Inflate(double d)
    {
        Min = new Point3d(Min.X - d, Min.Y - d, Min.Z - d);
        Max = new Point3d(Max.X + d, Max.Y + d, Max.Z + d);
    }

    public void Union(Point3d p)
    {
        if (!IsValid) { Min = Max = p; return; }
        Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
        Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
    }

    public void Union(BoundingBox other)
    {
        if (!other.IsValid) return;
        Union(other.Min);
        Union(other.Max);
    }

    public override readonly string ToString() => IsValid ? $"{Min} to {Max}" : "empty";
}

public struct Line
{
    public Point3d From, To;
    public Line(Point3d from, Point3d to) { From = from; To = to; }
    public readonly Vector3d Direction => To - From;
    public readonly Point3d PointAt(double t) => From + Direction * t;
}

public struct Ray3d
{
    public Point3d Position;
    public Vector3d Direction;
    public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }
    public readonly Point3d PointAt(double t) => Position + Direction * t;
}

public struct Plane
{
    public Point3d Origin;
    public Vector3d XAxis, YAxis, ZAxis;
    /// <summary>
    /// Keeps both axes exactly as given and takes ZAxis as their cross product without normalizing
    /// it. RhinoCommon's constructor unitizes X and makes Y a unit vector perpendicular to it, so
    /// input that is not orthonormal gives a different plane here.
    /// </summary>
    public Plane(Point3d origin, Vector3d x, Vector3d y) { Origin = origin; XAxis = x; YAxis = y; ZAxis = Vector3d.CrossProduct(x, y); }
    public static Plane WorldXY => new(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
    public readonly Vector3d Normal => ZAxis;
}
