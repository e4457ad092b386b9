namespace Solmerex.Player;

internal static partial class UsbReset
{
    private static readonly TimeSpan ScanInterval = TimeSpan.FromSeconds(5);

    /// <summary>Rescans until cancelled; a request applied while the player runs relaunches it, so
    /// the profile wipe happens at the next start.</summary>
    internal static async Task WatchAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(ScanInterval, ct).ConfigureAwait(false);
                if (ScanAndApply())
                {
                    App.Relaunch();
                    return;
                }
            }
        }
        catch
        {
        }
    }
}
