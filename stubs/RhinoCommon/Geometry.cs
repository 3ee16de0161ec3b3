// Part of the stand-in for Rhino's SDK (RhinoCommon): plain in-memory work, written from the
// callers in src/. Rhino is a CAD host and is not rebuilt.
using Rhino.Display;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry;

/// <summary>
/// Imitates RhinoCommon geometry with small in-memory types: points, vectors, a 4x4 Transform with
/// inverse and product, polyline curves and meshes, and a hidden-line drawing that turns each
/// geometry's curve segments and mesh edges into line segments after applying the transform it was
/// added with.
/// </summary>
public struct Point2d
{
    public Point2d(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; set; }
    public double Y { get; set; }
}

public struct Point3d
{
    public Point3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public double DistanceTo(Point3d other) => (this - other).Length;

    /// <summary>Applies the transform to this point in place.</summary>
    public void Transform(Transform xform)
    {
        var w = xform[3, 0] * X + xform[3, 1] * Y + xform[3, 2] * Z + xform[3, 3];
        if (w == 0)
            w = 1;
        var x = (xform[0, 0] * X + xform[0, 1] * Y + xform[0, 2] * Z + xform[0, 3]) / w;
        var y = (xform[1, 0] * X + xform[1, 1] * Y + xform[1, 2] * Z + xform[1, 3]) / w;
        var z = (xform[2, 0] * X + xform[2, 1] * Y + xform[2, 2] * Z + xform[2, 3]) / w;
        X = x;
        Y = y;
        Z = z;
    }

    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static implicit operator Point3d(Point3f p) => new(p.X, p.Y, p.Z);
    public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}

public struct Point3f
{
    public Point3f(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
}

public struct Vector3d
{
    public Vector3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>Scales to length 1; false (unchanged) for the zero vector.</summary>
    public bool Unitize()
    {
        var length = Length;
        if (length <= 0)
            return false;
        X /= length;
        Y /= length;
        Z /= length;
        return true;
    }

    public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static Vector3d operator *(Vector3d v, double t) => new(v.X * t, v.Y * t, v.Z * t);
    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}

public struct Vector3f
{
    public Vector3f(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
}

/// <summary>A 4x4 matrix acting on column vectors (row, column indexing).</summary>
public struct Transform
{
    private double[]? _m;

    public double this[int row, int column]
    {
        // A Transform whose array is still null reads as the identity here, unlike RhinoCommon,
        // where default(Transform) is the all-zero matrix and the identity comes only from
        // Transform.Identity.
        get => _m is null ? (row == column ? 1.0 : 0.0) : _m[row * 4 + column];
        set
        {
            _m = _m is null ? IdentityArray() : (double[])_m.Clone();
            _m[row * 4 + column] = value;
        }
    }

    /// <summary>A default Transform is the identity too.</summary>
    public static Transform Identity => default;

    /// <summary>Gauss-Jordan inverse; false for a singular matrix.</summary>
    public bool TryGetInverse(out Transform inverseTransform)
    {
        var a = new double[4, 8];
        for (var r = 0; r < 4; r++)
        {
            for (var c = 0; c < 4; c++)
                a[r, c] = this[r, c];
            a[r, 4 + r] = 1.0;
        }

        for (var col = 0; col < 4; col++)
        {
            var pivot = col;
            for (var r = col + 1; r < 4; r++)
            {
                if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col]))
                    pivot = r;
            }

            if (Math.Abs(a[pivot, col]) < 1e-12)
            {
                inverseTransform = Identity;
                return false;
            }

            for (var c = 0; c < 8; c++)
                (a[col, c], a[pivot, c]) = (a[pivot, c], a[col, c]);

            var scale = a[col, col];
            for (var c = 0; c < 8; c++)
                a[col, c] /= scale;

            for (var r = 0; r < 4; r++)
            {
                if (r == col || a[r, col] == 0)
                    continue;
                var factor = a[r, col];
                for (var c = 0; c < 8; c++)
                    a[r, c] -= factor * a[col, c];
            }
        }

        var m = new double[16];
        for (var r = 0; r < 4; r++)
        {
            for (var c = 0; c < 4; c++)
                m[r * 4 + c] = a[r, 4 + c];
        }

        inverseTransform = new Transform { _m = m };
        return true;
    }

    public static Transform operator *(Transform a, Transform b)
    {
        var m = new double[16];
        for (var r = 0; r < 4; r++)
        {
            for (var c = 0; c < 4; c++)
            {
                double sum = 0;
                for (var k = 0; k < 4; k++)
                    sum += a[r, k] * b[k, c];
                m[r * 4 + c] = sum;
            }
        }

        return new Transform { _m = m };
    }

    private static double[] IdentityArray() => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
}

public struct Interval
{
    public Interval(double t0, double t1)
    {
        T0 = t0;
        T1 = t1;
    }

    public double T0 { get; set; }
    public double T1 { get; set; }

    /// <summary>Maps a normalized parameter (0 at T0, 1 at T1) into the interval.</summary>
    public double ParameterAt(double normalizedParameter) => T0 + (T1 - T0) * normalizedParameter;
}

public abstract class GeometryBase
{
}

/// <summary>A curve here is a polyline through its points, with parameter i at point i.</summary>
public abstract class Curve : GeometryBase
{
    private protected Curve(IEnumerable<Point3d> points) => Points = points.ToArray();

