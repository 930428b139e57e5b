/*
 * Copies a driver file or native stream into a flushed ".retained" file, renamed from ".tmp" so
 * only complete copies appear, and lists it in the caller's ledger before decoding. The copy is
 * then admitted, decoded and checked for format, size, frame count and orientation, and any
 * failure throws while the retained path stays listed for recovery. File transfers are promoted by
 * renaming the copy. Native transfers are re-encoded as PNG, and the retained copy is then deleted
 * and retired.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace TwainBridge.Collection;

/// <summary>
/// Drains every accepted transfer into an owned native-storage recovery copy
/// before opaque format detection, and retains native filing ownership only
/// after descriptor and encoding admission succeed.
/// </summary>
public sealed class CapturePersistence
{
    private readonly CaptureIo io;

    /// <summary>
    /// A null io falls back to the default CaptureIo, which uses real file operations and
    /// Guid.NewGuid.
    /// </summary>
    public CapturePersistence(CaptureIo? io = null) => this.io = io ?? new CaptureIo();

    public CaptureImage PreserveFile(string directory, string driverPath,
        CaptureLedger ledger)
    {
        using var source = File.OpenRead(driverPath);
        return Preserve(directory, source, false, ledger);
    }

    public CaptureImage PreserveNative(string directory, Func<Stream?> acquire,
        CaptureLedger ledger)
    {
        Stream? raw;
        // A throwing acquire and a null stream both become the same IOException before any file
        // exists, so the ledger is untouched.
        try { raw = acquire(); }
        catch (Exception ex)
        {
            throw new IOException("Native transfer stream unavailable; this transfer was not durably saved.", ex);
        }
        if (raw == null)
            throw new IOException("Native transfer stream unavailable; this transfer was not durably saved.");
        using (raw)
        {
            // Seekable streams are rewound; non-seekable ones are copied from their current
            // position.
            if (raw.CanSeek) raw.Position = 0;
            return Preserve(directory, raw, true, ledger);
        }
    }

    private CaptureImage Preserve(string directory, Stream source, bool native,
        CaptureLedger ledger)
    {
        string basePath = Path.Combine(directory, "xray_" + io.NextId().ToString("N"));
        string retained = basePath + ".retained";
        // CreateNew throws rather than overwrite an existing temp file of the same name.
        using (var file = new FileStream(retained + ".tmp", FileMode.CreateNew,
            FileAccess.Write, FileShare.None))
        {
            source.CopyTo(file);
            io.Flush(file);
        }
        io.Move(retained + ".tmp", retained);
        // From here on, every throw leaves the retained path in the ledger for the caller to
        // recover.
        ledger.Published(retained);
        // The limit is 512 MiB (536,870,912 bytes), checked after saving so oversized data is
        // still retained.
        if (new FileInfo(retained).Length > 512L * 1024 * 1024)
            throw new IOException("Saved data exceeds the supported image size; retained for recovery.");

        byte[] retainedBytes = File.ReadAllBytes(retained);
        string format = CaptureRasterAdmission.Admit(retainedBytes, native);
        using var retainedStream = new MemoryStream(retainedBytes, false);
        using var src = Image.FromStream(retainedStream, false, true);
        var expectedGuid = format switch
        {
            "png" => ImageFormat.Png.Guid,
            "jpeg" => ImageFormat.Jpeg.Guid,
            "tiff" => ImageFormat.Tiff.Guid,
            "bmp" => ImageFormat.Bmp.Guid,
            _ => Guid.Empty,
        };
        // The pixel cap is 134,217,728, so 12000 by 12000 (144,000,000) is rejected although each
        // side is under 20000.
        if (src.RawFormat.Guid != expectedGuid ||
            src.Width < 1 || src.Height < 1 || src.Width > 20000 ||
            src.Height > 20000 || (long)src.Width * src.Height > 128L * 1024 * 1024)
            throw new IOException("Unsupported saved image dimensions or encoding; retained for recovery.");
        foreach (var dimension in src.FrameDimensionsList)
            if (src.GetFrameCount(new FrameDimension(dimension)) != 1)
                throw new IOException("Multiple image frames were retained; they cannot be filed as one image.");
        // 0x0112 is the EXIF Orientation tag; only a single SHORT (type 3, two bytes) equal to 1,
        // meaning normal, is accepted.
        if (src.PropertyIdList.Contains(0x0112))
        {
            // Do not silently publish a fabricated orientation (or a possible
            // double-rotation). Indeterminate/rotated data stays as retained,
            // original recovery data.
            var orientation = src.GetPropertyItem(0x0112);
            if (orientation.Type != 3 || orientation.Len != 2 || orientation.Value == null ||
                orientation.Value.Length != 2 ||
                BitConverter.ToUInt16(orientation.Value) != 1)
                throw new IOException("Unverified image orientation; original data retained.");
        }
        Bitmap? bmp = null;
        try
        {
            bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
                g.DrawImageUnscaled(src, 0, 0);

            if (!native)
            {
                // BMP passes the earlier checks but has no filing extension here, so a non-native
                // BMP throws and stays retained.
                string extension = format == "jpeg" ? ".jpg" : format == "png" ? ".png"
                    : format == "tiff" ? ".tif" : throw new IOException("Unsupported filing format; data retained.");
                string file = basePath + extension;
                io.Move(retained, file);
                ledger.Promoted(retained, file);
                return new CaptureImage(file, src.Width, src.Height);
            }

            string pngPath = basePath + ".png";
            using (var pngFile = new FileStream(pngPath + ".tmp", FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                io.EncodePng(bmp, pngFile);
                io.Flush(pngFile);
            }
            io.Move(pngPath + ".tmp", pngPath);
            // The PNG is published before the retained copy is deleted, so a failing Delete leaves
            // both paths listed rather than neither.
            ledger.Published(pngPath);

            io.Delete(retained);
            ledger.Retired(retained);
            return new CaptureImage(pngPath, src.Width, src.Height);
        }
        finally
        {
            bmp?.Dispose();
        }
    }
}
