// stubs/backend — stand-in for the program's backend: the blank PNG it answers for artwork the
// catalogue lacks (a plain grey image of the asked kind's shape).
using System.IO.Compression;

namespace SolriRen.Backend;

internal static class PlaceholderImage
{
    /// <summary>Posters are 2:3, everything else (backdrops, stills) 16:9.</summary>
    public static byte[] For(string name) =>
        name.StartsWith("poster", StringComparison.OrdinalIgnoreCase) ? Png(200, 300) : Png(320, 180);

    public static byte[] Png(int width, int height)
    {
        // Filter byte 0 and RGB bytes for every row, deflated inside a zlib wrapper.
        var raw = new byte[height * (width * 3 + 1)];
        for (var i = 0; i < raw.Length; i++)
            raw[i] = i % (width * 3 + 1) == 0 ? (byte)0 : (byte)48;
        using var deflated = new MemoryStream();
        using (var z = new DeflateStream(deflated, CompressionLevel.Optimal, leaveOpen: true))
            z.Write(raw, 0, raw.Length);
        var idat = new List<byte> { 0x78, 0x9C };
        idat.AddRange(deflated.ToArray());
        idat.AddRange(BigEndian(Adler32(raw)));

        var png = new List<byte> { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        var header = new List<byte>();
        header.AddRange(BigEndian((uint)width));
        header.AddRange(BigEndian((uint)height));
        header.AddRange(new byte[] { 8, 2, 0, 0, 0 });
        Chunk(png, "IHDR", header.ToArray());
        Chunk(png, "IDAT", idat.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    private static void Chunk(List<byte> png, string type, byte[] data)
    {
        var typed = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        png.AddRange(BigEndian((uint)data.Length));
        png.AddRange(typed);
        png.AddRange(BigEndian(Crc32(typed)));
    }

    private static byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

    private static uint Adler32(byte[] data)
    {
        uint a = 1, b = 0;
        foreach (var d in data) { a = (a + d) % 65521; b = (b + a) % 65521; }
        return (b << 16) | a;
    }

    private static uint Crc32(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var d in data)
        {
            crc ^= d;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return ~crc;
    }
}
