using System.IO;

namespace TwainBridge.Collection;

/// <summary>A successfully filed image.</summary>
public sealed record CaptureImage(string Path, int Width, int Height);

/// <summary>Transfer metadata describing the source image.</summary>
public sealed record CaptureSourceInfo(int BitsPerPixel, string PixelType);

/// <summary>A terminal result with an identifier, optional data and optional error.</summary>
public sealed record CaptureTerminal(string Id, object? Data, string? Error);

/// <summary>Injectable filesystem boundary used by capture persistence.</summary>
public sealed class CaptureIo
{
    /// <summary>Forces retained bytes to stable storage.</summary>
    public Action<FileStream> Flush { get; init; } = file => file.Flush(true);

    /// <summary>Performs same-volume ownership transfer.</summary>
    public Action<string, string> Move { get; init; } =
        (from, to) => File.Move(from, to, false);

    /// <summary>Deletes a file.</summary>
    public Action<string> Delete { get; init; } = File.Delete;

    /// <summary>Encodes an image as PNG into a stream.</summary>
    public Action<System.Drawing.Image, Stream> EncodePng { get; init; } =
        (image, stream) => image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);

    /// <summary>Generates a unique owned storage identity.</summary>
    public Func<Guid> NextId { get; init; } = Guid.NewGuid;
}
