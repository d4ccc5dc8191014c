/*
 * Carries one download progress report. For example, Percent gives 25 for 512 of 2048 bytes, caps
 * it at 100, and gives 100 when TotalBytes is zero or less.
 */
using System;

namespace TelveVan.Services;

public readonly record struct UpdateProgress(
    string CurrentFile,
    long CompletedBytes,
    long TotalBytes,
    long CurrentFileBytes,
    double BytesPerSecond = 0,
    TimeSpan? EstimatedRemaining = null)
{
    public double Percent => TotalBytes > 0
        ? Math.Clamp(CompletedBytes * 100d / TotalBytes, 0d, 100d)
        : 100d;
}
