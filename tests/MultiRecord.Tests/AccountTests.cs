using System.Net;
using System.Net.Sockets;
using MultiRecord.Services;
using MultiRecord.Stubs;

namespace MultiRecord.Tests;

/// <summary>AccountLicenseClient against stubs/AccountServer, with stubs/xdg-open as the browser.</summary>
public class AccountTests
{
    [Fact]
    public async Task Sign_in_gives_the_account_and_refresh_keeps_it_without_a_licence()
    {
        // Port 0 asks the system for a free port. It is released at once so that HttpListener can
        // bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var stop = new CancellationTokenSource();
        var server = AccountServer.RunAsync($"http://localhost:{port}/", stop.Token);
        var stubs = Path.Combine(RepositoryRoot(), "stubs");
        // Putting the stubs folder first on PATH makes the sign-in open stubs/xdg-open instead of
        // a real browser.
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("MULTIRECORD_ACCOUNT_URL", $"http://localhost:{port}");
        var client = new AccountLicenseClient();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        var session = await client.SignInAsync("DEV-1", timeout.Token);
        Assert.Equal(Environment.UserName + "@localhost", session.Email);
        Assert.False(string.IsNullOrEmpty(session.Subject));
        Assert.Null(session.License);

        var refreshed = await client.RefreshAsync(session, "DEV-1", null, timeout.Token);
        Assert.Equal(session.Subject, refreshed.Subject);
        Assert.Null(refreshed.License);

        // The stand-in refuses every licence; the client carries the service's own message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            client.RefreshAsync(session, "DEV-1", LicenseSigner.Sign(TestLicenses.Claims(), TestLicenses.Key), timeout.Token));
        Assert.Equal("El servidor de cuentas de prueba no emite ni acepta licencias.", refused.Message);

        // Cancelling stops the listener. Awaiting the server then lets any exception from its loop
        // fail the test.
        stop.Cancel();
        await server;
    }

    static string RepositoryRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "MultiRecord.slnx"))) folder = folder.Parent!;
        return folder.FullName;
    }
}
