/*
 * Saves a WPF image to disk with an attribution text embedded in the encoded file. Save picks JPEG
 * for .jpg or .jpeg paths and PNG for any other path, encodes the image, then splices the text
 * into the bytes: a comment segment right after the JPEG start marker, or two tEXt chunks right
 * after the PNG header chunk. When the encoded bytes lack the expected structure, they are written
 * unchanged, so the image is still saved without the attribution.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Media.Imaging;

namespace MelneTo.Services;

public static class ImageAttributionMetadata
{
    public const string ConceptUrl = "https://studio.example/app/concept";

    public static void Save(BitmapSource source, string filePath)
    {
        if (source is null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("A destination path is required.", nameof(filePath));
        }

        var isJpeg = filePath.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
            || filePath.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase);

        var encoded = Encode(source, isJpeg);
        var decorated = isJpeg ? AddJpegComment(encoded) : AddPngTextChunks(encoded);
        File.WriteAllBytes(filePath, decorated);
    }

    private static byte[] Encode(BitmapSource source, bool isJpeg)
    {
        // JPEG is encoded at quality 95; PNG is lossless and has no quality setting.
        BitmapEncoder encoder = isJpeg
            ? new JpegBitmapEncoder { QualityLevel = 95 }
            : new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));

        using var buffer = new MemoryStream();
        encoder.Save(buffer);
        return buffer.ToArray();
    }

    private static byte[] AddJpegComment(byte[] jpeg)
    {
        // Bytes not starting with the JPEG start-of-image marker are returned as they are.
        if (jpeg.Length < 2 || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
        {
            return jpeg;
        }

        var comment = Encoding.ASCII.GetBytes("MelneTo: " + ConceptUrl);
        // The two-byte length field counts itself plus the text but not the marker, so the output
        // grows by the text plus 4 bytes for marker and length.
        var segmentLength = comment.Length + 2;
        var output = new byte[jpeg.Length + comment.Length + 4];

        // Layout: start marker, comment marker, big-endian length, text, then the rest of the
        // original file after its own start marker.
        output[0] = 0xFF;
        output[1] = 0xD8;
        output[2] = 0xFF;
        output[3] = 0xFE;
        output[4] = (byte)(segmentLength >> 8);
        output[5] = (byte)segmentLength;
        Buffer.BlockCopy(comment, 0, output, 6, comment.Length);
        Buffer.BlockCopy(jpeg, 2, output, comment.Length + 6, jpeg.Length - 2);
        return output;
    }

    private static byte[] AddPngTextChunks(byte[] png)
    {
        ReadOnlySpan<byte> signature = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
        // Bytes without the eight-byte PNG signature are returned unchanged.
        if (png.Length < signature.Length || !png.AsSpan(0, signature.Length).SequenceEqual(signature))
        {
            return png;
        }

        using var buffer = new MemoryStream(png.Length + 256);
        buffer.Write(png, 0, signature.Length);
        var offset = signature.Length;
        var inserted = false;

        // Each chunk is 4 length bytes, 4 type bytes, the data and a 4-byte CRC, hence length +
        // 12; the loop runs while a whole empty chunk still fits.
        while (offset + 12 <= png.Length)
        {
            var length = ReadBigEndianInt32(png, offset);
            var total = length + 12;
            // A length with its top bit set reads as negative; that, or a chunk running past the
            // end, means the chunk layout is broken, so the original bytes are returned.
            if (length < 0 || offset + total > png.Length)
            {
                return png;
            }

            buffer.Write(png, offset, total);

            var isImageHeader = png[offset + 4] == (byte)'I'
                && png[offset + 5] == (byte)'H'
                && png[offset + 6] == (byte)'D'
                && png[offset + 7] == (byte)'R';
            // The text chunks go right after the header chunk, which PNG places first; the
            // inserted flag keeps a second header from adding them twice.
            if (!inserted && isImageHeader)
            {
                WritePngTextChunk(buffer, "MelneTo", ConceptUrl);
                WritePngTextChunk(buffer, "Software", "MelneTo");
                inserted = true;
            }

            offset += total;
        }

        // Without a header chunk nothing was added, so the original bytes are returned.
        return inserted ? buffer.ToArray() : png;
    }

    private static void WritePngTextChunk(Stream stream, string keyword, string value)
    {
        var type = Encoding.ASCII.GetBytes("tEXt");
        // Keyword and text are separated by one zero byte, as tEXt requires, and both are encoded
        // as ASCII.
        var payload = Encoding.ASCII.GetBytes(keyword + "\0" + value);
        WriteBigEndianInt32(stream, payload.Length);
        stream.Write(type, 0, type.Length);
        stream.Write(payload, 0, payload.Length);

        // The CRC covers the chunk type and data, not the length field.
        var crcInput = new byte[type.Length + payload.Length];
        Buffer.BlockCopy(type, 0, crcInput, 0, type.Length);
        Buffer.BlockCopy(payload, 0, crcInput, type.Length, payload.Length);
        WriteBigEndianInt32(stream, (int)ComputeCrc32(crcInput));
    }

    private static int ReadBigEndianInt32(byte[] buffer, int offset)
    {
        return (buffer[offset] << 24)
            | (buffer[offset + 1] << 16)
            | (buffer[offset + 2] << 8)
            | buffer[offset + 3];
    }

    private static void WriteBigEndianInt32(Stream stream, int value)
    {
        stream.WriteByte((byte)(value >> 24));
        stream.WriteByte((byte)(value >> 16));
        stream.WriteByte((byte)(value >> 8));
        stream.WriteByte((byte)value);
    }

    /// <summary>
    /// Bitwise CRC-32 in reflected form, starting from all ones and inverted at the end, as PNG
    /// uses for chunk checks.
    /// </summary>
    private static uint ComputeCrc32(byte[] data)
    {
        var crc = uint.MaxValue;
        foreach (var value in data)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1u) == 0u ? crc >> 1 : 0xEDB88320u ^ (crc >> 1);
            }
        }

        return ~crc;
    }
}
