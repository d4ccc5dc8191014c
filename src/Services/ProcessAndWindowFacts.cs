/*
 * Defines two immutable records whose value equality lets identical process or window snapshots
 * compare equal.
 */
namespace TelveVan.Services;

internal sealed record ProcessFact(int Id, int ParentId, string Path, DateTime StartedUtc);
/// <summary>
/// Owner defaults to zero when omitted.
/// </summary>
internal sealed record WindowFact(nint Handle, int ProcessId, string ClassName,
    bool Visible, bool TopLevel, bool HasBrowser, nint Owner = 0);
