/*
 * Keeps the session list and checks it against the license. Start and stop share one gate, so a
 * stop waits for any start in progress.
 */
using MultiRecord.Audio;
using MultiRecord.Models;
using System.Collections.ObjectModel;

namespace MultiRecord.Services;

/// <summary>
/// Coordina las grabaciones simultáneas. El arranque se serializa y recibe un instante común.
/// Las paradas sí son paralelas.
/// </summary>
public sealed class RecordingCoordinator
{
    public ObservableCollection<RecordingSession> Sessions { get; } = new();
    public AppSettings Settings { get; }
    public LicenseService License { get; }
    public int ActiveCount => Sessions.Count(s => s.IsActive);
    private readonly SemaphoreSlim gate = new(1);
    private readonly AudioService audio = new();

    public RecordingCoordinator(AppSettings settings, LicenseService license)
    { Settings = settings; License = license; }

    /// <summary>True si se pudo añadir. Respeta el límite de la licencia activa.</summary>
    public bool Add(RecordingOptions options)
    {
        License.Refresh();
        // Only active and Ready sessions count toward the license limit.
        if (!License.CanAdd(Sessions.Count(s => s.IsActive || s.State == RecordingState.Ready)))
            return false;
        Sessions.Add(new RecordingSession(options));
        return true;
    }

    public async Task StartAsync(RecordingSession? single = null)
    {
        await gate.WaitAsync();
        try
        {
            License.Refresh();
            // With no argument, every Ready session is a candidate. With one, only that session
            // is, in any state, provided CanStart holds.
            var candidates = (single is null ? Sessions.Where(s => s.State == RecordingState.Ready)
                                             : Sessions.Where(s => s == single))
                .Where(s => s.CanStart).ToList();
            // Active sessions plus candidates are grouped by TabId, and any repeated tab rejects
            // the whole start before anything is prepared.
            var tabClash = Sessions.Where(s => s.IsActive).Concat(candidates)
                .Where(s => s.Options.Source.Kind == CaptureKind.BrowserTab)
                .GroupBy(s => s.Options.Source.TabId)
                .Any(g => g.Count() > 1);
            if (tabClash)
                throw new InvalidOperationException(
                    "La misma pestaña aparece en más de una tarjeta. Quita la tarjeta duplicada antes de iniciar.");
            // Example: with limit 3, 2 active and 2 candidates, 4 exceeds 3, so nothing starts.
            if (ActiveCount + candidates.Count > License.Limit)
                throw new InvalidOperationException(
                    $"Se alcanzó el límite de {License.Limit} grabaciones simultáneas. " +
                    "Activa una licencia o elimina tarjetas sobrantes.");
            var baseTime = DateTime.Now;
            foreach (var session in candidates)
                await session.PrepareAsync(Settings, audio, Sessions.IndexOf(session) + 1, baseTime);
            // The instant is taken after every preparation finishes, leaving a quarter second
            // before the shared start.
            var start = MonotonicClock.Now + .25;
            foreach (var session in candidates)
                session.Start(start);
        }
        finally { gate.Release(); }
    }

    public async Task StopAsync(RecordingSession? single = null)
    {
        await gate.WaitAsync();
        try
        {
            var selected = single is null ? Sessions : Sessions.Where(s => s == single);
            // With no argument, StopAsync is called on every session, not only active ones.
            await Task.WhenAll(selected.Select(s => s.StopAsync()));
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Only refreshes the license and returns an already completed task.
    /// </summary>
    public Task EnforceLicenseAsync()
    {
        License.Refresh();
        return Task.CompletedTask;
    }
}
