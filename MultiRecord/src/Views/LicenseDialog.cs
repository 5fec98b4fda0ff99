/*
 * Builds an account and licence dialog in code from a vertical stack of text blocks, a paste box
 * and buttons, all bound to one licence service. Each network action (sign in, refresh, link a
 * pasted licence) goes through the local Run helper, which allows only one action at a time,
 * writes progress and errors to the status line and then calls Update. Update redraws the account
 * e-mail, edition and button texts from the service and enables controls. The lifetime token is
 * cancelled when the window closes, which stops pending client calls. It is also checked after
 * each await before a result is applied.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MultiRecord.Views;

public sealed class LicenseDialog : Window
{
    /// <summary>
    /// Passed to every client call and cancelled by the Closed handler. Code after an await checks
    /// it before applying a session or touching the window.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// True only while Run is awaiting an action. Run returns at once if it is set, and Update
    /// disables every listed control while it holds.
    /// </summary>
    private bool busy;

    /// <summary>
    /// With requireSignIn the title and heading change and the final button sets DialogResult to
    /// true, which makes ShowDialog return true; otherwise that button just closes the window.
    /// </summary>
    public LicenseDialog(Services.LicenseService service, bool requireSignIn = false)
    {
        Style = (Style)FindResource(typeof(Window));
        Title = requireSignIn ? Services.Localization.T("license.welcome") : Services.Localization.T("license.account");
        Width = 660;
        Height = 680;
        MinWidth = 520;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var stack = new StackPanel { Margin = new Thickness(26) };
        Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        stack.Children.Add(ToolUi.Text(requireSignIn ? Services.Localization.T("license.signInHeading") : Services.Localization.T("license.accountHeading"), 25));
        stack.Children.Add(ToolUi.Text(Services.Localization.T("license.linked"), 14));
        var email = ToolUi.Text("", 18);
        stack.Children.Add(email);
        var edition = ToolUi.Text("", 22);
        stack.Children.Add(edition);
        var status = ToolUi.Text("", 14);
        var client = new Services.AccountLicenseClient();
        // Every control Update enables or disables. Only the sign-in button stays usable when the
        // service has no account.
        var controls = new List<Control>();
        // The 24000-character cap matches the 24000-byte file limit used by the load button.
        var input = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90, MaxLength = 24000, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // Declared before assignment because the Signin and Update local functions capture them.
        // Update first runs after both are set.
        Button? signIn = null, done = null;

        async void Signin(object _, RoutedEventArgs _1)
        {
            await Run(async () =>
            {
                status.Text = Services.Localization.T("license.waiting");
                var session = await client.SignInAsync(service.DeviceId, lifetime.Token);
                // If the window closed while sign-in was pending, the session is dropped instead
                // of being applied.
                if (lifetime.IsCancellationRequested) return;
                service.ApplyAccount(session);
                status.Text = Services.Localization.T("license.signedIn");
                Activate();
            });
        }

        stack.Children.Add(signIn = ToolUi.Button(Services.Localization.T("license.signIn"), Signin));
        controls.Add(signIn);
        var refresh = ToolUi.Button(Services.Localization.T("license.refresh"), async (_, _) =>
        {
            await Run(async () =>
            {
                // A null third argument refreshes the current account without a pasted licence,
                // unlike the link button below.
                var session = await client.RefreshAsync(service.Account, service.DeviceId, null, lifetime.Token);
                if (!lifetime.IsCancellationRequested) service.ApplyAccount(session);
                status.Text = Services.Localization.T("license.updated");
            });
        });
        controls.Add(refresh);
        stack.Children.Add(refresh);
        stack.Children.Add(ToolUi.Text(Services.Localization.T("license.activate"), 19));
        stack.Children.Add(ToolUi.Text(Services.Localization.T("license.pasteHelp"), 14));
        stack.Children.Add(input);
        controls.Add(input);
        var load = ToolUi.Button(Services.Localization.T("license.load"), (_, _) =>
        {
            // Not routed through Run, so it runs without the busy flag. Any failure, including the
            // size check, ends up as the status text.
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Licencia MultiRecord|*.mrlicense;*.txt" };
                if (dialog.ShowDialog(this) != true) return;
                var info = new FileInfo(dialog.FileName);
                // Checks the size on disk in bytes before reading. A 30000-byte file is rejected
                // without being loaded.
                if (info.Length > 24000) throw new IOException(Services.Localization.T("license.tooLarge"));
                input.Text = File.ReadAllText(dialog.FileName);
            }
            catch (Exception exc) { status.Text = exc.Message; }
        });
        controls.Add(load);
        stack.Children.Add(load);
        var link = ToolUi.Button(Services.Localization.T("license.link"), async (_, _) =>
        {
            await Run(async () =>
            {
                // Thrown inside Run, so the message reaches the user through the operationError
                // status text.
                if (string.IsNullOrWhiteSpace(input.Text)) throw new InvalidOperationException(Services.Localization.T("license.pasteFirst"));
                status.Text = Services.Localization.T("license.verify");
                var session = await client.RefreshAsync(service.Account, service.DeviceId, input.Text.Trim(), lifetime.Token);
                if (lifetime.IsCancellationRequested) return;
                service.ApplyAccount(session);
                input.Clear();
                status.Text = Services.Localization.T("license.linkedStatus");
            });
        });
        controls.Add(link);
        stack.Children.Add(link);
        stack.Children.Add(status);
        done = ToolUi.Button(Services.Localization.T("license.enter"), (_, _) => { if (requireSignIn) DialogResult = true; else Close(); });
        controls.Add(done);
        stack.Children.Add(done);
        stack.Children.Add(ToolUi.Text(Services.Localization.T("license.summary"), 12));
        // Cancelling here is what makes the pending client calls stop and the
        // IsCancellationRequested checks skip later UI work.
        Closed += (_, _) => lifetime.Cancel();
        // Sets the initial e-mail, edition and enabled state before the window is shown.
        Update();

        // Sets busy and disables the controls, awaits the action, then maps cancellation and other
        // exceptions to status text. Its finally block clears busy and, if the window is still
        // open, re-enables controls through Update and brings the window forward.
        async Task Run(Func<Task> action)
        {
            if (busy) return;
            busy = true;
            Update();
            try { await action(); }
            catch (OperationCanceledException) { status.Text = Services.Localization.T("license.cancelled"); }
            catch (Exception exc) { status.Text = Services.Localization.T("license.operationError", exc.Message); }
            finally { busy = false; if (!lifetime.IsCancellationRequested) { Update(); Activate(); } }
        }

        void Update()
        {
            email.Text = service.Account?.Email ?? Services.Localization.T("license.noAccount");
            // Blank with no account, "Pro" when the entitlements grant the editor, otherwise
            // "Free".
            edition.Text = service.Account is null ? "" : service.Entitlements.Editor ? "Pro" : "Free";
            signIn.Content = service.Account is null ? Services.Localization.T("license.signIn") : Services.Localization.T("license.changeAccount");
            // Example: with no account and not busy, only the sign-in button is enabled. During
            // any Run call, every control is disabled, sign-in included.
            foreach (var control in controls) control.IsEnabled = !busy && (control == signIn || service.Account is not null);
            done.Content = requireSignIn ? Services.Localization.T("license.enter") : Services.Localization.T("license.done");
        }
    }
}

/// <summary>
/// Small factories shared by the tool windows, so labels and buttons get the same wrapping and
/// margins.
/// </summary>
internal static class ToolUi
{
    public static TextBlock Text(string text, int size = 14) => new()
    {
        Text = text,
        FontSize = size,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 6, 0, 10)
    };

    /// <summary>
    /// Attaches the handler directly to Click; async lambdas passed here run as async void
    /// handlers.
    /// </summary>
    public static Button Button(string title, RoutedEventHandler action)
    {
        var button = new Button { Content = title, Margin = new Thickness(0, 4, 8, 4) };
        button.Click += action;
        return button;
    }

    /// <summary>
    /// UseShellExecute hands the path to the shell, which opens a folder in the system file
    /// browser.
    /// </summary>
    public static void OpenFolder(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
}
