// Part of the stand-in for Rhino's SDK (RhinoCommon): plain in-memory work, written from the
// callers in src/. Rhino is a CAD host and is not rebuilt.
using System.Collections;
using System.Drawing;

namespace Rhino.Geometry.Collections;

public abstract class MeshList<T> : IEnumerable<T>
{
    private protected readonly List<T> Items = new();

    public int Count => Items.Count;
    public T this[int index] => Items[index];
    public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Clear() => Items.Clear();

    private protected int AddItem(T item)
    {
        Items.Add(item);
        return Items.Count - 1;
    }
}

public sealed class MeshVertexList : MeshList<Point3f>
{
    internal MeshVertexList()
    {
    }

    public int Add(double x, double y, double z) => AddItem(new Point3f((float)x, (float)y, (float)z));
}

public sealed class MeshFaceList : MeshList<MeshFace>
{
    internal MeshFaceList()
    {
    }

    public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) => AddItem(new MeshFace(vertex1, vertex2, vertex3, vertex4));
}

/// <summary>Vertex normals, one per vertex once <see cref="ComputeNormals"/> has run.</summary>
public sealed class MeshVertexNormalList : MeshList<Vector3f>
{
    private readonly Mesh _mesh;

    internal MeshVertexNormalList(Mesh mesh) => _mesh = mesh;

    public int Add(float x, float y, float z) => AddItem(new Vector3f(x, y, z));

    /// <summary>Each vertex normal is the unitized sum of the area-weighted normals of the faces using it.</summary>
    public bool ComputeNormals()
    {
        var vertices = _mesh.Vertices;
        var sums = new Vector3d[vertices.Count];
        foreach (var face in _mesh.Faces)
        {
            var corners = face.Corners;
            if (corners.Any(i => i < 0 || i >= vertices.Count))
                return false;

            var normal = new Vector3d();
            for (var i = 0; i < corners.Length; i++)
            {
                Point3d p = vertices[corners[i]];
                Point3d q = vertices[corners[(i + 1) % corners.Length]];
                normal += Vector3d.CrossProduct(new Vector3d(p.X, p.Y, p.Z), new Vector3d(q.X, q.Y, q.Z));
            }

            foreach (var index in corners)
                sums[index] += normal;
        }

        Items.Clear();
        foreach (var sum in sums)
        {
            var unit = sum;
            unit.Unitize();
            Items.Add(new Vector3f((float)unit.X, (float)unit.Y, (float)unit.Z));
        }

        return true;
    }
}

public sealed class MeshVertexColorList : MeshList<Color>
{
    internal MeshVertexColorList()
    {
    }

    public int Add(Color color) => AddItem(color);

    public bool SetColor(int index, Color color)
    {
        if (index < 0 || index >= Items.Count)
            return false;
        Items[index] = color;
        return true;
    }
}