    private protected Point3d[] Points { get; }

    public Interval Domain => new(0, Math.Max(0, Points.Length - 1));

    public double GetLength()
    {
        double length = 0;
        for (var i = 1; i < Points.Length; i++)
            length += Points[i].DistanceTo(Points[i - 1]);
        return length;
    }

    public Point3d PointAt(double t)
    {
        if (Points.Length == 0)
            return default;
        if (t <= 0 || Points.Length == 1)
            return Points[0];
        if (t >= Points.Length - 1)
            return Points[^1];

        var i = (int)Math.Floor(t);
        return Points[i] + (Points[i + 1] - Points[i]) * (t - i);
    }
}

public sealed class LineCurve : Curve
{
    public LineCurve(Point3d from, Point3d to) : base(new[] { from, to })
    {
    }
}

public struct MeshFace
{
    public MeshFace(int a, int b, int c, int d)
    {
        A = a;
        B = b;
        C = c;
        D = d;
    }

    public int A { get; }
    public int B { get; }
    public int C { get; }
    public int D { get; }

    internal int[] Corners => new[] { A, B, C, D };
}

public sealed class Mesh : GeometryBase
{
    public Mesh()
    {
        Vertices = new MeshVertexList();
        Faces = new MeshFaceList();
        Normals = new MeshVertexNormalList(this);
        VertexColors = new MeshVertexColorList();
    }

    public MeshVertexList Vertices { get; }
    public MeshFaceList Faces { get; }
    public MeshVertexNormalList Normals { get; }
    public MeshVertexColorList VertexColors { get; }
}

public sealed class HiddenLineDrawingParameters
{
    internal readonly List<(GeometryBase Geometry, Transform Xform)> Geometry = new();

    public double AbsoluteTolerance { get; set; }
    public bool Flatten { get; set; }
    public bool IncludeHiddenCurves { get; set; }
    public bool IncludeTangentEdges { get; set; }
    public bool IncludeTangentSeams { get; set; }
    internal RhinoViewport? Viewport { get; private set; }

    public bool SetViewport(RhinoViewport viewport)
    {
        Viewport = viewport;
        return true;
    }

    /// <summary>Meshes and curves are accepted; other geometry is not.</summary>
    public bool AddGeometry(GeometryBase geometry, Transform xform, object tag)
    {
        // The tag argument is ignored in this stub, while RhinoCommon keeps it with the added
        // object; RhinoCommon also accepts breps, extrusions and other geometry that this stub
        // turns away.
        if (geometry is not (Mesh or Curve))
            return false;
        Geometry.Add((geometry, xform));
        return true;
    }
}

/// <summary>
/// Plain stand-in: every distinct mesh face edge and every curve becomes a visible segment in
/// world coordinates (so <see cref="WorldToHiddenLine"/> is the identity); no occlusion is worked out.
/// </summary>
public sealed class HiddenLineDrawing : IDisposable
{
    private readonly List<HiddenLineDrawingSegment> _segments = new();

    private HiddenLineDrawing()
    {
    }

    public Transform WorldToHiddenLine => Transform.Identity;
    public IEnumerable<HiddenLineDrawingSegment> Segments => _segments;

    /// <summary>Null when no viewport was set.</summary>
    public static HiddenLineDrawing? Compute(HiddenLineDrawingParameters parameters, bool multipleThreads)
    {
        // The multipleThreads argument is ignored here; RhinoCommon uses it to let the computation
        // run on several threads.
        if (parameters.Viewport is null)
            return null;

        var drawing = new HiddenLineDrawing();
        foreach (var (geometry, xform) in parameters.Geometry)
        {
            if (geometry is Curve curve)
            {
                var samples = Enumerable.Range(0, (int)curve.Domain.T1 + 1).Select(i => Moved(curve.PointAt(i), xform)).ToArray();
                for (var i = 1; i < samples.Length; i++)
                    drawing._segments.Add(new HiddenLineDrawingSegment(new LineCurve(samples[i - 1], samples[i])));
                continue;
            }

            var mesh = (Mesh)geometry;
            var edges = new HashSet<(int, int)>();
            foreach (var face in mesh.Faces)
            {
                var corners = face.Corners;
                for (var i = 0; i < corners.Length; i++)
                {
                    var a = corners[i];
                    var b = corners[(i + 1) % corners.Length];
                    if (edges.Add((Math.Min(a, b), Math.Max(a, b))))
                        drawing._segments.Add(new HiddenLineDrawingSegment(new LineCurve(Moved(mesh.Vertices[a], xform), Moved(mesh.Vertices[b], xform))));
                }
            }
        }

        return drawing;
    }

    /// <summary>
    /// Empty in this stub; RhinoCommon's HiddenLineDrawing frees its native drawing here.
    /// </summary>
    public void Dispose()
    {
    }

    private static Point3d Moved(Point3d point, Transform xform)
    {
        point.Transform(xform);
        return point;
    }
}

public sealed class HiddenLineDrawingSegment
{
    public enum Visibility
    {
        Visible,
        Projecting
    }

    internal HiddenLineDrawingSegment(Curve curve) => CurveGeometry = curve;

    public Visibility SegmentVisibility => Visibility.Visible;
    public Curve? CurveGeometry { get; }
}
