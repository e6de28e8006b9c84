/*
 * Holds the wizard's current step and moves it one place forward or back through a fixed order of
 * eight steps, starting at Welcome. Eyebrow derives the caption shown above the step content from
 * the current step alone, so it always matches the latest Advance or Back.
 */
namespace CYREZA.App.Onboarding;

public sealed class OnboardingCoordinator
{
    /// <summary>
    /// Declaration order matters beyond navigation: the window casts a Step to int to pick its
    /// progress bar, so Welcome is bar 0 and TryIt is bar 7.
    /// </summary>
    public enum Step { Welcome, SignIn, HowItWorks, StartupPrefs, Language, OfflineModel, Shortcut, TryIt }

    public Step Current { get; private set; } = Step.Welcome;
    // What the eyebrow above the step content says. Empty on Welcome, and the call-to-action
    // step gets its own line instead of a step number.
    public string Eyebrow => Current switch
    {
        Step.Welcome => "",
        Step.SignIn => "Step 1 of 6 · Account",
        Step.HowItWorks => "Step 2 of 6 · The basics",
        Step.StartupPrefs => "Step 3 of 6 · Setup",
        Step.Language => "Step 4 of 6 · Language",
        Step.OfflineModel => "Step 5 of 6 · Offline model",
        Step.Shortcut => "Step 6 of 6 · Your shortcut",
        Step.TryIt => "Almost done · Try your first dictation",
        _ => "",
    };
    /// <summary>
    /// Advance stops at TryIt and leaves Current unchanged there, so the caller must end the flow
    /// itself rather than expect a further step.
    /// </summary>
    public void Advance() => Current = Current switch
    {
        Step.Welcome => Step.SignIn,
        Step.SignIn => Step.HowItWorks,
        Step.HowItWorks => Step.StartupPrefs,
        Step.StartupPrefs => Step.Language,
        Step.Language => Step.OfflineModel,
        Step.OfflineModel => Step.Shortcut,
        Step.Shortcut => Step.TryIt,
        Step.TryIt => Step.TryIt,
        _ => Current,
    };
    /// <summary>
    /// Back has no arm for Welcome, so the default keeps the first step in place.
    /// </summary>
    public void Back() => Current = Current switch
    {
        Step.SignIn => Step.Welcome,
        Step.HowItWorks => Step.SignIn,
        Step.StartupPrefs => Step.HowItWorks,
        Step.Language => Step.StartupPrefs,
        Step.OfflineModel => Step.Language,
        Step.Shortcut => Step.OfflineModel,
        Step.TryIt => Step.Shortcut,
        _ => Current,
    };
}
