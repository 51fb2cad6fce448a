/*
 * Holds a window's position, size and maximized state as one immutable value.
 */
namespace MZ700GraphicConverterCs;

public sealed record WindowPlacement(int X, int Y, int Width, int Height, bool Maximized);
