using System.IO;

namespace TwainBridge.Collection;

/// <summary>
/// Opaque format detection: names the encoding of retained transfer bytes from
/// their leading signature, before anything decodes them.
/// </summary>
public static class CaptureRasterAdmission
{
    /// <summary>Returns "png", "jpeg", "tiff" or "bmp"; any other data is refused.</summary>
    public static string Admit(byte[] data, bool native)
    {
        // A signature must be present whole, so shorter, empty or truncated data matches nothing
        // and is refused.
        if (Starts(data, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A)) return "png";
        if (Starts(data, 0xFF, 0xD8, 0xFF)) return "jpeg";
        if (Starts(data, 0x49, 0x49, 0x2A, 0x00) || Starts(data, 0x4D, 0x4D, 0x00, 0x2A)) return "tiff";
        if (Starts(data, 0x42, 0x4D)) return "bmp";
        // native only chooses the message prefix, which callers and tests match on.
        throw new IOException((native ? "Native transfer" : "Driver file") +
            " data has no admitted image encoding; retained for recovery.");
    }

    private static bool Starts(byte[] data, params byte[] signature) =>
        data.AsSpan().StartsWith(signature);
}
