/*
 * Checks MaintenanceMode armed with an absolute expiry in Unix milliseconds. The window is active
 * until that instant, zero ends it, a far expiry is capped at MaxMinutes, and values that are no
 * instant are refused.
 */
namespace Solmerex.Player.Tests;

public class MaintenanceModeTests
{
    /// <summary>
    /// Unix milliseconds, the unit TryArm takes. Both sides of each comparison go through it.
    /// </summary>
    private static double Ms(DateTimeOffset t) => t.ToUnixTimeMilliseconds();

    [Fact]
    public void ArmedWindowIsActiveUntilItsExpiryAndZeroResumes()
    {
        var now = DateTimeOffset.UtcNow;
        // This test uses the default file, so finally arms 0 to leave maintenance off for later
        // tests.
        try
        {
            Assert.True(MaintenanceMode.TryArm(Ms(now.AddMinutes(30)), now));
            Assert.True(MaintenanceMode.IsActive(now));
            Assert.Equal(Ms(now.AddMinutes(30)), Ms(MaintenanceMode.ActiveUntil(now)!.Value));
            Assert.True(MaintenanceMode.TryArm(0, now));
            Assert.False(MaintenanceMode.IsActive(now));
        }
        finally { MaintenanceMode.TryArm(0, now); }
    }

    [Fact]
    public void ArmCapsTheWindowAndRefusesWhatIsNoInstant()
    {
        var file = Path.Combine(TestSetup.StateRoot, "maintenance-" + Guid.NewGuid().ToString("N"));
        var now = DateTimeOffset.UtcNow;
        // 10 hours ahead is cut to MaxMinutes from now. A past expiry is accepted yet leaves
        // nothing active. NaN and -5 are refused. The last assert shows no file remains.
        Assert.True(MaintenanceMode.TryArm(Ms(now.AddHours(10)), now, file));
        Assert.Equal(Ms(now.AddMinutes(MaintenanceMode.MaxMinutes)), Ms(MaintenanceMode.ActiveUntil(now, file)!.Value));
        Assert.True(MaintenanceMode.TryArm(Ms(now.AddMinutes(-1)), now, file));
        Assert.Null(MaintenanceMode.ActiveUntil(now, file));
        Assert.False(MaintenanceMode.TryArm(double.NaN, now, file));
        Assert.False(MaintenanceMode.TryArm(-5, now, file));
        Assert.False(File.Exists(file));
    }
}
