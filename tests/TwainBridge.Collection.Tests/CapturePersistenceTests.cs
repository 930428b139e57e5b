/*
 * Tests for CapturePersistence, CaptureLedger and CaptureRasterAdmission, using a fresh temporary
 * directory and ledger per test instance. Small images are encoded with System.Drawing, some bytes
 * are corrupted by hand, and each case then checks the exception, the files matching xray_* and
 * the ledger paths.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Xunit;

namespace TwainBridge.Collection.Tests;

public sealed class CapturePersistenceTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;
    private readonly CaptureLedger ledger = new();

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Looks up the static ImageFormat property by name, such as ImageFormat.Png from "Png", and
    /// encodes a 5x3 bitmap in that format.
    /// </summary>
    private static byte[] Encoded(string format)
    {
        using var bitmap = new Bitmap(5, 3);
        using var stream = new MemoryStream();
        bitmap.Save(stream, (ImageFormat)typeof(ImageFormat).GetProperty(format)!.GetValue(null)!);
        return stream.ToArray();
    }

    // Rotates a one-page little-endian TIFF, or adds a second page that repeats the first.
    private static byte[] Faulty(byte[] tiff, string fault)
    {
        // Reads the first IFD offset from header bytes 4 to 7; next is the 4-byte next-IFD pointer
        // after the 2-byte count and 12-byte entries, so 10 entries give ifd + 122. BitConverter
        // uses machine byte order, which matches the little-endian TIFF on little-endian hosts.
        int ifd = BitConverter.ToInt32(tiff, 4), next = ifd + 2 + 12 * BitConverter.ToUInt16(tiff, ifd);
        if (fault == "rotated tiff")
        {
            // Overwrites the low value byte, at offset 8 in the 12-byte entry, of the entry tagged
            // 0x0112.
            for (int entry = ifd + 2; entry < next; entry += 12)
                if (BitConverter.ToUInt16(tiff, entry) == 0x0112) tiff[entry + 8] = 6;
            return tiff;
        }
        // Copies the count, entries and next pointer before that pointer is overwritten, so the
        // copy keeps the old pointer and ends the chain. Its entries still point at the first
        // page's data.
        byte[] page = tiff[ifd..(next + 4)];
        // Points the first IFD at the old end of the file, where the copy is appended.
        BitConverter.TryWriteBytes(tiff.AsSpan(next), tiff.Length);
        return [.. tiff, .. page];
    }

    /// <summary>
    /// Always writes to the same "source" path, which the xray_* filter in Filed leaves out.
    /// </summary>
    private string Source(byte[] data)
    {
        string path = Path.Combine(dir, "source");
        File.WriteAllBytes(path, data);
        return path;
    }

    private string[] Filed() => Directory.GetFiles(dir, "xray_*");

    [Theory]
    [InlineData("Png", ".png")]
    [InlineData("Jpeg", ".jpg")]
    [InlineData("Tiff", ".tif")]
    public void DriverFileIsFiledInItsOwnEncoding(string format, string extension)
    {
        var image = new CapturePersistence().PreserveFile(dir, Source(Encoded(format)), ledger);

        // Thirty-two lowercase hex digits match a Guid in the "N" format.
        Assert.Matches(@"^xray_[0-9a-f]{32}\" + extension + "$", Path.GetFileName(image.Path));
        Assert.Equal((5, 3), (image.Width, image.Height));
        Assert.Equal(new[] { image.Path }, Filed());
        Assert.Equal(new[] { image.Path }, ledger.Paths);
    }

    [Theory]
    [InlineData("Bmp")]
    [InlineData("Jpeg")]
    public void NativeTransferIsFiledAsPng(string format)
    {
        var image = new CapturePersistence().PreserveNative(dir, () => new MemoryStream(Encoded(format)), ledger);

        Assert.EndsWith(".png", image.Path);
        Assert.Equal(new[] { image.Path }, Filed());
        Assert.Equal(new[] { image.Path }, ledger.Paths);
        using var filed = Image.FromFile(image.Path);
        Assert.Equal(ImageFormat.Png, filed.RawFormat);
        Assert.Equal((5, 3), (filed.Width, filed.Height));
    }

    [Fact]
    public void LedgerHoldsDistinctPathsWithoutRegardToCase()
    {
        ledger.Published("a.retained");
        ledger.Published("A.RETAINED");
        ledger.Published("b.retained");
        // Promoted matches "b.retained" regardless of case and replaces it.
        ledger.Promoted("B.retained", "b.png");
        Assert.Equal(new[] { "a.retained", "b.png" }, ledger.Paths.Order());

        ledger.Retired("A.Retained");
        Assert.Equal(new[] { "b.png" }, ledger.Paths);
        ledger.Clear();
        Assert.Equal(0, ledger.Count);
    }

    [Theory]
    [InlineData("no image")]
    [InlineData("bmp")]
    [InlineData("rotated tiff")]
    [InlineData("two-page tiff")]
    public void RefusedDriverFileStaysRetained(string fault)
    {
        string source = Source(fault switch
        {
            "no image" => "no image"u8.ToArray(),
            "bmp" => Encoded("Bmp"),
            _ => Faulty(Encoded("Tiff"), fault),
        });

        var error = Assert.Throws<IOException>(() => new CapturePersistence().PreserveFile(dir, source, ledger));

        Assert.Contains("retained", error.Message);
        string retained = Assert.Single(Filed());
        Assert.EndsWith(".retained", retained);
        // The refused bytes are kept unchanged.
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(retained));
        Assert.Equal(new[] { retained }, ledger.Paths);
    }

    [Fact]
    public void AdmissionNeedsTheWholeSignature()
    {
        Assert.Equal("tiff", CaptureRasterAdmission.Admit([0x4D, 0x4D, 0x00, 0x2A], false));
        // Only the first four bytes of the eight-byte PNG signature are given, so admission
        // refuses them.
        var error = Assert.Throws<IOException>(() => CaptureRasterAdmission.Admit([0x89, 0x50, 0x4E, 0x47], true));
        Assert.StartsWith("Native transfer", error.Message);
    }

    [Fact]
    public void UnavailableNativeStreamWritesNothing()
    {
        // A null stream and a throwing acquire must both surface as the same IOException.
        foreach (var acquire in new Func<Stream?>[] { () => null, () => throw new InvalidOperationException() })
        {
            var error = Assert.Throws<IOException>(() => new CapturePersistence().PreserveNative(dir, acquire, ledger));
            Assert.StartsWith("Native transfer stream unavailable", error.Message);
        }
        Assert.Empty(Filed());
        Assert.Equal(0, ledger.Count);
    }

    [Fact]
    public void CallerIoNamesFilesAndAFailedMoveStaysRecorded()
    {
        var id = Guid.NewGuid();
        var io = new CaptureIo
        {
            NextId = () => id,
            Move = (from, to) =>
            {
                // Lets only the move to a .retained name succeed, so the move to the final name
                // fails after the retained file is published.
                if (!to.EndsWith(".retained")) throw new IOException("volume lost");
                File.Move(from, to);
            },
        };

        Assert.Throws<IOException>(() => new CapturePersistence(io).PreserveFile(dir, Source(Encoded("Png")), ledger));

        string retained = Path.Combine(dir, $"xray_{id:N}.retained");
        Assert.Equal(new[] { retained }, Filed());
        Assert.Equal(new[] { retained }, ledger.Paths);
    }
}
