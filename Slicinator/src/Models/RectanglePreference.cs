namespace Slicinator.Models;

/// <summary>
/// A saved capture region, in screen pixels.
/// </summary>
public sealed record RectanglePreference(int X, int Y, int Width, int Height);
