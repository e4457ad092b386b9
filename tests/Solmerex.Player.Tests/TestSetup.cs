using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solmerex.Player.Tests;

/// <summary>Points the player's state root at a temporary folder before any class reads it, so no
/// test touches the machine's own state.</summary>
internal static class TestSetup
{
    internal static readonly string StateRoot = Path.Combine(Path.GetTempPath(), "solmerex-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(StateRoot);
        Environment.SetEnvironmentVariable(PlayerPaths.StateRootVariable, StateRoot);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(StateRoot, recursive: true); } catch { }
        };
    }
}
