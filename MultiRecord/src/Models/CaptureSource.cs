namespace MultiRecord.Models;

/// <summary>
/// The window handle, process id and start ticks default to 0, and the monitor name, region and tab
/// id default to null, when they do not apply.
/// </summary>
public record CaptureSource(CaptureKind Kind, string Name, long WindowHandle = 0, string? MonitorName = null, PixelRect? Region = null, int ProcessId = 0, long ProcessStartUtcTicks = 0, string? TabId = null);
