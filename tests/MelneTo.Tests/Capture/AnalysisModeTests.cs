/*
 * Checks the vertex colours that the semantic-layer and world-normal analysis modes write when
 * enabled on a mesh object in a fresh document. Each test builds one-face quads with the shared
 * CaptureScene helpers, adds them to the document on chosen layers or with chosen normals, enables
 * a mode, and compares every vertex colour. The expected values come from layer-path keywords,
 * with grey when nothing matches, and from the normal-to-RGB mapping.
 */
using System.Drawing;
using MelneTo.Services;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static MelneTo.Tests.Capture.CaptureScene;

namespace MelneTo.Tests.Capture;

/// <summary>
/// The two analysis modes colour a mesh's vertices when Rhino enables them on its object
/// (EnableVisualAnalysisMode calls their UpdateVertexColors with the object's mesh).
/// </summary>
[Collection(RhinoCollection.Name)]
public sealed class AnalysisModeTests : IDisposable
{
    /// <summary>
    /// Create also makes this document the active one; Dispose clears it so the next test in the
    /// collection starts without one.
    /// </summary>
    private readonly RhinoDoc _doc = RhinoDoc.Create("analysis");

    public void Dispose() => RhinoDoc.ActiveDoc = null;

    /// <summary>
    /// Alpha is dropped, so only RGB is compared.
    /// </summary>
    private static List<(int R, int G, int B)> Colours(Mesh mesh) => mesh.VertexColors.Select(Rgb).ToList();

    /// <summary>
    /// A quad has four vertices, so a correct pass gives four equal colours.
    /// </summary>
    private static List<(int R, int G, int B)> Four(int r, int g, int b) => Enumerable.Repeat((r, g, b), 4).ToList();

    [Theory]
    [InlineData("Muros", 122, 146, 126)]
    [InlineData("Floor", 114, 126, 150)]
    [InlineData("Estructura::Beams", 148, 136, 112)]
    [InlineData("Glass", 110, 138, 144)]
    [InlineData("Carpinteria", 132, 122, 150)]
    [InlineData("Roof", 126, 118, 138)]
    [InlineData("Terreno", 128, 118, 104)]
    [InlineData("Mobiliario", 136, 136, 136)] // no keyword: neutral grey
    public void SemanticLayer_ColoursEveryVertexByTheLayerPathKeyword(string layerPath, int r, int g, int b)
    {
        var mesh = FlatQuad(0, 1, 0, 1, 0);
        // The "Default" layer already holds index 0, so the new layer's index is at least 1.
        var obj = _doc.Objects.AddMesh(mesh, _doc.Layers.Add(layerPath));

        Assert.True(obj.EnableVisualAnalysisMode(SemanticLayerAnalysisMode.Instance, true));

        Assert.Equal(Four(r, g, b), Colours(mesh));
    }

    [Fact]
    public void SemanticLayer_ReplacesStaleColourLists_AndGivesGreyWithoutAValidLayer()
    {
        // A list with one colour and a list already full of red both have to end with four "Muros"
        // colours.
        var layer = _doc.Layers.Add("Muros");
        var shortList = FlatQuad(0, 1, 0, 1, 0);
        shortList.VertexColors.Add(Color.Red);
        var fullList = FlatQuad(0, 1, 0, 1, 0);
        for (var i = 0; i < 4; i++)
            fullList.VertexColors.Add(Color.Red);
        // Index 99 names no layer in this document.
        var badLayer = _doc.Objects.AddMesh(FlatQuad(0, 1, 0, 1, 0), 99);
        // This object is never added to a document, so it has no layers to look up.
        var noDocument = new MeshObject(FlatQuad(0, 1, 0, 1, 0));

        var mode = SemanticLayerAnalysisMode.Instance;
        foreach (var obj in new[] { _doc.Objects.AddMesh(shortList, layer), _doc.Objects.AddMesh(fullList, layer), badLayer, noDocument })
            obj.EnableVisualAnalysisMode(mode, true);

        Assert.Equal(Four(122, 146, 126), Colours(shortList));
        Assert.Equal(Four(122, 146, 126), Colours(fullList));
        Assert.Equal(Four(136, 136, 136), Colours((Mesh)badLayer.Geometry!));
        Assert.Equal(Four(136, 136, 136), Colours((Mesh)noDocument.Geometry!));
    }

    /// <summary>
    /// A quad facing (1, 0, -1): the unit normal (0.707, 0, -0.707) maps axis by axis to R, G, B as
    /// (n * 0.5 + 0.5) * 255, so one oblique normal checks the channel order, the sign and the scaling.
    /// </summary>
    [Fact]
    public void WorldNormal_ColoursEveryVertexByItsComputedWorldNormal()
    {
        var mesh = Quad(new Point3d(0, 0, 0), new Vector3d(0, -1, 0), new Vector3d(-1, 0, -1));
        var obj = _doc.Objects.AddMesh(mesh);

        Assert.True(obj.EnableVisualAnalysisMode(WorldNormalAnalysisMode.Instance!, true));

        Assert.Equal(Four(218, 128, 37), Colours(mesh));
    }

    [Fact]
    public void WorldNormal_UsesTheMeshsOwnNormals_AndGivesGreyForZeroOrInvalidOnes()
    {
        var mesh = FlatQuad(0, 1, 0, 1, 0);
        // The second normal has zero length, the third has length 2 but still gives full blue, and
        // the fourth is NaN; the two invalid ones come out grey.
        mesh.Normals.Add(0, 1, 0);
        mesh.Normals.Add(0, 0, 0);
        mesh.Normals.Add(0, 0, 2);
        mesh.Normals.Add(float.NaN, 0, 0);
        for (var i = 0; i < 4; i++)
            mesh.VertexColors.Add(Color.Red);
        var obj = _doc.Objects.AddMesh(mesh);

        obj.EnableVisualAnalysisMode(WorldNormalAnalysisMode.Instance!, true);

        Assert.Equal(new List<(int, int, int)> { (128, 255, 128), (128, 128, 128), (128, 128, 255), (128, 128, 128) }, Colours(mesh));
    }
}
