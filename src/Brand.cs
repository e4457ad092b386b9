using System.Reflection;

namespace Solmerex.Player;

/// <summary>
/// The product's name as the screen, the journal and the mesh show it. A white-label build
/// (MSBuild property WhiteLabel=true, carried as assembly metadata) names no product.
/// </summary>
public sealed class Brand
{
    /// <summary>The exe's name without extension: how the updater and the relaunch guard find the
    /// player's processes.</summary>
    public const string ProcessName = "Solmerex.Player";

    public static readonly Brand Current = FromBuild();

    public string ProductName { get; }

    public bool WhiteLabel { get; }

    private Brand(bool whiteLabel)
    {
        WhiteLabel = whiteLabel;
        ProductName = whiteLabel ? "Signage Player" : "Solmerex Player";
    }

    private static Brand FromBuild()
    {
        var flag = typeof(Brand).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "WhiteLabel")?.Value;
        return new Brand(string.Equals(flag, "true", StringComparison.OrdinalIgnoreCase));
    }
}
