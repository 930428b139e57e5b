namespace TwainBridge.Collection;

/// <summary>
/// Maintains an exact acquisition-owned ledger of candidate, retained, and final
/// recovery paths.
/// </summary>
public sealed class CaptureLedger
{
    /// <summary>
    /// Ordinal case-insensitive comparison, so paths differing only in letter case are one entry
    /// and a repeated Published call changes nothing.
    /// </summary>
    private readonly HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Number of distinct owned recovery paths still retained.</summary>
    public int Count => paths.Count;

    /// <summary>Snapshot of distinct owned paths retained for recovery.</summary>
    public IReadOnlyCollection<string> Paths => paths.ToArray();

    /// <summary>Forgets every tracked path.</summary>
    public void Clear() => paths.Clear();

    /// <summary>Record a candidate or retained filing path ceded to the ledger owner.</summary>
    public void Published(string path) => paths.Add(path);

    /// <summary>Transfer durable retention from a candidate to its promoted filing path.</summary>
    public void Promoted(string from, string to)
    {
        // Remove runs before Add, so when from and to compare equal the path stays tracked.
        paths.Remove(from);
        paths.Add(to);
    }

    /// <summary>Release terminal retention for a path owned by the caller.</summary>
    public void Retired(string path) => paths.Remove(path);
}
