/*
 * Pins the exact keys, in order, of the JSON objects that MachineFacts and NetworkFacts return,
 * plus a few value ranges. A renamed, added or reordered key fails these tests.
 */
namespace Solmerex.Player.Tests;

/// <summary>The page reads these objects without guards, so each answers with every key the shim seeds.</summary>
public class FactsTests
{
    [Fact]
    public void IdentityAndResourcesAnswerInTheShapeThePageReads()
    {
        // Only the first argument is checked, as playerAppVersion. uptimeSec only has to be
        // non-negative.
        var identity = MachineFacts.Identity("1.2.3", "130.0.1.0");
        Assert.Equal(new[] { "dsn", "model", "osName", "osVersion", "buildNumber", "playerAppVersion", "uptimeSec", "rebootCount", "webViewVersion" },
            identity.Select(p => p.Key));
        Assert.Equal("1.2.3", (string)identity["playerAppVersion"]!);
        Assert.True((int)identity["uptimeSec"]! >= 0);
        // Storage is only checked for total being at least free. RAM and gpu values are not
        // checked.
        var resources = MachineFacts.Resources(TestSetup.StateRoot);
        Assert.Equal(new[] { "storageTotalMb", "storageFreeMb", "ramTotalMb", "ramFreeMb", "gpu" }, resources.Select(p => p.Key));
        Assert.True((long)resources["storageTotalMb"]! >= (long)resources["storageFreeMb"]!);
    }

    [Fact]
    public void ConnectionSnapshotHasTheSeededKeysAndReportsOnlyWhatItFilled()
    {
        var snapshot = NetworkFacts.Snapshot(validated: true);
        Assert.Equal(new[] { "kind", "signal", "ssid", "bssid", "validated", "captivePortal", "signalDbm", "linkMbps", "band", "duplex", "localIp", "mac", "reportedFields" },
            snapshot.Select(p => p.Key));
        Assert.Contains((string)snapshot["kind"]!, new[] { "ethernet", "wifi", "unknown", "none" });
        var reported = snapshot["reportedFields"]!.AsArray().Select(n => (string)n!).ToList();
        Assert.Contains("validated", reported);
        Assert.Contains("kind", reported);
        // Every key missing from reportedFields, apart from reportedFields itself and signal, must
        // be null, so a field is either reported or empty.
        foreach (var field in snapshot.Select(p => p.Key).Except(reported).Except(new[] { "reportedFields", "signal" }))
            Assert.Null(snapshot[field]);
        // With null passed for validated, "validated" is left out of reportedFields.
        Assert.DoesNotContain("validated", NetworkFacts.Snapshot(null)["reportedFields"]!.AsArray().Select(n => (string)n!));
    }
}
