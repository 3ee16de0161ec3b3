// Small stand-in for OpenAI's image-edits endpoint, used for tests and local runs; no model is run.
// This file: a minimal, binary-safe multipart/form-data parser for the request body.
using System.Text;

namespace OpenAiImageEdits;

/// <summary>One part of a multipart/form-data body.</summary>
internal sealed record FormPart(string Name, string? FileName, string? ContentType, byte[] Data)
{
    public string Text => Encoding.UTF8.GetString(Data);
}

/// <summary>A parsed multipart/form-data body.</summary>
internal sealed class MultipartForm
{
    private MultipartForm(List<FormPart> parts) => Parts = parts;

    public IReadOnlyList<FormPart> Parts { get; }

    /// <summary>Text of the first field named <paramref name="name"/>, or null.</summary>
    public string? Text(string name) => Parts.FirstOrDefault(p => p.Name == name)?.Text;

    /// <summary>Every part named <paramref name="name"/>, in order.</summary>
    public List<FormPart> All(string name) => Parts.Where(p => p.Name == name).ToList();

    /// <summary>Parses <paramref name="body"/>; null when the content type is not multipart with a boundary.</summary>
    public static MultipartForm? Parse(string? contentType, byte[] body)
    {
        var boundary = HeaderParam(contentType, "boundary");
        if (contentType == null
            || !contentType.TrimStart().StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrEmpty(boundary))
            return null;

        var delimiter = Encoding.ASCII.GetBytes("--" + boundary);
        var nextDelimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
        var headerEnd = "\r\n\r\n"u8.ToArray();
        var parts = new List<FormPart>();

        var pos = body.AsSpan().IndexOf(delimiter);
        while (pos >= 0)
        {
            var start = pos + delimiter.Length;
            if (start + 2 > body.Length || (body[start] == '-' && body[start + 1] == '-'))
                break; // closing delimiter
            var lineEnd = body.AsSpan(start).IndexOf("\r\n"u8);
            if (lineEnd < 0)
                break;
            start += lineEnd + 2;

            var end = body.AsSpan(start).IndexOf(nextDelimiter);
            if (end < 0)
                break;
            var part = body.AsSpan(start, end);
            var split = part.IndexOf(headerEnd);
            var headers = split < 0 ? string.Empty : Encoding.UTF8.GetString(part[..split]);
            var data = split < 0 ? Array.Empty<byte>() : part[(split + headerEnd.Length)..].ToArray();

            string? disposition = null, partType = null;
            foreach (var line in headers.Split("\r\n"))
            {
                var colon = line.IndexOf(':');
                if (colon <= 0) continue;
                var key = line[..colon].Trim();
                var value = line[(colon + 1)..].Trim();
                if (key.Equals("Content-Disposition", StringComparison.OrdinalIgnoreCase)) disposition = value;
                else if (key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) partType = value;
            }

            var name = HeaderParam(disposition, "name");
            if (name != null)
                parts.Add(new FormPart(name, HeaderParam(disposition, "filename"), partType, data));

            pos = start + end + 2;
        }

        return new MultipartForm(parts);
    }

    /// <summary>Value of <c>key=value</c> or <c>key="value"</c> in a header such as Content-Type.</summary>
    private static string? HeaderParam(string? header, string key)
    {
        if (header == null) return null;
        foreach (var piece in header.Split(';').Skip(1))
        {
            var eq = piece.IndexOf('=');
            if (eq < 0 || !piece[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
            var value = piece[(eq + 1)..].Trim();
            return value.Length >= 2 && value[0] == '"' && value[^1] == '"' ? value[1..^1] : value;
        }
        return null;
    }
}
