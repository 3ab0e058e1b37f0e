/*
 * Turns an RGBA source into a cleaned full-size image and a smaller derivative, using plain byte
 * and double arrays throughout. Process validates the recipe and picks background seeds, falling
 * back to the image border when none are given. It takes the key colour either as the per-channel
 * median of those seeds or from the recipe, then clears matching pixels that RemoveBackground and
 * Fill reach by flood fill. The cleaned master is then cropped to its visible bounds, optionally
 * flipped, resized by Resize (one Pass per axis with Weights), placed on a canvas and split into
 * pose regions, each step returning a new buffer. The output carries lowercase hex SHA-256 hashes
 * of the cleaned master, the derivative and the recipe.
 */
using System.Security.Cryptography;

namespace Melvanor.MediaProcessing;

/// <summary>
/// Keys out a flat background and builds the derivative in managed code only, so the same source
/// and recipe always give the same pixels.
/// </summary>
public sealed class DeterministicMediaProcessor
{
    public MediaProcessingOutput Process(MediaPixelBuffer source, MediaProcessingRecipe recipe,
        CancellationToken token)
    {
        recipe.Validate();
        string recipeSha256 = recipe.CalculateSha256();
        int width = source.Width, height = source.Height;
        // master is a private copy, so RemoveBackground can edit it in place without touching the
        // caller's memory.
        byte[] master = source.Pixels.ToArray();
        // Seeds outside the image are skipped; with none left, the border stands for the background.
        int[] seeds = recipe.BackgroundSeeds.Where(p => p.X < width && p.Y < height)
            .Select(p => p.Y * width + p.X).ToArray();
        if (seeds.Length == 0)
        {
            // Each border pixel once, as a flat index: top and bottom rows, then left and right
            // columns, with Distinct dropping the corners counted twice. For example, a 3×3 image
            // gives 0, 6, 1, 7, 2, 8, 3, 5, which is every pixel except the centre, 4.
            seeds = Enumerable.Range(0, width).SelectMany(x => new[] { x, (height - 1) * width + x })
                .Concat(Enumerable.Range(0, height).SelectMany(y => new[] { y * width, y * width + width - 1 }))
                .Distinct().ToArray();
        }

        // Each channel's median is taken separately, so the detected key need not be a colour that
        // any single seed has.
        MediaRgbColor key = recipe.AutoDetectKeyColor
            ? new MediaRgbColor(Median(master, seeds, 0), Median(master, seeds, 1), Median(master, seeds, 2))
            : recipe.KeyColor;
        if (recipe.RemoveBackground)
        {
            RemoveBackground(master, width, height, key, seeds, recipe, token);
        }

        // cleaned shares master's array, but every later step builds a new array, so master still
        // holds the keyed pixels when it is hashed below.
        MediaPixelBuffer cleaned = new(width, height, master);
        MediaRectangle bounds = new(0, 0, width, height);
        if (recipe.CropTransparent)
        {
            // Falls back to the full frame when nothing is visible, so Crop never receives an
            // empty rectangle.
            bounds = Visible(cleaned, 0, width, recipe.CropPadding, token) ?? bounds;
        }

        MediaPixelBuffer derivative = Crop(cleaned, bounds);
        if (recipe.FlipHorizontal)
        {
            derivative = Flip(derivative);
        }

        if (recipe.TargetHeight > 0)
        {
            // The width keeps the aspect ratio, is rounded and is at least 1. For example, a
            // 100×50 crop with TargetHeight 200 becomes 400×200.
            int targetWidth = Math.Max(1,
                (int)Math.Round((double)derivative.Width * recipe.TargetHeight / derivative.Height));
            derivative = Resize(derivative, targetWidth, recipe.TargetHeight, recipe.ResizeFilter, token);
        }

        if (recipe.TargetCanvasWidth > 0)
        {
            derivative = Place(derivative, recipe, token);
        }

        List<MediaRectangle> poses = [];
        if (recipe.DetectPoseRegions)
        {
            poses = Poses(derivative, recipe.PosePadding, token);
        }

        // The first hash covers the full-size cleaned pixels before cropping; the second covers
        // the final derivative.
        return new MediaProcessingOutput(cleaned, derivative, key, bounds, poses, Hash(master),
            Hash(derivative.Pixels.Span), recipeSha256);
    }

    /// <summary>
    /// Sorts the channel values at the given pixel indices and takes the upper middle one. For
    /// example, 10, 40, 30, 20 sort to 10, 20, 30, 40, and index 4/2 = 2 gives 30.
    /// </summary>
    private static byte Median(byte[] pixels, int[] at, int channel)
    {
        byte[] values = at.Select(i => pixels[i * 4 + channel]).Order().ToArray();
        return values[values.Length / 2];
    }

