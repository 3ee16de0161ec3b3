// Part of the stand-in for Rhino's SDK (RhinoCommon): plain in-memory work, written from the
// callers in src/. Rhino is a CAD host and is not rebuilt.
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables;

/// <summary>Document strings by section and entry.</summary>
public sealed class StringTable
{
    private readonly Dictionary<(string Section, string Entry), string> _values = new();

    public string? GetValue(string section, string entry) => _values.TryGetValue((section, entry), out var value) ? value : null;

    public void SetString(string section, string entry, string value) => _values[(section, entry)] = value;

    public void Delete(string section, string entry) => _values.Remove((section, entry));
}

public sealed class ViewTable
{
    /// <summary>Settable host-side; <see cref="RhinoDoc.Create"/> sets one.</summary>
    public RhinoView? ActiveView { get; set; }
}

public sealed class LayerTable
{
    private readonly List<Layer> _layers = new();

    public int Count => _layers.Count;

    public Layer this[int index] => _layers[index];

    /// <summary>Host side: adds a layer ("Parent::Child" paths as Rhino writes them) and returns its index.</summary>
    public int Add(string fullPath)
    {
        _layers.Add(new Layer(fullPath));
        return _layers.Count - 1;
    }
}

public sealed class ObjectTable
{
    private readonly RhinoDoc _doc;
    private readonly List<RhinoObject> _objects = new();

    internal ObjectTable(RhinoDoc doc) => _doc = doc;

    public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) => _objects.Where(settings.Accepts).ToList();

    /// <summary>Host side: adds the object to this document and returns its id.</summary>
    public Guid Add(RhinoObject obj)
    {
        obj.Document = _doc;
        _objects.Add(obj);
        return obj.Id;
    }

    /// <summary>Host side: adds a mesh object on the given layer.</summary>
    public MeshObject AddMesh(Mesh mesh, int layerIndex = 0)
    {
        var obj = new MeshObject(mesh);
        obj.Attributes.LayerIndex = layerIndex;
        Add(obj);
        return obj;
    }

    internal IEnumerable<RhinoObject> Visible => _objects.Where(o => !o.IsHidden);
}
