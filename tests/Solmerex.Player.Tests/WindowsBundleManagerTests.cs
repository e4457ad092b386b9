/*
 * Tests WindowsBundleManager against a fresh state directory for each test instance, holding a
 * factory folder with index.html and dist/player.js and an initially absent bundles folder. The
 * tests build several managers over the same two paths, and what one installs is seen by managers
 * built later. That shared state is how repeated app starts, failed-boot rollback and factory
 * upgrades are simulated.
 */
using System.Text;

namespace Solmerex.Player.Tests;

public class WindowsBundleManagerTests
{
    private readonly string _bundles;
    private readonly string _factory;

    public WindowsBundleManagerTests()
    {
        // The GUID suffix gives each test its own bundle state, since xUnit creates a new class
        // instance for every test.
        var root = Path.Combine(TestSetup.StateRoot, "bundles-" + Guid.NewGuid().ToString("N"));
        _bundles = Path.Combine(root, "bundles");
        _factory = Path.Combine(root, "factory");
        Directory.CreateDirectory(Path.Combine(_factory, "dist"));
        File.WriteAllText(Path.Combine(_factory, "index.html"), "<html></html>");
        File.WriteAllText(Path.Combine(_factory, "dist", "player.js"), "factory");
    }

    /// <summary>
    /// Stands for one app start: a new manager over the shared directories, then OnLaunch.
    /// </summary>
    private WindowsBundleManager Launch(string factoryVersion = "1.0.0")
    {
        var manager = new WindowsBundleManager(_bundles, _factory, factoryVersion);
        manager.OnLaunch();
        return manager;
    }

    [Fact]
    public void InstalledBundleIsServedAndListedAsPending()
    {
        var manager = Launch();
        Assert.True(manager.InstallBundle(Encoding.UTF8.GetBytes("new"), "1.1.0"));
        var served = manager.ServeActiveAssetsDir();
        Assert.Equal("new", File.ReadAllText(Path.Combine(served, "dist", "player.js")));
        Assert.True(File.Exists(Path.Combine(served, "index.html")));
        Assert.Equal("1.1.0", manager.ActiveCoreVersion());
        var pending = Assert.Single(manager.GetPendingUpdates());
        Assert.Contains("1.1.0", pending.ToString());
    }

    [Fact]
    public void ABundleFromThePageIsInstalledOnlyWhenItsHashMatches()
    {
        var manager = Launch();
        var js = Encoding.UTF8.GetBytes("ota");
        var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(js));
        // A digest that does not match the payload is rejected, as is a payload that is not
        // base64, and neither attempt leaves an unconfirmed active slot.
        Assert.False(manager.InstallBundle(Convert.ToBase64String(js), new string('0', 64), "1.2.0"));
        Assert.False(manager.InstallBundle("%%not base64%%", sha, "1.2.0"));
        Assert.False(manager.ActiveIsUnconfirmed());
        // ToHexString yields uppercase, so accepting the lowercase form shows that the digest
        // comparison ignores case.
        Assert.True(manager.InstallBundle(Convert.ToBase64String(js), sha.ToLowerInvariant(), "1.2.0"));
        Assert.Equal("ota", File.ReadAllText(Path.Combine(manager.ActiveAssetsDir(), "dist", "player.js")));
    }

    [Fact]
    public void ThreeUnconfirmedLaunchesRollBackToTheFactoryBundle()
    {
        Launch().InstallBundle(Encoding.UTF8.GetBytes("bad"), "1.1.0");
        // Install happened before this start, so these two starts and the one below make three
        // unconfirmed launches.
        Launch();
        Launch();
        // Constructing without OnLaunch does not count as a start, so the slot is still active.
        Assert.NotEqual(_factory, new WindowsBundleManager(_bundles, _factory, "1.0.0").ActiveAssetsDir());
        var third = Launch();
        Assert.Equal(_factory, third.ActiveAssetsDir());
        Assert.False(third.ActiveIsUnconfirmed());
    }

    [Fact]
    public void MarkBootHealthyConfirmsTheServedSlot()
    {
        var manager = Launch();
        manager.InstallBundle(Encoding.UTF8.GetBytes("good"), "1.1.0");
        var served = manager.ServeActiveAssetsDir();
        manager.MarkBootHealthy();
        Assert.False(manager.ActiveIsUnconfirmed());
        // After confirmation, even MaxFailedBoots further starts keep serving the same slot.
        for (int i = 0; i < WindowsBundleManager.MaxFailedBoots; i++) Launch();
        Assert.Equal(served, Launch().ActiveAssetsDir());
        Assert.Empty(manager.GetPendingUpdates());
    }

    [Fact]
    public void ANewerFactoryBuildWinsOverAnOlderSlot()
    {
        Launch().InstallBundle(Encoding.UTF8.GetBytes("old"), "1.1.0");
        // Factory version 2.0.0 is above the installed 1.1.0, so the factory folder is served.
        var upgraded = new WindowsBundleManager(_bundles, _factory, "2.0.0");
        Assert.Equal(_factory, upgraded.ServeActiveAssetsDir());
        upgraded.MarkBootHealthy();
        Assert.True(upgraded.ActiveIsUnconfirmed());
    }
}
