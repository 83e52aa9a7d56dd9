/*
 * Decodes a screenshot PNG into a plain RGBA byte array for pixel checks. It walks the chunks,
 * reads width and height from the header, joins all image data, inflates it with zlib, and then
 * undoes each row's filter in place. It assumes 8-bit RGBA without interlacing, at four bytes a
 * pixel.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace QuantumFarm.Tests;

/// <summary>Reads the 8-bit RGBA PNG files that the host's screenshot writes.</summary>
public sealed class Png
{
    private readonly byte[] pixels;

    public Png(string path)
    {
        byte[] file = File.ReadAllBytes(path);
        var data = new MemoryStream();
        // Chunks start after the 8-byte signature. Each is a 4-byte length, a 4-byte type, the
        // data and a 4-byte CRC, hence the step of length + 12.
        for (int at = 8; at < file.Length;)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(at));
            string type = System.Text.Encoding.ASCII.GetString(file, at + 4, 4);
            if (type == "IHDR")
            {
                this.Width = BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(at + 8));
                this.Height = BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(at + 12));
            }
            else if (type == "IDAT")
                data.Write(file, at + 8, length);
            at += length + 12;
        }
        data.Position = 0;
        var raw = new MemoryStream();
        // ZLibStream reads the zlib wrapper that PNG image data carries, so the joined IDAT bytes
        // inflate directly.
        new ZLibStream(data, CompressionMode.Decompress).CopyTo(raw);
        byte[] rows = raw.ToArray();
        int stride = this.Width * 4;
        this.pixels = new byte[stride * this.Height];
        for (int y = 0; y < this.Height; y++)
        {
            // In the inflated data, each row has one filter byte before its stride bytes, so row y
            // starts at y * (stride + 1).
            byte filter = rows[y * (stride + 1)];
            for (int i = 0; i < stride; i++)
            {
                // Neighbours come from output already decoded, one pixel (four bytes) to the left
                // and one row up, and they count as zero off the image's edge.
                int left = i >= 4 ? this.pixels[y * stride + i - 4] : 0;
                int up = y > 0 ? this.pixels[(y - 1) * stride + i] : 0;
                int upLeft = i >= 4 && y > 0 ? this.pixels[(y - 1) * stride + i - 4] : 0;
                int p = left + up - upLeft;
                int paeth = Math.Abs(p - left) <= Math.Abs(p - up) && Math.Abs(p - left) <= Math.Abs(p - upLeft) ? left : Math.Abs(p - up) <= Math.Abs(p - upLeft) ? up : upLeft;
                // Filter 1 adds left, 2 adds up, 3 the floor of their average and 4 the Paeth
                // pick. The byte cast keeps the sum modulo 256, so 200 + 100 stores 44.
                int value = rows[y * (stride + 1) + 1 + i] + filter switch { 1 => left, 2 => up, 3 => (left + up) / 2, 4 => paeth, _ => 0 };
                this.pixels[y * stride + i] = (byte)value;
            }
        }
    }

    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary>
    /// Returns red, green and blue at (x, y); alpha is not read.
    /// </summary>
    public (byte R, byte G, byte B) this[int x, int y] => (this.pixels[(y * this.Width + x) * 4], this.pixels[(y * this.Width + x) * 4 + 1], this.pixels[(y * this.Width + x) * 4 + 2]);

    /// <summary>Counts the pixels of a colour inside a screen rectangle.</summary>
    public int Count(int left, int top, int right, int bottom, (byte, byte, byte) color)
    {
        int count = 0;
        // The rectangle is half-open, with right and bottom excluded, and clipped to the image, so
        // negative or oversized bounds still count only pixels on the image.
        for (int x = Math.Max(0, left); x < Math.Min(this.Width, right); x++)
            for (int y = Math.Max(0, top); y < Math.Min(this.Height, bottom); y++)
                count += this[x, y] == color ? 1 : 0;
        return count;
    }
}
