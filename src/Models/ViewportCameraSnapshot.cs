using Rhino.Display;
using Rhino.Geometry;

namespace MelneTo.Models;

/// <summary>
/// Camera of a viewport kept as plain numbers, so it can be stored as JSON beside a generated image
/// and applied to a viewport later to restore the view.
/// </summary>
public sealed class ViewportCameraSnapshot
{
    public double LocationX { get; set; }
    public double LocationY { get; set; }
    public double LocationZ { get; set; }
    public double TargetX { get; set; }
    public double TargetY { get; set; }
    public double TargetZ { get; set; }
    public double UpX { get; set; }
    public double UpY { get; set; }
    public double UpZ { get; set; } = 1d;
    public bool IsParallelProjection { get; set; }
    public double LensLength { get; set; } = 50d;
    public double FrustumLeft { get; set; }
    public double FrustumRight { get; set; }
    public double FrustumBottom { get; set; }
    public double FrustumTop { get; set; }
    public double FrustumNear { get; set; }
    public double FrustumFar { get; set; }

    public static ViewportCameraSnapshot Capture(RhinoViewport viewport)
    {
        if (viewport is null)
            throw new ArgumentNullException(nameof(viewport));

        var location = viewport.CameraLocation;
        var target = viewport.CameraTarget;
        var up = viewport.CameraUp;
        var snapshot = new ViewportCameraSnapshot
        {
            LocationX = location.X,
            LocationY = location.Y,
            LocationZ = location.Z,
            TargetX = target.X,
            TargetY = target.Y,
            TargetZ = target.Z,
            UpX = up.X,
            UpY = up.Y,
            UpZ = up.Z,
            IsParallelProjection = viewport.IsParallelProjection,
            LensLength = viewport.Camera35mmLensLength
        };

        if (viewport.GetFrustum(out var left, out var right, out var bottom, out var top, out var near, out var far))
        {
            snapshot.FrustumLeft = left;
            snapshot.FrustumRight = right;
            snapshot.FrustumBottom = bottom;
            snapshot.FrustumTop = top;
            snapshot.FrustumNear = near;
            snapshot.FrustumFar = far;
        }

        return snapshot;
    }

    /// <summary>
    /// Sets the projection first, then the camera, so the projection change cannot move the
    /// restored camera. For a parallel view the stored frustum restores the zoom; a snapshot
    /// without a valid frustum (left not below right, or bottom not below top) keeps the
    /// viewport's own. The caller redraws.
    /// </summary>
    public void ApplyTo(RhinoViewport viewport)
    {
        if (viewport is null)
            return;

        if (IsParallelProjection)
        {
            viewport.ChangeToParallelProjection(true);
        }
        else
        {
            viewport.ChangeToPerspectiveProjection(true, LensLength > 0 ? LensLength : 50d);
        }

        viewport.SetCameraLocations(new Point3d(TargetX, TargetY, TargetZ), new Point3d(LocationX, LocationY, LocationZ));
        viewport.CameraUp = new Vector3d(UpX, UpY, UpZ);

        if (IsParallelProjection && FrustumLeft < FrustumRight && FrustumBottom < FrustumTop)
        {
            var projection = new Rhino.DocObjects.ViewportInfo(viewport);
            if (projection.SetFrustum(FrustumLeft, FrustumRight, FrustumBottom, FrustumTop, FrustumNear, FrustumFar))
                viewport.SetViewProjection(projection, false);
        }
    }
}
