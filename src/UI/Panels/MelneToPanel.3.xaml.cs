using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MelneTo.App.Branding;
using MelneTo.App.Configuration;
using MelneTo.App.Generation;
using MelneTo.App.Rhino;
using MelneTo.App.Runtime;
using MelneTo.App.UI;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using RhinoWindows = Rhino.UI.Interop.RhinoWindows;

namespace MelneTo.UI.Panels;

public partial class MelneToPanel : UserControl
{
    public static Guid PanelId { get; } = new("5c9ca56d-87f1-4d2e-98ee-c18f03df5426");
    /// <summary>
    /// One shared client serves every avatar download, so repeated requests reuse its connections
    /// instead of opening new sockets.
    /// </summary>
    private static readonly HttpClient AvatarHttpClient = new();

    /// <summary>
    /// Engine names are matched case-insensitively. Both engines currently offer the same two model
    /// ids, so a model chosen under one engine stays valid after switching to the other.
    /// </summary>
    private static readonly Dictionary<string, string[]> EngineModelOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Calsavex Cloud"] = new[] { "gpt-image-1.5", "gpt-image-2" },
        ["OpenAI API"] = new[] { "gpt-image-1.5", "gpt-image-2" }
    };

    private sealed class ProviderExecutionSettings
    {
        public string DisplayName { get; init; } = string.Empty;
        public string ApiKey { get; init; } = string.Empty;
        public string AdminKey { get; init; } = string.Empty;
        public string Endpoint { get; init; } = string.Empty;
        public bool SupportsStyleAnalysis { get; init; }
        public bool TrackOpenAiUsage { get; init; }
    }

    /// <summary>
    /// The counts are stored apart from the lists, so a caller can report included references and
    /// technical images without re-counting.
    /// </summary>
    private sealed class OpenAiPackBuildResult
    {
        /// <summary>
        /// The pack owns these bitmaps, and whoever consumes the result must dispose them.
        /// </summary>
        public List<Bitmap> Images { get; init; } = new List<Bitmap>();
        public List<string> ReferenceTitles { get; init; } = new List<string>();
        public List<string> TechnicalTileKeys { get; init; } = new List<string>();
        public int IncludedReferenceCount { get; init; }
        public int TechnicalImageCount { get; init; }
    }
}
