/*
 * Carries a finished mask edit back to the caller: an on-screen preview, the mask and colour-guide
 * bitmaps, and one prompt instruction for each colour in use, identified by its name and hex code.
 */
using System.Collections.Generic;
using Drawing = System.Drawing;
using Media = System.Windows.Media;

namespace MelneTo.UI.Windows;

public sealed class MaskEditorResult
{
    public required Media.Imaging.BitmapSource PreviewImage { get; init; }
    public required Drawing.Bitmap ApiMask { get; init; }
    public required Drawing.Bitmap GuideImage { get; init; }
    public List<MaskColorInstruction> Instructions { get; init; } = new();
}

public sealed class MaskColorInstruction
{
    public string ColorName { get; init; } = string.Empty;
    public string ColorHex { get; init; } = string.Empty;
    public string Prompt { get; init; } = string.Empty;
}
