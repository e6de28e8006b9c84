using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using CYREZA.App.Design;
using CYREZA.Core.Account;

namespace CYREZA.App.Views.Upgrade;

// Shown instead of dictation to a signed-in account on the free plan. The window never moves the
// flow on itself: once the account is paid, App's state machine (which reruns on every account
// change) closes it and opens the transcripts.
public sealed partial class UpgradeWindow : Window
{
    private readonly AccountService _account;
    private readonly IOAuthLauncher _launcher;

    // Re-reads the account from the server, so a plan bought in the browser is picked up.
    private readonly Func<Task> _retry;

    public UpgradeWindow(AccountService account, IOAuthLauncher launcher, Func<Task> retry)
    {
        InitializeComponent();
        Title = "Speech to Note — Upgrade";
        _account = account;
        _launcher = launcher;
        _retry = retry;
        WindowChrome.ApplyStandardChrome(this, TitleBarHost);

        var profile = _account.CurrentProfile;
        var plan = profile?.PlanDisplayName ?? _account.CurrentPlan.DisplayName();
        SubText.Text = profile is null
            ? "Dictation on Windows needs a Pro plan."
            : $"Dictation on Windows needs a Pro plan. You're signed in as {profile.Email} on the {plan} plan.";
    }

    private void OnSeePlansClicked(object sender, RoutedEventArgs e)
    {
        // The pricing page takes the token so the purchase lands on this account.
        _launcher.OpenBrowser(CloudApiEndpoints.PricingUrl(_account.CurrentToken ?? ""));
    }

    private async void OnUpgradedClicked(object sender, RoutedEventArgs e)
    {
        // Disabled while the check runs, so repeated clicks don't stack server calls.
        UpgradedButton.IsEnabled = false;
        try
        {
            await _retry();
        }
        finally
        {
            UpgradedButton.IsEnabled = true;
        }
    }
}
