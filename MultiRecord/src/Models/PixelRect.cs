/*
 * Immutable value record describing a pixel rectangle by origin and size.
 */
namespace MultiRecord.Models;

public record PixelRect(int X, int Y, int Width, int Height);
