/*
 * Immutable value type holding an X, Y position with a width and height, compared by value.
 */
namespace NorviRix;

public readonly record struct PixelFrame(int X, int Y, int Width, int Height);
