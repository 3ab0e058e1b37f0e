namespace Melvanor.MediaProcessing;

/// <summary>
/// An image as RGBA bytes, four a pixel, with straight (not premultiplied) alpha and rows from top
/// to bottom.
/// </summary>
public sealed record MediaPixelBuffer(int Width, int Height, ReadOnlyMemory<byte> Pixels);

public sealed record MediaRgbColor(byte R, byte G, byte B);

public sealed record MediaPixelPoint(int X, int Y);

public sealed record MediaRectangle(int X, int Y, int Width, int Height);
