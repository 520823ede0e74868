/*
 * Tests GetEmbeddedData on temporary files. One is a plain file whose data block ends the file.
 * The others are PE32 and PE32+ files built by hand, where the block ends the certificate table
 * and further bytes follow it.
 */
using System.Text;
using Xunit;

namespace Keysight.SmartInstaller.Tests;

public class EmbeddingExtractorTests
{
    // key=value lines, their length and the marker, as the README describes.
    private static byte[] Embedded(string lines)
    {
        var data = Encoding.UTF8.GetBytes(lines);
        return [.. data, .. BitConverter.GetBytes(data.Length), .. "SmartInstallerData"u8.ToArray()];
    }

    private static Dictionary<string, string> Extract(byte[] file)
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, file);
            return EmbeddingExtractor.GetEmbeddedData(path);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void PlainFile_DataEndsTheFile()
    {
        var data = Extract([.. "#!/bin/sh\n"u8.ToArray(), .. Embedded("Edition=Pro\nServer=a=b\n")]);

        Assert.Equal("Pro", data["Edition"]);
        // Lines split at the first '=', so "Server=a=b" gives "a=b".
        Assert.Equal("a=b", data["Server"]);
        // A file without the trailing marker gives an empty dictionary.
        Assert.Empty(Extract("#!/bin/sh\necho no data\n"u8.ToArray()));
    }

    [Theory]
    [InlineData(0x10B, 96)]
    [InlineData(0x20B, 112)]
    public void PortableExecutable_DataEndsTheCertificateTable(ushort magic, int dataDirectories)
    {
        const int peHeader = 0x80, certificateTable = 0x200;
        var certificate = Encoding.ASCII.GetBytes("certificate");
        var embedded = Embedded("Edition=Pro\n");
        var file = new byte[certificateTable + certificate.Length + embedded.Length + 64]; // signed data does not end the file
        "MZ"u8.CopyTo(file);
        BitConverter.GetBytes(peHeader).CopyTo(file, 0x3C);
        "PE\0\0"u8.CopyTo(file.AsSpan(peHeader));
        BitConverter.GetBytes(magic).CopyTo(file, peHeader + 24);
        // Each data directory entry is 8 bytes and the certificate table is entry 4. For PE32 the
        // entry is at 0x80 + 24 + 96 + 32 = 0x118.
        var directory = peHeader + 24 + dataDirectories + 4 * 8;
        BitConverter.GetBytes(certificateTable).CopyTo(file, directory);
        // The size covers the certificate and the data, so the table ends at 0x200 + 11 +
        // embedded.Length. The 64 zero bytes after it make the file's own end the wrong place to
        // look.
        BitConverter.GetBytes(certificate.Length + embedded.Length).CopyTo(file, directory + 4);
        certificate.CopyTo(file, certificateTable);
        embedded.CopyTo(file, certificateTable + certificate.Length);

        Assert.Equal("Pro", Extract(file)["Edition"]);
    }
}
