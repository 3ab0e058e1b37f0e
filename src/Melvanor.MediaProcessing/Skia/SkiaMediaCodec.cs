/*
 * Converts between encoded image bytes and MediaPixelBuffer through SkiaSharp, always in
 * unpremultiplied RGBA8888: Decode copies the decoded pixels out, and EncodePng copies a buffer
 * into a bitmap of that layout and writes it as PNG.
 */
using SkiaSharp;

namespace Melvanor.MediaProcessing.Skia;

/// <summary>
/// Reads and writes images through SkiaSharp as straight-alpha RGBA buffers.
/// </summary>
public sealed class SkiaMediaCodec
{
    public MediaPixelBuffer Decode(byte[] bytes)
    {
        using SKCodec codec = SKCodec.Create(new SKMemoryStream(bytes)) ??
                              throw new InvalidDataException("The file is not a supported image.");
        // Asking for Rgba8888 and Unpremul makes SkiaSharp convert whatever the file holds into
        // the byte order and straight alpha that MediaPixelBuffer assumes.
        SKImageInfo info = new(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using SKBitmap bitmap = SKBitmap.Decode(codec, info) ??
                                throw new InvalidDataException("The image could not be decoded.");
        return new MediaPixelBuffer(info.Width, info.Height, bitmap.GetPixelSpan().ToArray());
    }

    public byte[] EncodePng(MediaPixelBuffer image)
    {
        using SKBitmap bitmap = new(new SKImageInfo(image.Width, image.Height, SKColorType.Rgba8888,
            SKAlphaType.Unpremul));
        image.Pixels.Span.CopyTo(bitmap.GetPixelSpan());
        using SKData data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
