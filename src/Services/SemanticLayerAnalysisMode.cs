/*
 * A Rhino visual analysis mode that gives Brep, mesh, extrusion and SubD objects a flat, unlit
 * colour chosen from keywords in the full path of their layer. SetUpDisplayAttributes sets up a
 * vertex-coloured, shadowless shaded display with grey surface edges. UpdateVertexColors then
 * paints every vertex of each render mesh with the colour ResolveSemanticColor picks for the
 * object. A single shared instance is reached through Instance.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;

namespace MelneTo.Services
{
    [Guid("FBC4C4B6-1371-40C4-B1BC-071C38C8DB5C")]
    public sealed class SemanticLayerAnalysisMode : VisualAnalysisMode
    {
        private static readonly object Sync = new object();
        private static SemanticLayerAnalysisMode _instance;

        /// <summary>
        /// Lazily created under a lock, so concurrent first calls get the same object. It first
        /// reuses a mode already found by type, then tries registering one, and only constructs a
        /// plain instance if both return null.
        /// </summary>
        public static SemanticLayerAnalysisMode Instance
        {
            get
            {
                lock (Sync)
                {
                    if (_instance == null)
                    {
                        _instance = Find(typeof(SemanticLayerAnalysisMode)) as SemanticLayerAnalysisMode
                            ?? Register(typeof(SemanticLayerAnalysisMode)) as SemanticLayerAnalysisMode
                            ?? new SemanticLayerAnalysisMode();
                    }

                    return _instance;
                }
            }
        }

        public override string Name => "CalsavexSemanticLayer";

        public override AnalysisStyle Style => AnalysisStyle.FalseColor;

        public override bool ObjectSupportsAnalysisMode(RhinoObject obj)
        {
            // Curves, points and other object types are not given this analysis colouring.
            return obj is BrepObject || obj is MeshObject || obj is ExtrusionObject || obj is SubDObject;
        }

        public override bool ShowIsoCurves => false;

        protected override void SetUpDisplayAttributes(RhinoObject obj, DisplayPipelineAttributes attrs)
        {
            // Vertex colours are shown without light colour, with white ambient light and white
            // object colour. Materials, custom colours, transparency and shadows are all turned
            // off, so the vertex colour from UpdateVertexColors is what appears. Only surface
            // edges remain, drawn in (190,190,190) at thickness 1.
            attrs.SetFill(Color.Black);
            attrs.ShadingEnabled = true;
            attrs.ShadeVertexColors = true;
            attrs.UseLightColor = false;
            attrs.ShowSurfaceEdges = true;
            attrs.SurfaceEdgeColor = Color.FromArgb(190, 190, 190);
            attrs.SurfaceEdgeThickness = 1;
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
            attrs.UseSingleCurveColor = false;
            attrs.AmbientLightingColor = Color.White;
            attrs.ObjectColor = Color.White;
        }

        protected override void UpdateVertexColors(RhinoObject obj, Rhino.Geometry.Mesh[] meshes)
        {
            // Null or empty mesh arrays, and individual null or vertex-less meshes below, are
            // skipped without error.
            if (meshes == null || meshes.Length == 0)
            {
                return;
            }

            var semanticColor = ResolveSemanticColor(obj);
            foreach (var mesh in meshes)
            {
                if (mesh == null || mesh.Vertices.Count == 0)
                {
                    continue;
                }

                // When the colour list is not one colour per vertex, it is rebuilt so the counts
                // match. Otherwise each existing entry is overwritten, and either way every vertex
                // ends up the same colour.
                if (mesh.VertexColors.Count != mesh.Vertices.Count)
                {
                    mesh.VertexColors.Clear();
                    for (int i = 0; i < mesh.Vertices.Count; i++)
                    {
                        mesh.VertexColors.Add(semanticColor);
                    }

                    continue;
                }

                for (int i = 0; i < mesh.VertexColors.Count; i++)
                {
                    mesh.VertexColors.SetColor(i, semanticColor);
                }
            }
        }

        private static Color ResolveSemanticColor(RhinoObject obj)
        {
            string path = string.Empty;

            // A missing document or an out-of-range layer index leaves the path empty, which falls
            // through to the default grey (136,136,136).
            if (obj.Document != null && obj.Attributes.LayerIndex >= 0 && obj.Attributes.LayerIndex < obj.Document.Layers.Count)
            {
                path = obj.Document.Layers[obj.Attributes.LayerIndex].FullPath;
            }

            // Checks are plain substring matches on the lowercased path, in a fixed order, and the
            // first match wins. For example, "site::roof" gets the roof colour because roof is
            // tested before site, and "ground floor" gets the slab colour because "floor" is
            // tested before "ground".
            var normalized = (path ?? string.Empty).ToLowerInvariant();
            if (normalized.Contains("muro") || normalized.Contains("wall"))
                return Color.FromArgb(122, 146, 126);
            if (normalized.Contains("losa") || normalized.Contains("slab") || normalized.Contains("floor"))
                return Color.FromArgb(114, 126, 150);
            if (normalized.Contains("estructura") || normalized.Contains("struct") || normalized.Contains("beam") || normalized.Contains("column"))
                return Color.FromArgb(148, 136, 112);
            if (normalized.Contains("vidrio") || normalized.Contains("glass"))
                return Color.FromArgb(110, 138, 144);
            if (normalized.Contains("carp") || normalized.Contains("door") || normalized.Contains("window") || normalized.Contains("frame"))
                return Color.FromArgb(132, 122, 150);
            if (normalized.Contains("cubierta") || normalized.Contains("roof"))
                return Color.FromArgb(126, 118, 138);
            if (normalized.Contains("terreno") || normalized.Contains("site") || normalized.Contains("ground"))
                return Color.FromArgb(128, 118, 104);

            return Color.FromArgb(136, 136, 136);
        }
    }
}
