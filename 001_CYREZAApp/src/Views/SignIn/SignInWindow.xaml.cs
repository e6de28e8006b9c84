using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using CYREZA.App.Design;
using CYREZA.Core.Account;

namespace CYREZA.App.Views.SignIn;

// The sign-in step of the onboarding flow. The user spends most of this step
// in the browser, so this window owns its title bar directly — a titlebar-less
// window looks broken while you wait.
//
// Clicking Sign in kicks the sign-in off in the background and re-renders;
// this window never drives the flow itself beyond the completion callback.
public sealed partial class SignInWindow : Window
{
    private readonly AccountService _account;

    // Invoked when the user continues once signed in. The completion callback
    // drives the flow.
    private readonly Action _onDone;

    public SignInWindow(AccountService account, Action onDone)
    {
        // InitializeComponent must run first: ApplyStandardChrome needs TitleBarHost, and Render
        // writes to the named elements.
        InitializeComponent();
        Title = "Speech to Note — Sign in";
        _account = account;
        _onDone = onDone;
        WindowChrome.ApplyStandardChrome(this, TitleBarHost);
        _account.PropertyChanged += OnAccountPropertyChanged;
        // The account service outlives this window; a closed window stops listening to it.
        Closed += (_, _) => _account.PropertyChanged -= OnAccountPropertyChanged;
        // Render runs after subscribing, so a state change just after construction re-renders too.
        Render();
    }

    // Sign-in can complete while this window is showing (the browser flow takes a
    // while), so re-render whenever the account state moves. PropertyChanged can
    // fire off-thread, so hop onto the UI thread first.
    private void OnAccountPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => DispatcherQueue.TryEnqueue(Render);

    // Called by the flow when the account can't be prepared.
    public void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    // Reflect the current account state: signing in → in progress (button
    // disabled), signed in → continue, anything else → sign in.
    private void Render()
    {
        var state = _account.State;
        switch (state.Kind)
        {
            case AuthStateKind.SigningIn:
                HeadlineText.Text = "Opening sign-in…";
                SubText.Text = "Complete sign-in in the browser tab that just opened.";
                PrimaryButton.Content = "Signing in…";
                PrimaryButton.IsEnabled = false;
                break;

            case AuthStateKind.SignedIn:
            // Offline (a cached profile) counts as signed in, so a failed refresh does not bring back
            // the sign-in prompt.
            case AuthStateKind.Offline:
                var name = state.Profile?.Name;
                // An empty or null name falls back to the email. With no profile, both are null
                // and the greeting has no name.
                var greetingName = string.IsNullOrEmpty(name) ? state.Profile?.Email : name;
                HeadlineText.Text = $"Welcome back, {greetingName}";
                SubText.Text = "You're all set.";
                PrimaryButton.Content = "Continue";
                PrimaryButton.IsEnabled = true;
                break;

            default:
                HeadlineText.Text = "Welcome back";
                SubText.Text = "Sign in to your Speech to Note account to keep using the app on this PC.";
                PrimaryButton.Content = "Sign in to Speech to Note";
                PrimaryButton.IsEnabled = true;
                break;
        }
    }

    private void OnPrimaryButtonClicked(object sender, RoutedEventArgs e)
    {
        // Every click hides the previous error, so a message from ShowError lasts only until the
        // next attempt.
        ErrorText.Visibility = Visibility.Collapsed;

        switch (_account.State.Kind)
        {
            // Sign-in finished but the flow hasn't advanced yet; continue.
            case AuthStateKind.SignedIn:
            case AuthStateKind.Offline:
                _onDone();
                break;

            // Render disables the button here, but a click can arrive before the queued Render
            // runs.
            case AuthStateKind.SigningIn:
                // Already in flight; ignore.
                break;

            // Any kind not matched above, including new ones, is treated as signed out.
            default:
                _account.BeginSignIn();
                break;
        }
    }
}