    /// <summary>
    /// Pixels that match the key and connect to a seed (or form a large enough enclosed island) are
    /// made transparent within the tolerance, and faded with despill across the soft edge beyond it.
    /// </summary>
    private static void RemoveBackground(byte[] pixels, int width, int height, MediaRgbColor key, int[] seeds,
        MediaProcessingRecipe recipe, CancellationToken token)
    {
        // reach is the largest RGB distance from the key that can still count as background; the
        // band between KeyTolerance and reach is the soft edge that keeps partial alpha below.
        int count = width * height, reach = recipe.KeyTolerance + recipe.EdgeSoftness;
        double[] distance = new double[count];
        bool[] match = new bool[count];
        for (int i = 0; i < count; i++)
        {
            if (i % width == 0)
            {
                // Cancellation is checked once per row rather than once per pixel.
                token.ThrowIfCancellationRequested();
            }

            int r = pixels[i * 4], g = pixels[i * 4 + 1], b = pixels[i * 4 + 2];
            int high = Math.Max(r, Math.Max(g, b)), low = Math.Min(r, Math.Min(g, b));
            distance[i] = Math.Sqrt((r - key.R) * (r - key.R) + (g - key.G) * (g - key.G) + (b - key.B) * (b - key.B));
            // A pixel matches only if three things hold: it lies within reach of the key, its
            // channel spread (highest minus lowest) is within KeyMaximumChroma, and its brightest
            // channel reaches KeyMinimumBrightness.
            match[i] = distance[i] <= reach && high - low <= recipe.KeyMaximumChroma &&
                       high >= recipe.KeyMinimumBrightness;
        }

        bool[] background = new bool[count];
        bool[] visited = new bool[count];
        // The same visited array is passed on to the island pass, so pixels already reached from a
        // seed are never filled again there.
        foreach (int region in Fill(seeds.Where(i => match[i]), match, visited, width, height))
        {
            background[region] = true;
        }

        if (recipe.RemoveEnclosedKeyIslands)
        {
            for (int i = 0; i < count; i++)
            {
                if (i % width == 0)
                {
                    token.ThrowIfCancellationRequested();
                }

                if (match[i] && !visited[i])
                {
                    // Any matching pixel not yet reached starts a new region. The whole region is
                    // marked visited whether or not it is kept, so each region is filled only
                    // once.
                    List<int> island = Fill([i], match, visited, width, height);
                    if (island.Count >= recipe.EnclosedKeyIslandMinimumArea)
                    {
                        island.ForEach(p => background[p] = true);
                    }
                }
            }
        }

        // Index of the key's strongest channel, with ties favouring green and then red. For
        // example, key (40, 200, 60) gives 1 (green), which is the channel that despill lowers.
        int strongest = key.G >= key.R && key.G >= key.B ? 1 : key.R >= key.B ? 0 : 2;
        for (int i = 0; i < count; i++)
        {
            if (!background[i])
            {
                continue;
            }

            // Within tolerance the whole pixel, colour included, becomes transparent black.
            if (distance[i] <= recipe.KeyTolerance)
            {
                pixels.AsSpan(i * 4, 4).Clear();
                continue;
            }

            // kept runs from 0 at the tolerance to 1 at reach. For example, tolerance 30, softness
            // 20 and distance 40 keep half the alpha. When EdgeSoftness is 0, reach equals the
            // tolerance, so every background pixel takes the branch above and this line never
            // divides by zero.
            double kept = (distance[i] - recipe.KeyTolerance) / recipe.EdgeSoftness;
            pixels[i * 4 + 3] = (byte)Math.Round(pixels[i * 4 + 3] * kept);
            // Despill pulls the strongest key channel towards the larger of the other two by
            // DespillPercent, using integer arithmetic. For example, green 200 with others 120 and
            // 80 at 50% gives 200 − (200 − 120)×50/100 = 160.
            int other = Math.Max(pixels[i * 4 + (strongest + 1) % 3], pixels[i * 4 + (strongest + 2) % 3]);
            int value = pixels[i * 4 + strongest];
            if (value > other)
            {
                pixels[i * 4 + strongest] = (byte)(value - (value - other) * recipe.DespillPercent / 100);
            }
        }
    }

