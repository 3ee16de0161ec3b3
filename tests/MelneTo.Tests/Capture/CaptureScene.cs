using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace MelneTo.Tests.Capture;

/// <summary>Plain geometry and pixel look-ups shared by the capture tests.</summary>
internal static class CaptureScene
{
    /// <summary>A one-face quad with corners 0, u, u+v, v from the origin (its normal is u x v).</summary>
    public static Mesh Quad(Point3d origin, Vector3d u, Vector3d v)
    {
        var mesh = new Mesh();
        foreach (var p in new[] { origin, origin + u, origin + u + v, origin + v })
            mesh.Vertices.Add(p.X, p.Y, p.Z);
        mesh.Faces.AddFace(0, 1, 2, 3);
        return mesh;
    }

    /// <summary>A horizontal quad, counter-clockwise seen from above (+Z normal).</summary>
    public static Mesh FlatQuad(double x0, double x1, double y0, double y1, double z) =>
        Quad(new Point3d(x0, y0, z), new Vector3d(x1 - x0, 0, 0), new Vector3d(0, y1 - y0, 0));

    /// <summary>Looks straight down at the origin from z = 100 with +Y up, so +X is right in the image.</summary>
    public static void UseTopView(RhinoViewport viewport)
    {
        viewport.SetCameraLocations(new Point3d(0, 0, 0), new Point3d(0, 0, 100));
        viewport.CameraUp = new Vector3d(0, 1, 0);
    }

    /// <summary>The pixel where a world point lands in a capture with the viewport's aspect.</summary>
    public static Color At(Bitmap bitmap, RhinoViewport viewport, double x, double y, double z)
    {
        var client = viewport.WorldToClient(new Point3d(x, y, z));
        return bitmap.GetPixel(
            (int)(client.X * bitmap.Width / viewport.Bounds.Width),
            (int)(client.Y * bitmap.Height / viewport.Bounds.Height));
    }

    public static (int R, int G, int B) Rgb(Color color) => (color.R, color.G, color.B);
}
