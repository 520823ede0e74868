using System.Runtime.InteropServices;
using System.Text;

namespace Keysight.SmartInstaller;

/// <summary>
/// Reads the key/value data embedded in the installer's executable. The data is UTF-8 "key=value" lines, then their
/// length in bytes as a 32-bit little-endian integer, then the marker "SmartInstallerData". In a PE32 or PE32+ file the
/// data ends the certificate table that data directory 4 points to; in any other file it ends the file.
/// </summary>
public static class EmbeddingExtractor
{
    private static readonly byte[] Marker = "SmartInstallerData"u8.ToArray();
    private const int CertificateTable = 4;

    public static Dictionary<string, string> GetEmbeddedData(string? path)
    {
        var data = new Dictionary<string, string>();
        if (path is null || !File.Exists(path))
            return data;

        using var stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream);
        long end = stream.Length;
        var format = GetFormat(reader, out long optionalHeader);
        if (format != Format.Generic)
        {
            // Data directories start 96 (PE32) or 112 (PE32+) bytes into the optional header; the certificate table's
            // VirtualAddress is a file offset.
            stream.Position = optionalHeader + (format == Format.PE32Plus ? 112 : 96) + CertificateTable * Marshal.SizeOf<DataDirectory>();
            var directory = MemoryMarshal.Read<DataDirectory>(reader.ReadBytes(Marshal.SizeOf<DataDirectory>()));
            // Summed as long so a large address plus size cannot wrap around.
            end = (long)directory.VirtualAddress + directory.Size;
        }

        // Length and marker sit just before the end. For a 1000-byte end and an 18-byte marker,
        // the length is at 978 and the data ends there.
        long lengthPosition = end - Marker.Length - sizeof(int);
        // A directory pointing past the file's end, or a file too short to hold length and marker,
        // yields no data.
        if (lengthPosition < 0 || end > stream.Length)
            return data;
        stream.Position = lengthPosition;
        int length = reader.ReadInt32();
        // A length greater than lengthPosition would start the data before the file's first byte.
        if (!reader.ReadBytes(Marker.Length).SequenceEqual(Marker) || length < 0 || length > lengthPosition)
            return data;

        stream.Position = lengthPosition - length;
        // Blank lines are skipped. A key is the text before the first '=' and the value may
        // contain more '='. A line starting with '=' is dropped, a later duplicate key wins, and
        // '\r' is trimmed for CRLF lines.
        foreach (var line in Encoding.UTF8.GetString(reader.ReadBytes(length)).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = line.IndexOf('=');
            if (separator > 0)
                data[line[..separator]] = line[(separator + 1)..].TrimEnd('\r');
        }
        return data;
    }

    private static Format GetFormat(BinaryReader reader, out long optionalHeader)
    {
        var stream = reader.BaseStream;
        optionalHeader = 0;
        // A DOS header is 64 bytes, and its offset to the PE header is at 0x3C.
        if (stream.Length < 0x40 || reader.ReadUInt16() != 0x5A4D) // "MZ"
            return Format.Generic;

        stream.Position = 0x3C;
        int peHeader = reader.ReadInt32();
        // 26 = 4-byte signature + 20-byte COFF header + 2-byte optional-header magic, all of which
        // must lie inside the file.
        if (peHeader < 0 || peHeader + 26 > stream.Length)
            return Format.Generic;

        stream.Position = peHeader;
        if (reader.ReadUInt32() != 0x00004550) // "PE\0\0"
            return Format.Generic;

        optionalHeader = peHeader + 24; // after the signature and the 20 bytes of the COFF header
        stream.Position = optionalHeader;
        return reader.ReadUInt16() switch
        {
            0x10B => Format.PE32,
            0x20B => Format.PE32Plus,
            _ => Format.Generic
        };
    }
}