    /// <summary>Marks and returns the matching pixels 4-connected to the starts.</summary>
    private static List<int> Fill(IEnumerable<int> starts, bool[] match, bool[] visited, int width, int height)
    {
        List<int> found = [];
        Stack<int> open = new();
        // Starts are marked visited as they are pushed, so a repeated or already reached start is
        // pushed at most once. Starts are not checked against match; the seed caller filters them
        // first.
        foreach (int start in starts.Where(s => !visited[s]))
        {
            visited[start] = true;
            open.Push(start);
        }

        // Depth-first with an explicit stack, so a large region does not deepen the call stack;
        // found is therefore not in scan order.
        while (open.TryPop(out int i))
        {
            found.Add(i);
            int x = i % width, y = i / width;
            // Neighbours past an edge become −1 and are skipped, so a left step from x = 0 never
            // wraps onto the row above.
            foreach (int next in new[]
                     {
                         x > 0 ? i - 1 : -1, x < width - 1 ? i + 1 : -1, y > 0 ? i - width : -1,
                         y < height - 1 ? i + width : -1
                     })
            {
                if (next >= 0 && match[next] && !visited[next])
                {
                    visited[next] = true;
                    open.Push(next);
                }
            }
        }

        return found;
    }

    /// <summary>
    /// The bounds of the visible pixels in columns first to last (exclusive), grown by padding and
    /// clamped; null when none is visible.
    /// </summary>
    private static MediaRectangle? Visible(MediaPixelBuffer image, int first, int last, int padding,
        CancellationToken token)
    {
        ReadOnlySpan<byte> pixels = image.Pixels.Span;
        int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
        for (int y = 0; y < image.Height; y++)
        {
            token.ThrowIfCancellationRequested();
            for (int x = first; x < last; x++)
            {
                // Rows are scanned top to bottom, so the last visible row seen is the bottom one
                // and needs no Max.
                if (pixels[(y * image.Width + x) * 4 + 3] > 0)
                {
                    (left, top, right, bottom) = (Math.Min(left, x), Math.Min(top, y), Math.Max(right, x), y);
                }
            }
        }

        // right stays −1 only when no pixel in these columns has alpha above zero.
        if (right < 0)
        {
            return null;
        }

        left = Math.Max(0, left - padding);
        top = Math.Max(0, top - padding);
        right = Math.Min(image.Width - 1, right + padding);
        bottom = Math.Min(image.Height - 1, bottom + padding);
        // For example, visible pixels at x 10..19 and y 5..8 with padding 2 in a 100×100 image
        // give (8, 3, 14, 8).
        return new MediaRectangle(left, top, right - left + 1, bottom - top + 1);
    }

    /// <summary>
    /// Copies one row span per line. bounds must lie inside the image; Visible's clamping or the
    /// full-frame fallback in Process ensures this.
    /// </summary>
    private static MediaPixelBuffer Crop(MediaPixelBuffer image, MediaRectangle bounds)
    {
        byte[] pixels = new byte[bounds.Width * bounds.Height * 4];
        for (int y = 0; y < bounds.Height; y++)
        {
            image.Pixels.Span.Slice(((bounds.Y + y) * image.Width + bounds.X) * 4, bounds.Width * 4)
                .CopyTo(pixels.AsSpan(y * bounds.Width * 4));
        }

        return new MediaPixelBuffer(bounds.Width, bounds.Height, pixels);
    }

    /// <summary>
    /// Output x takes source x counted from the right end. For example, in a 4-wide row, pixel 0
    /// receives source pixel 3.
    /// </summary>
    private static MediaPixelBuffer Flip(MediaPixelBuffer image)
    {
        byte[] pixels = image.Pixels.ToArray();
        for (int y = 0; y < image.Height; y++)
        {
            for (int x = 0; x < image.Width; x++)
            {
                image.Pixels.Span.Slice((y * image.Width + image.Width - 1 - x) * 4, 4)
                    .CopyTo(pixels.AsSpan((y * image.Width + x) * 4));
            }
        }

        return new MediaPixelBuffer(image.Width, image.Height, pixels);
    }

