using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Rhino.Display;
using Rhino.DocObjects;

namespace MelneTo.Services
{
    /// <summary>
    /// Paints each mesh vertex with its world-space normal as a colour (the "CalsavexNormal" tile).
    /// The fixed Guid identifies this analysis mode to Rhino.
    /// </summary>
    [Guid("AEF1CC12-4746-4453-80EB-1F761C3F9CD1")]
    public sealed class WorldNormalAnalysisMode : VisualAnalysisMode
    {
        private static readonly object Sync = new object();
        private static WorldNormalAnalysisMode? _instance;

        /// <summary>
        /// Reuses a mode Rhino already knows and registers one otherwise; null when Rhino can do
        /// neither. The lock keeps concurrent first calls from registering twice.
        /// </summary>
        public static WorldNormalAnalysisMode? Instance
        {
            get
            {
                lock (Sync)
                {
                    if (_instance == null)
                    {
                        _instance = Find(typeof(WorldNormalAnalysisMode)) as WorldNormalAnalysisMode
                            ?? Register(typeof(WorldNormalAnalysisMode)) as WorldNormalAnalysisMode;
                    }

                    return _instance;
                }
            }
        }

        public override string Name => "CalsavexNormal";

        public override AnalysisStyle Style => AnalysisStyle.FalseColor;

        public override bool ObjectSupportsAnalysisMode(RhinoObject obj)
        {
            // Same geometry as the layer-colour mode: only objects that yield render meshes can
            // carry per-vertex colours.
            return obj is BrepObject || obj is MeshObject || obj is ExtrusionObject || obj is SubDObject;
        }

        public override bool ShowIsoCurves => false;

        protected override void SetUpDisplayAttributes(RhinoObject obj, DisplayPipelineAttributes attrs)
        {
            // Vertex colours on a white, unlit object with no edges, curves or transparency, so the
            // tile shows the normal colours and nothing else.
            attrs.SetFill(Color.Black);
            attrs.ShadingEnabled = true;
            attrs.ShadeVertexColors = true;
            attrs.UseLightColor = false;
            attrs.ShowSurfaceEdges = false;
            attrs.ShowCurves = false;
            attrs.ShowIsoCurves = false;
            attrs.ShowMeshEdges = false;
            attrs.ShowMeshNakedEdges = false;
            attrs.ShowMeshNonmanifoldEdges = false;
            attrs.ShowSubDBoundary = false;
            attrs.ShowSubDCreases = false;
            attrs.ShowSubDEdges = false;
            attrs.ShowSubDNonmanifoldEdges = false;
            attrs.ShadowsOn = false;
            attrs.CastShadows = false;
            attrs.CustomGroundPlaneOn = false;
            attrs.DisableTransparency = true;
            attrs.UseAssignedObjectMaterial = false;
            attrs.UseCustomObjectMaterial = false;
            attrs.UseCustomObjectColor = false;
            attrs.AmbientLightingColor = Color.White;
            attrs.ObjectColor = Color.White;
        }

        protected override void UpdateVertexColors(RhinoObject obj, Rhino.Geometry.Mesh[] meshes)
        {
            if (meshes == null || meshes.Length == 0)
            {
                return;
            }

            foreach (var mesh in meshes)
            {
                if (mesh == null || mesh.Vertices.Count == 0)
                {
                    continue;
                }

                if (mesh.Normals.Count != mesh.Vertices.Count)
                {
                    mesh.Normals.ComputeNormals();
                }

                // One colour per vertex: a list of the wrong length is rebuilt, otherwise the
                // entries are overwritten in place.
                var rebuild = mesh.VertexColors.Count != mesh.Vertices.Count;
                if (rebuild)
                {
                    mesh.VertexColors.Clear();
                }

                for (int i = 0; i < mesh.Vertices.Count; i++)
                {
                    var color = i < mesh.Normals.Count
                        ? NormalToColor(mesh.Normals[i].X, mesh.Normals[i].Y, mesh.Normals[i].Z)
                        : NormalToColor(0, 0, 0);
                    if (rebuild)
                    {
                        mesh.VertexColors.Add(color);
                    }
                    else
                    {
                        mesh.VertexColors.SetColor(i, color);
                    }
                }
            }
        }

        /// <summary>
        /// Maps a normal to RGB as (n * 0.5 + 0.5) * 255 per axis after normalising it, so +X is
        /// red, +Y green and +Z blue: (0, 0, 1) gives (128, 128, 255). A zero or invalid vector
        /// gives mid grey (128, 128, 128).
        /// </summary>
        internal static Color NormalToColor(double x, double y, double z)
        {
            var length = Math.Sqrt((x * x) + (y * y) + (z * z));
            if (!(length > 0) || double.IsInfinity(length))
            {
                return Color.FromArgb(128, 128, 128);
            }

            return Color.FromArgb(ToChannel(x / length), ToChannel(y / length), ToChannel(z / length));
        }

        private static int ToChannel(double component)
        {
            return (int)Math.Round((Math.Clamp(component, -1d, 1d) * 0.5 + 0.5) * 255d);
        }
    }
}
