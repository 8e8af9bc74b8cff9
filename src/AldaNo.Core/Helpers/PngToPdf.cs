using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Wraps a PNG image in a one-page PDF that carries it at its own size.
/// <para>
/// The picture is decoded rather than embedded, because the PDF image carries RGB and no alpha
/// channel: each pixel is composited onto white first. The work is mechanical — inverting the
/// PNG's five scanline filters and the flate stream they sit in.
/// </para>
/// </summary>
public static class PngToPdf
{
    /// <summary>
    /// The fixed eight-byte PNG file signature every PNG must begin with.
    /// </summary>
    private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    /// <summary>
    /// The bytes of a one-page PDF holding <paramref name="png"/>, which has been composited down
    /// its alpha channel onto white first.
    /// </summary>
    /// <param name="pixelsPerPoint">
    /// The number of pixels the picture has to a point — how big it prints.
    /// </param>
    public static byte[] Convert(byte[] png, double pixelsPerPoint = 1)
    {
        // Zero or negative would give an infinite or negative page size.
        if (pixelsPerPoint <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pixelsPerPoint));
        }

        var (width, height, rgb) = DecodeRgb(png);

        // One content stream, scaling the image's unit square up to the page, and one image object.
        var w = Number(width / pixelsPerPoint);
        // Two decimals, invariant culture: 300 pixels at 2 pixels per point gives "150"; at 7 it
        // gives "42.86", never "42,86".
        var h = Number(height / pixelsPerPoint);
        // The cm matrix stretches the image's unit square to w by h points, filling the MediaBox
        // exactly.
        var content = Encoding.ASCII.GetBytes($"q {w} 0 0 {h} 0 0 cm /Img Do Q");
        var deflated = Deflate(rgb);

        using var pdf = new MemoryStream();
        var offsets = new List<long>();

        void Write(string text) => pdf.Write(Encoding.ASCII.GetBytes(text));
        void Object(string header)
        {
            // Offsets are recorded before each header so the cross-reference table can point at
            // them; object numbers follow call order, so the "2 0 R", "4 0 R" and "5 0 R"
            // references below depend on this order.
            offsets.Add(pdf.Position);
            Write($"{offsets.Count} 0 obj\n{header}");
        }

        Write("%PDF-1.4\n");
        Object("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        Object("<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n");
        Object($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {w} {h}] /Contents 4 0 R " +
               "/Resources << /XObject << /Img 5 0 R >> >> >>\nendobj\n");
        Object($"<< /Length {content.Length} >>\nstream\n");
        pdf.Write(content);
        Write("\nendstream\nendobj\n");
        Object($"<< /Type /XObject /Subtype /Image /Width {width} /Height {height} " +
               $"/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode " +
               $"/Length {deflated.Length} >>\nstream\n");
        pdf.Write(deflated);
        Write("\nendstream\nendobj\n");

        // The byte offset where the cross-reference table starts, written after startxref.
        var xref = pdf.Position;
        // Entry 0 is the mandatory free-list head, so there are five objects plus one entries;
        // each line must be exactly 20 bytes, hence the trailing spaces.
        Write($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
        {
            Write($"{offset:D10} 00000 n \n");
        }
        Write($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");

        return pdf.ToArray();
    }

    private static string Number(double value) =>
        value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// The image's pixels, flattened to RGB. Only 8-bit, non-interlaced RGB and RGBA images are
    /// supported.
    /// </summary>
    private static (int Width, int Height, byte[] Rgb) DecodeRgb(byte[] png)
    {
        if (png.Length < Signature.Length || !png.AsSpan(0, Signature.Length).SequenceEqual(Signature))
        {
            throw new InvalidDataException("Not a PNG image.");
        }

        var width = 0;
        var height = 0;
        var channels = 0;
        using var idat = new MemoryStream();

        // Each chunk is a 4-byte big-endian length, a 4-byte type, the data, then a 4-byte CRC;
        // the loop stops when fewer than 8 bytes remain for a header.
        for (var offset = Signature.Length; offset + 8 <= png.Length;)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(offset));
            var type = Encoding.ASCII.GetString(png, offset + 4, 4);
            var data = offset + 8;
            // Negative length covers lengths at or above 2^31 read as signed.
            if (length < 0 || data + length > png.Length)
            {
                throw new InvalidDataException("The PNG image is truncated.");
            }

            if (type == "IHDR")
            {
                width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(data));
                height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(data + 4));
                var depth = png[data + 8];
                var colorType = png[data + 9];
                var interlace = png[data + 12];
                // Colour type 2 is RGB and 6 is RGBA; anything else, including palette and
                // greyscale, is rejected.
                channels = colorType switch { 2 => 3, 6 => 4, _ => 0 };
                if (depth != 8 || channels == 0 || interlace != 0)
                {
                    throw new NotSupportedException(
                        $"Unsupported PNG format (bit depth {depth}, colour type {colorType}, interlace {interlace}).");
                }
            }
            else if (type == "IDAT")
            {
                // Image data may be split across several IDAT chunks; they form one zlib stream
                // only when joined in order.
                idat.Write(png, data, length);
            }
            else if (type == "IEND")
            {
                break;
            }

            offset = data + length + 4; // skip the chunk's CRC
        }

        // Also catches a file that never had an IHDR chunk, since the sizes stay zero.
        if (width <= 0 || height <= 0)
        {
            throw new InvalidDataException("The PNG image has no header.");
        }

        var stride = width * channels;
        // Each scanline carries one leading filter-type byte: a 10-pixel RGBA row takes 41 bytes.
        var filtered = new byte[(stride + 1) * height];
        idat.Position = 0;
        using (var zlib = new ZLibStream(idat, CompressionMode.Decompress))
        {
            // Throws if the stream holds fewer bytes than the header promises.
            zlib.ReadExactly(filtered);
        }

        // Each pixel is composited onto white, channel by channel, with rounding.
        var rgb = new byte[width * height * 3];
        // The row above the first one is treated as all zeros, which the freshly allocated buffer
        // provides.
        var prev = new byte[stride];
        var row = new byte[stride];
        for (var y = 0; y < height; y++)
        {
            var line = y * (stride + 1);
            Unfilter(filtered[line], filtered.AsSpan(line + 1, stride), prev, row, channels);
            for (var x = 0; x < width; x++)
            {
                var alpha = channels == 4 ? row[x * 4 + 3] : (byte)255;
                for (var channel = 0; channel < 3; channel++)
                {
                    rgb[(y * width + x) * 3 + channel] =
                        (byte)((row[x * channels + channel] * alpha + 255 * (255 - alpha) + 127) / 255);
                }
            }
            (prev, row) = (row, prev);
        }

        return (width, height, rgb);
    }

    /// <summary>PNG's scanline filters, run in reverse: each byte holds the difference from a
    /// predictor built from the row above and the pixel to its left.</summary>
    private static void Unfilter(byte filter, ReadOnlySpan<byte> row, byte[] previous, byte[] current, int bytesPerPixel)
    {
        for (var i = 0; i < row.Length; i++)
        {
            // Bytes before the first full pixel have no left neighbour and use zero, as the PNG
            // filters define.
            var left = i >= bytesPerPixel ? current[i - bytesPerPixel] : 0;
            var up = previous[i];
            var upLeft = i >= bytesPerPixel ? previous[i - bytesPerPixel] : 0;
            var predictor = filter switch
            {
                0 => 0,
                1 => left,
                2 => up,
                3 => (left + up) / 2,
                4 => Paeth(left, up, upLeft),
                _ => throw new InvalidDataException($"Unknown PNG row filter {filter}."),
            };
            // Sums wrap modulo 256 through the byte cast, which is how the filters are defined.
            current[i] = (byte)(row[i] + predictor);
        }
    }

    private static int Paeth(int left, int up, int upLeft)
    {
        var guess = left + up - upLeft;
        var leftDistance = Math.Abs(guess - left);
        var upDistance = Math.Abs(guess - up);
        var upLeftDistance = Math.Abs(guess - upLeft);
        // Ties go to left, then up, then upper-left; a different order would decode wrong pixels.
        return leftDistance <= upDistance && leftDistance <= upLeftDistance
            ? left : upDistance <= upLeftDistance ? up : upLeft;
    }

    private static byte[] Deflate(byte[] data)
    {
        using var output = new MemoryStream();
        // leaveOpen keeps the buffer readable after the zlib stream is disposed, which is what
        // flushes the final block.
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(data);
        }
        return output.ToArray();
    }
}
