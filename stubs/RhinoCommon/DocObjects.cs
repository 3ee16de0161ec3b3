// Part of the stand-in for Rhino's SDK (RhinoCommon): plain in-memory work, written from the
// callers in src/. Rhino is a CAD host and is not rebuilt.
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects;

/// <summary>The document's geographic location; settable host-side.</summary>
public sealed class EarthAnchorPoint
{
    public double EarthBasepointLatitude { get; set; }
    public double EarthBasepointLongitude { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; } = string.Empty;
}

/// <summary>A viewport's projection held apart from it, handed back with RhinoViewport.SetViewProjection.</summary>
public sealed class ViewportInfo
{
    public ViewportInfo(RhinoViewport rhinoViewport)
    {
        IsParallelProjection = rhinoViewport.IsParallelProjection;
        CameraLocation = rhinoViewport.CameraLocation;
        CameraUp = rhinoViewport.CameraUp;
        rhinoViewport.GetFrustum(out var left, out var right, out var bottom, out var top, out var near, out var far);
        Frustum = (left, right, bottom, top, near, far);
    }

    internal bool IsParallelProjection { get; }
    internal Point3d CameraLocation { get; }
    internal Vector3d CameraUp { get; }
    internal (double Left, double Right, double Bottom, double Top, double Near, double Far) Frustum { get; private set; }

    /// <summary>False (unchanged) unless left &lt; right, bottom &lt; top and near &lt; far.</summary>
    public bool SetFrustum(double left, double right, double bottom, double top, double nearDistance, double farDistance)
    {
        if (!(left < right && bottom < top && nearDistance < farDistance))
            return false;
        Frustum = (left, right, bottom, top, nearDistance, farDistance);
        return true;
    }
}

public sealed class ObjectAttributes
{
    public int LayerIndex { get; set; }
}

public sealed class Layer
{
    internal Layer(string fullPath) => FullPath = fullPath;

    public string FullPath { get; }
}

public class RhinoObject
{
    private readonly HashSet<VisualAnalysisMode> _analysisModes = new();

    /// <summary>Host side: an object holding the geometry; add it with <c>doc.Objects.Add</c>.</summary>
    public RhinoObject(GeometryBase? geometry) => Geometry = geometry;

    public RhinoDoc? Document { get; internal set; }
    public ObjectAttributes Attributes { get; } = new();
    public GeometryBase? Geometry { get; }
    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>Host side: object state read by <see cref="ObjectEnumeratorSettings"/>.</summary>
    public bool IsHidden { get; set; }
    public bool IsLocked { get; set; }
    public bool IsReference { get; set; }

    /// <summary>
    /// Turns an analysis mode on or off for this object. Turning on calls the mode's
    /// UpdateVertexColors with the object's render meshes (the mesh itself for a mesh object);
    /// false when the mode does not support the object.
    /// </summary>
    public bool EnableVisualAnalysisMode(VisualAnalysisMode mode, bool enable)
    {
        if (!enable)
        {
            _analysisModes.Remove(mode);
            return true;
        }

        if (!mode.ObjectSupportsAnalysisMode(this))
            return false;

        _analysisModes.Add(mode);
        mode.ApplyVertexColors(this, GetRenderMeshes());
        return true;
    }

    /// <summary>The mode's attributes as the enabled analysis modes set them up for this object.</summary>
    internal DisplayPipelineAttributes SetUpAnalysisAttributes(DisplayPipelineAttributes modeAttributes)
    {
        if (_analysisModes.Count == 0)
            return modeAttributes;

        var attributes = modeAttributes.Clone();
        foreach (var mode in _analysisModes)
            mode.ApplyDisplayAttributes(this, attributes);
        return attributes;
    }

    internal Mesh[] GetRenderMeshes() => Geometry is Mesh mesh ? new[] { mesh } : Array.Empty<Mesh>();
}

public class BrepObject : RhinoObject
{
    public BrepObject(GeometryBase? geometry) : base(geometry)
    {
    }
}

public class MeshObject : RhinoObject
{
    public MeshObject(Mesh mesh) : base(mesh)
    {
    }
}

public class ExtrusionObject : RhinoObject
{
    public ExtrusionObject(GeometryBase? geometry) : base(geometry)
    {
    }
}

public class SubDObject : RhinoObject
{
    public SubDObject(GeometryBase? geometry) : base(geometry)
    {
    }
}

public class InstanceObject : RhinoObject
{
    public InstanceObject(InstanceDefinition definition, Transform instanceXform) : base(null)
    {
        InstanceDefinition = definition;
        InstanceXform = instanceXform;
    }

    public InstanceDefinition InstanceDefinition { get; }
    public Transform InstanceXform { get; }
}

public sealed class InstanceDefinition
{
    private readonly RhinoObject[] _objects;

    /// <summary>Host side: a block made of the given objects (not added to any document).</summary>
    public InstanceDefinition(params RhinoObject[] objects) => _objects = objects;

    public RhinoObject[] GetObjects() => (RhinoObject[])_objects.Clone();
}

public sealed class ObjectEnumeratorSettings
{
    public bool ActiveObjects { get; set; } = true;
    public bool ReferenceObjects { get; set; } = true;
    public bool NormalObjects { get; set; } = true;
    public bool LockedObjects { get; set; } = true;
    public bool HiddenObjects { get; set; }
    public bool DeletedObjects { get; set; }
    public bool IncludeLights { get; set; }
    public bool IncludeGrips { get; set; }
    public bool VisibleFilter { get; set; }

    internal bool Accepts(RhinoObject obj)
    {
        if (obj.IsReference ? !ReferenceObjects : !ActiveObjects)
            return false;
        if (obj.IsHidden)
            return HiddenObjects && !VisibleFilter;
        return obj.IsLocked ? LockedObjects : NormalObjects;
    }
}
