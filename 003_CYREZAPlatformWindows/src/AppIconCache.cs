using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using CYREZA.Platform.Windows.Interop;

namespace CYREZA.Platform.Windows;

/// <summary>Keeps one PNG of each destination app's icon under
/// LocalAppData\CYREZA\AppIcons\&lt;processName&gt;.png, so a delivered-to app can be shown with
/// its icon. Best effort: the caller is in the middle of a delivery, so nothing here throws.</summary>
public static class AppIconCache
{
    private static readonly string IconsFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CYREZA", "AppIcons");

    private static uint[]? _crcTable;

    public static void CacheIfNeeded(string processName, string exePath)
    {
        try
        {
            var target = Path.Combine(IconsFolder, processName + ".png");
            // Saved once per app; an app that updates its icon keeps the first one.
            if (File.Exists(target))
                return;
            var png = ExtractIconPng(exePath);
            if (png is null)
                return;
            Directory.CreateDirectory(IconsFolder);
            File.WriteAllBytes(target, png);
        }
        catch (Exception)
        {
            // An icon is decoration; a failure leaves the row without one.
        }
    }

    /// <summary>The exe's first large icon as PNG bytes, or null when it has none or it is
    /// monochrome.</summary>
    private static byte[]? ExtractIconPng(string exePath)
    {
        if (NativeMethods.ExtractIconEx(exePath, 0, out var icon, 0, 1) == 0 || icon == 0)
            return null;
        NativeMethods.ICONINFO info = default;
        var screen = NativeMethods.GetDC(0);
        try
        {
            if (!NativeMethods.GetIconInfo(icon, out info) || info.hbmColor == 0)
                return null;
            var color = ReadBgra(screen, info.hbmColor, out var width, out var height);
            if (color is null)
                return null;
            // Icons without an alpha channel carry their transparency in the AND mask: a black
            // mask pixel is opaque.
            if (!HasAlpha(color) && ReadBgra(screen, info.hbmMask, out _, out _) is { } mask)
            {
                for (var i = 3; i < color.Length && i < mask.Length; i += 4)
                    color[i] = mask[i - 3] == 0 ? (byte)255 : (byte)0;
            }
            return EncodePng(color, width, height);
        }
        finally
        {
            if (info.hbmColor != 0) NativeMethods.DeleteObject(info.hbmColor);
            if (info.hbmMask != 0) NativeMethods.DeleteObject(info.hbmMask);
            NativeMethods.ReleaseDC(0, screen);
            NativeMethods.DestroyIcon(icon);
        }
    }

    /// <summary>Reads a bitmap as top-down 32-bit BGRA rows.</summary>
    private static byte[]? ReadBgra(nint hdc, nint bitmap, out int width, out int height)
    {
        var header = new NativeMethods.BITMAPINFOHEADER { biSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.BITMAPINFOHEADER>() };
        width = height = 0;
        // The first call, with no buffer and a zero bit count, only fills in the dimensions.
        if (NativeMethods.GetDIBits(hdc, bitmap, 0, 0, null, ref header, NativeMethods.DIB_RGB_COLORS) == 0)
            return null;
        width = header.biWidth;
        height = Math.Abs(header.biHeight);
        header.biBitCount = 32;
        header.biCompression = 0; // BI_RGB
        header.biHeight = -height; // negative: top-down rows, as PNG stores them
        var bits = new byte[width * height * 4];
        return NativeMethods.GetDIBits(hdc, bitmap, 0, (uint)height, bits, ref header, NativeMethods.DIB_RGB_COLORS) == 0
            ? null
            : bits;
    }

    private static bool HasAlpha(byte[] bgra)
    {
        for (var i = 3; i < bgra.Length; i += 4)
            if (bgra[i] != 0) return true;
        return false;
    }

    /// <summary>An 8-bit RGBA PNG: IHDR, one zlib-compressed IDAT of unfiltered rows, IEND.</summary>
    private static byte[] EncodePng(byte[] bgra, int width, int height)
    {
        var raw = new byte[height * (width * 4 + 1)];
        for (int y = 0, o = 0; y < height; y++)
        {
            raw[o++] = 0; // filter type None
            for (var x = 0; x < width; x++, o += 4)
            {
                var p = (y * width + x) * 4;
                raw[o] = bgra[p + 2];
                raw[o + 1] = bgra[p + 1];
                raw[o + 2] = bgra[p];
                raw[o + 3] = bgra[p + 3];
            }
        }

        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
        ihdr[8] = 8; // bit depth
        ihdr[9] = 6; // colour type RGBA

        using var idat = new MemoryStream();
        using (var zlib = new ZLibStream(idat, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(raw);

        using var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        WriteChunk(png, "IHDR", ihdr);
        WriteChunk(png, "IDAT", idat.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream png, string type, byte[] data)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        png.Write(word);
        var typeAndData = new byte[4 + data.Length];
        Encoding.ASCII.GetBytes(type, typeAndData);
        data.CopyTo(typeAndData, 4);
        png.Write(typeAndData);
        // The CRC covers the chunk type and data, not the length.
        BinaryPrimitives.WriteUInt32BigEndian(word, Crc32(typeAndData));
        png.Write(word);
    }

    private static uint Crc32(byte[] bytes)
    {
        var table = _crcTable ??= Enumerable.Range(0, 256).Select(n =>
        {
            var c = (uint)n;
            for (var k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();
        var crc = 0xFFFFFFFF;
        foreach (var b in bytes)
            crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFF;
    }
}
