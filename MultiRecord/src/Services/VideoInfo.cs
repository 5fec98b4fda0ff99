/*
 * Probe result: duration in seconds (0 when unknown), video size and audio presence.
 */
namespace MultiRecord.Services;

public record VideoInfo(double Duration, int Width, int Height, bool HasAudio = false);
