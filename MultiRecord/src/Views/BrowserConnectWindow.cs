/*
 * Builds the window's layout in code as one vertical panel of localized text, a read-only key box
 * and two buttons. The status text and key are read from the current bridge once, when the window
 * is built, and both buttons report failures in that status text instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using MultiRecord.Services;

namespace MultiRecord.Views;

/// <summary>
/// Janela de conexão de navegador. Mostra o pairing key e o link
/// da extensão pública para o usuário conectar um navegador.
/// </summary>
public sealed class BrowserConnectWindow : Window
{
    private const string ExtensionInstallUrl = "https://extensions.example/multirecord/extension/";

    public BrowserConnectWindow()
    {
        // FindResource throws if no style keyed by the Window type is found.
        Style = (Style)FindResource(typeof(Window));
        Title = Localization.T("browser.title");
        Width = 650;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(24) };
        Content = panel;

        panel.Children.Add(ToolUi.Text(Localization.T("browser.heading"), 24));
        panel.Children.Add(ToolUi.Text(Localization.T("browser.instructions"), 14));

        // A bridge error replaces the default status; with no current bridge the default status
        // shows.
        var status = ToolUi.Text(BrowserBridge.Current?.Error ?? Localization.T("browser.status"), 14);
        panel.Children.Add(status);

        var code = new TextBox { Text = BrowserBridge.Current?.PairingKey ?? Localization.T("browser.unavailable"), IsReadOnly = true };
        panel.Children.Add(code);

        panel.Children.Add(ToolUi.Button(Localization.T("browser.copy"), (_, _) =>
        {
            try
            {
                // Copies whatever the box holds, so with no bridge the unavailable message is
                // copied.
                Clipboard.SetText(code.Text);
                status.Text = Localization.T("browser.copied");
            }
            catch (Exception ex) { status.Text = ex.Message; }
        }));

        panel.Children.Add(ToolUi.Button(Localization.T("browser.open"), (_, _) =>
        {
            try
            {
                // Shell execution lets the system open the address in the default browser.
                Process.Start(new ProcessStartInfo(ExtensionInstallUrl) { UseShellExecute = true });
            }
            catch (Exception ex) { status.Text = ex.Message; }
        }));

        panel.Children.Add(ToolUi.Text(Localization.T("browser.compatible"), 12));
    }
}
