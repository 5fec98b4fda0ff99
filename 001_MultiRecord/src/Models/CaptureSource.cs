namespace MultiRecord.Models;

/// <summary>
/// The process id and start ticks default to 0, and the tab id defaults to null, when they do not
/// apply.
/// </summary>
public record CaptureSource(CaptureKind Kind, string Name, long WindowHandle, string? MonitorName, PixelRect? Region, int ProcessId = 0, long ProcessStartUtcTicks = 0, string? TabId = null);