    /// <summary>
    /// Places the image on a transparent canvas, scaled down only when it does not fit inside the
    /// padding.
    /// </summary>
    private static MediaPixelBuffer Place(MediaPixelBuffer image, MediaProcessingRecipe recipe,
        CancellationToken token)
    {
        int canvasWidth = recipe.TargetCanvasWidth, canvasHeight = recipe.TargetCanvasHeight;
        // The room is the canvas minus padding on both sides, but never below 1, so even padding
        // wider than the canvas leaves a target to scale into.
        int roomWidth = Math.Max(1, canvasWidth - 2 * recipe.CanvasPadding);
        int roomHeight = Math.Max(1, canvasHeight - 2 * recipe.CanvasPadding);
        if (image.Width > roomWidth || image.Height > roomHeight)
        {
            // One scale for both axes keeps the aspect ratio, and truncation keeps the result
            // inside the room. For example, 400×200 into a 100×100 room gives scale 0.25 and
            // 100×50.
            double scale = Math.Min((double)roomWidth / image.Width, (double)roomHeight / image.Height);
            image = Resize(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)),
                recipe.ResizeFilter, token);
        }

        // Centre is the default on both axes; Left/Top and Right/Bottom sit at the padding
        // distance from their own edge.
        int x = recipe.HorizontalAlignment switch
        {
            MediaHorizontalAlignment.Left => recipe.CanvasPadding,
            MediaHorizontalAlignment.Right => canvasWidth - recipe.CanvasPadding - image.Width,
            _ => (canvasWidth - image.Width) / 2
        };
        int y = recipe.VerticalAlignment switch
        {
            MediaVerticalAlignment.Top => recipe.CanvasPadding,
            MediaVerticalAlignment.Bottom => canvasHeight - recipe.CanvasPadding - image.Height,
            _ => (canvasHeight - image.Height) / 2
        };
        // Clamping keeps the image on the canvas when the padding pushes it off. For example, a
        // 64-wide canvas with padding 100 shrinks the image to 1 pixel wide; Left then gives x
        // 100, which clamps to 63, and Right gives −37, which clamps to 0.
        x = Math.Clamp(x, 0, canvasWidth - image.Width);
        y = Math.Clamp(y, 0, canvasHeight - image.Height);
        byte[] pixels = new byte[canvasWidth * canvasHeight * 4];
        for (int row = 0; row < image.Height; row++)
        {
            image.Pixels.Span.Slice(row * image.Width * 4, image.Width * 4)
                .CopyTo(pixels.AsSpan(((y + row) * canvasWidth + x) * 4));
        }

        return new MediaPixelBuffer(canvasWidth, canvasHeight, pixels);
    }

    /// <summary>Resamples rows, then columns, on premultiplied colour.</summary>
    private static MediaPixelBuffer Resize(MediaPixelBuffer image, int width, int height, MediaResizeFilter filter,
        CancellationToken token)
    {
        ReadOnlySpan<byte> source = image.Pixels.Span;
        double[] premultiplied = new double[source.Length];
        for (int i = 0; i < source.Length; i += 4)
        {
            // Colour is multiplied by alpha before filtering so transparent pixels do not spread
            // their hidden colour into visible neighbours. Alpha itself stays on the 0–255 scale.
            double alpha = source[i + 3] / 255.0;
            (premultiplied[i], premultiplied[i + 1], premultiplied[i + 2], premultiplied[i + 3]) =
                (source[i] * alpha, source[i + 1] * alpha, source[i + 2] * alpha, source[i + 3]);
        }

        double[] rows = Pass(premultiplied, image.Width, image.Height, true, width, Weights(image.Width, width, filter),
            token);
        double[] done = Pass(rows, width, image.Height, false, height, Weights(image.Height, height, filter), token);
        byte[] pixels = new byte[width * height * 4];
        for (int i = 0; i < pixels.Length; i += 4)
        {
            // Lanczos weights can overshoot, so alpha is rounded and clamped. A result of 0 leaves
            // the pixel transparent black.
            double alpha = Math.Clamp(Math.Round(done[i + 3]), 0, 255);
            if (alpha == 0)
            {
                continue;
            }

            for (int c = 0; c < 3; c++)
            {
                // Dividing by alpha/255 undoes the premultiply. For example, premultiplied red 100
                // with alpha 128 gives round(100×255/128) = 199.
                pixels[i + c] = (byte)Math.Clamp(Math.Round(done[i + c] * 255 / alpha), 0, 255);
            }

            pixels[i + 3] = (byte)alpha;
        }

        return new MediaPixelBuffer(width, height, pixels);
    }

    /// <summary>Resamples every row to target samples, or every column when not horizontal.</summary>
    private static double[] Pass(double[] source, int width, int height, bool horizontal, int target,
        (int First, double[] Weights)[] weights, CancellationToken token)
    {
        // Only the resampled axis changes size, so the vertical pass reads rows that are already
        // at the target width.
        int outWidth = horizontal ? target : width, outHeight = horizontal ? height : target;
        double[] result = new double[outWidth * outHeight * 4];
        for (int y = 0; y < outHeight; y++)
        {
            token.ThrowIfCancellationRequested();
            for (int x = 0; x < outWidth; x++)
            {
                (int first, double[] sampleWeights) = weights[horizontal ? x : y];
                for (int k = 0; k < sampleWeights.Length; k++)
                {
                    int from = horizontal ? y * width + first + k : (first + k) * width + x;
                    for (int c = 0; c < 4; c++)
                    {
                        // result starts at zero and accumulates weighted source values for all
                        // four channels alike, alpha included.
                        result[(y * outWidth + x) * 4 + c] += source[from * 4 + c] * sampleWeights[k];
                    }
                }
            }
        }

        return result;
    }

    /// <summary>For each target sample, the first source sample it reads and the normalized weights.</summary>
    private static (int First, double[] Weights)[] Weights(int source, int target, MediaResizeFilter filter)
    {
        // scale is source samples per target sample. When shrinking, the kernel is stretched by
        // that factor so every source sample contributes; for example, 300 to 100 gives a bilinear
        // support of 3.
        double scale = (double)source / target;
        double stretch = Math.Max(1, scale);
        double support = (filter == MediaResizeFilter.Lanczos3 ? 3 : 1) * stretch;
        (int First, double[] Weights)[] result = new (int, double[])[target];
        for (int t = 0; t < target; t++)
        {
            // Maps the target sample's centre into source coordinates. For example, target 0 of a
            // 2× enlargement has its centre at 0.25.
            double center = (t + 0.5) * scale;
            if (filter == MediaResizeFilter.NearestNeighbor)
            {
                // Nearest takes the source sample the centre falls in, clamped to the last one,
                // with full weight.
                result[t] = (Math.Min(source - 1, (int)center), [1]);
                continue;
            }

            // Only source samples within support of the centre are used, clamped at the edges;
            // near an edge the normalisation below spreads the weight over fewer samples.
            int first = Math.Max(0, (int)Math.Floor(center - support));
            int last = Math.Min(source - 1, (int)Math.Ceiling(center + support));
            double[] weights = new double[last - first + 1];
            for (int s = first; s <= last; s++)
            {
                double x = Math.Abs(s + 0.5 - center) / stretch;
                // Bilinear is a triangle of half-width 1 in stretched units; any other filter uses
                // the Lanczos kernel with a = 3, which is 1 at 0 and 0 from 3 onwards.
                weights[s - first] = filter == MediaResizeFilter.Bilinear ? Math.Max(0, 1 - x)
                    : x == 0 ? 1
                    : x >= 3 ? 0
                    : 3 * Math.Sin(Math.PI * x) * Math.Sin(Math.PI * x / 3) / (Math.PI * Math.PI * x * x);
            }

            // Dividing by the sum makes each output a weighted average, so a flat area keeps its
            // value after resizing.
            double total = weights.Sum();
            result[t] = (first, weights.Select(w => w / total).ToArray());
        }

        return result;
    }

    /// <summary>
    /// Splits the image at fully transparent columns; each run of columns with a visible pixel gives
    /// the padded bounds of its visible pixels.
    /// </summary>
    private static List<MediaRectangle> Poses(MediaPixelBuffer image, int padding, CancellationToken token)
    {
        ReadOnlySpan<byte> pixels = image.Pixels.Span;
        // The extra column is always false, so a run that reaches the right edge is still closed
        // by the loop below.
        bool[] visible = new bool[image.Width + 1];
        for (int i = 3; i < pixels.Length; i += 4)
        {
            // Byte i is the alpha of pixel i/4, and that pixel's column is its index modulo the
            // width.
            visible[i / 4 % image.Width] |= pixels[i] > 0;
        }

        List<MediaRectangle> poses = [];
        for (int x = 0, start = -1; x <= image.Width; x++)
        {
            if (visible[x] && start < 0)
            {
                start = x;
            }
            else if (!visible[x] && start >= 0)
            {
                // Each run is measured by Visible over just its own columns, so every rectangle
                // fits that pose's rows; a run always contains a visible pixel, so the result is
                // not null.
                poses.Add(Visible(image, start, x, padding, token)!);
                start = -1;
            }
        }

        return poses;
    }

    /// <summary>
    /// Only the raw RGBA bytes are hashed, not the size, so a 1×4 and a 4×1 image with the same
    /// bytes give the same hash.
    /// </summary>
    private static string Hash(ReadOnlySpan<byte> pixels) => Convert.ToHexStringLower(SHA256.HashData(pixels));
}
