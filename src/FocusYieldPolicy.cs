namespace Solmerex.Player;

/// <summary>
/// Decides when the kiosk yields its window to whatever stole focus and when it
/// takes the screen back: hands off on recent human input, take back after idle,
/// never yield forever.
/// </summary>
internal static class FocusYieldPolicy
{
    public enum Action
    {
        /// <summary>Take the screen back.</summary>
        Reassert,

        /// <summary>Step aside: stay down and keep checking for idle.</summary>
        Yield,
    }

    /// <summary>Input inside this window means a human is present — hands off.</summary>
    internal static readonly TimeSpan HumanInputWindow = TimeSpan.FromSeconds(5);

    /// <summary>How long we stand down with nobody at the machine.</summary>
    internal static readonly TimeSpan IdleReassert = TimeSpan.FromSeconds(60);

    /// <summary>Ceiling: even an operator who walks away resumes after this.</summary>
    internal static readonly TimeSpan MaxYield = TimeSpan.FromMinutes(15);

    /// <summary>Re-measure interval while yielding.</summary>
    internal static readonly TimeSpan RecheckInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Deactivated with no live input reading reasserts: the window never silently
    /// loses its claim to the screen.
    /// </summary>
    public static Action OnDeactivated(TimeSpan? sinceLastInput) =>
        sinceLastInput is { } idle && idle <= HumanInputWindow ? Action.Yield : Action.Reassert;

    /// <summary>The recheck decision while already yielding. No input reading reasserts.</summary>
    public static Action WhileYielding(TimeSpan? sinceLastInput, TimeSpan yieldedFor)
    {
        // The ceiling is checked first, so even steady input gives way to a reassert after 15
        // minutes.
        if (yieldedFor >= MaxYield) return Action.Reassert;
        // Once yielding, any idle time under 60 s keeps the yield. For example, 30 s idle
        // reasserts on deactivation but keeps yielding here.
        return sinceLastInput is not { } idle || idle >= IdleReassert
            ? Action.Reassert
            : Action.Yield;
    }
}
