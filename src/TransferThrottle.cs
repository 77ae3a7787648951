/*
 * Slows transfers to a live rate limit given in KiB per second by sleeping in proportion to each
 * byte count. Callers run one at a time, so all downloads share one budget.
 */
namespace VelviRex.Patching;
/// <summary>Small-slice, globally serialized pacing for range downloads.</summary>
internal sealed class TransferThrottle(Func<int> limit) {
    readonly SemaphoreSlim serial = new(1);
    public async Task Account(int count, CancellationToken token) {
        await serial.WaitAsync(token);
        try {
            double remaining = count;
            while (remaining > 0) {
                // The limit is read again for each slice, so a change applies within about 0.2
                // seconds; zero or less stops pacing.
                int kilobytes = limit(); if (kilobytes <= 0) break;
                // With a limit of 100, a slice is at most 20480 bytes taking 0.2 s, so 65536 bytes
                // wait 0.64 s in total.
                double slice = Math.Min(remaining, kilobytes * 1024.0 * 0.2), bytesPerSecond = kilobytes * 1024.0;
                await Task.Delay(TimeSpan.FromSeconds(slice / bytesPerSecond), token); remaining -= slice;
            }
        } finally { serial.Release(); }
    }
}
