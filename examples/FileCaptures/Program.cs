using TwainBridge.Collection;

// Plays the bridge that owns the TWAIN session: files each image once as the
// file a driver wrote and once as a native transfer stream.
string directory = args[0];
// The directory is created before any image is filed.
Directory.CreateDirectory(directory);
var persistence = new CapturePersistence();
var ledger = new CaptureLedger();
// Every argument after the directory is filed twice, once per transfer path.
foreach (string image in args.Skip(1))
{
    Report(image, "driver file", () => persistence.PreserveFile(directory, image, ledger));
    Report(image, "native transfer",
        () => persistence.PreserveNative(directory, () => File.OpenRead(image), ledger));
}
Console.WriteLine($"Ledger: {ledger.Count} paths");
foreach (string path in ledger.Paths)
    Console.WriteLine("  " + path);

// Only IOException, which refusals raise, is reported and skipped; any other exception ends the
// run.
static void Report(string image, string transfer, Func<CaptureImage> preserve)
{
    try { Console.WriteLine($"{image} ({transfer}): {preserve()}"); }
    catch (IOException ex) { Console.WriteLine($"{image} ({transfer}): {ex.Message}"); }
}
