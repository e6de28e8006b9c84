using System.Runtime.InteropServices;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;

using CYREZA.Platform.Windows;

using WinRT;

namespace CYREZA.App;

/// <summary>
/// Custom Main() entry point with single-instance activation handling.
/// This Main() ensures only one instance ever exists, then delegates to
/// Application.Start().
///
/// First launch:
///   Main() → claim key → Application.Start() → new App()
///
/// Deep link (app already running):
///   Main() → find existing instance → stash URI → redirect activation → exit
///   Primary: Activated event → consume stashed URI, or OnReactivated()
///
/// Token extraction and queuing lives in <see cref="DeepLinkRouter"/>.
/// </summary>
public static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        ComWrappersSupport.InitializeComWrappers();

        UriProtocolRegistrar.EnsureRegistered();

        ApplicationRestartRegistrar.EnsureRegistered();

        DeepLinkRouter.TryExtractFromArgs(args, out var uriString);

        // A secondary instance has already redirected its activation and exits here with code 0
        // without starting any UI.
        if (!ClaimPrimaryInstance(uriString))
        {
            return 0;
        }

        // This process is the primary instance; hand the deep link to the
        // router, which holds the token until the UI subscribes.
        DeepLinkRouter.HandleUri(uriString);

        Application.Start(p =>
        {
            // WinUI needs a dispatcher-backed synchronization context installed before App is
            // built so awaits resume on the UI thread.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(
                    DispatcherQueue.GetForCurrentThread()));

            _ = new App();
        });

        return 0;
    }

    /// <summary>
    /// Registers as the single running instance so only one copy ever exists.
    /// When another instance already holds the key, hands the deep-link URI to
    /// it and returns <c>false</c> so this process can exit.
    /// </summary>
    /// <remarks>
    /// <c>AppInstance.Activated</c> is wired only on the primary instance. The
    /// redirect is waited on for at most ten seconds before this process gives up.
    /// </remarks>
    private static bool ClaimPrimaryInstance(string? deepLinkUri)
    {
        var keyInstance = AppInstance.FindOrRegisterForKey("com.beldanix.cyreza.main");

        if (keyInstance.IsCurrent)
        {
            // The handler is attached only in the primary; a secondary never receives redirected
            // activations.
            keyInstance.Activated += OnActivated;
            return true;
        }

        // Stash the link on disk so the primary picks it up when its
        // Activated event fires.
        if (deepLinkUri is not null)
        {
            DeepLinkRouter.StashForPrimaryInstance(deepLinkUri);
        }

        var activationArgs = AppInstance.GetCurrent().GetActivatedEventArgs();
        var redirectDone = new ManualResetEventSlim();

        // The redirect runs on a worker thread so the main STA thread only
        // waits on the event, with a bounded timeout.
        _ = Task.Run(() =>
        {
            try
            {
                // Blocking on the async redirect here keeps the STA main thread free; an exception
                // still reaches the finally and releases the wait.
                keyInstance.RedirectActivationToAsync(activationArgs).AsTask().Wait();
            }
            finally
            {
                redirectDone.Set();
            }
        });

        // After ten seconds this process returns false and exits whether or not the redirect
        // completed.
        redirectDone.Wait(TimeSpan.FromSeconds(10));
        return false;
    }

    private static readonly EventHandler<AppActivationArguments> OnActivated = (_, args) =>
    {
        // A stashed URI means deep-link activation; anything else is a
        // plain reopen.
        if (!DeepLinkRouter.ConsumeStashedActivation())
        {
            App.OnReactivated();
        }
    };
}
