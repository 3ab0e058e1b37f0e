/*
 * Holds the settings for a media-cleaning recipe with defaults, checks them against fixed ranges,
 * and turns them into canonical JSON text whose SHA-256 identifies the recipe. ToCanonicalJson
 * calls Validate first, so an out-of-range recipe throws instead of producing text or a hash.
 * CalculateSha256 hashes exactly that text. A separate output record bundles the resulting
 * buffers, the detected key color, crop bounds, pose regions and three hex hashes.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Melvanor.MediaProcessing;

/// <summary>
/// Canonical, versioned rules that reproduce an immutable cleaned master.
/// The cleaned-master hash is authoritative; downstream derivative hashes remain
/// engine-version labelled but can legitimately vary across platform libraries.
/// </summary>
public sealed record MediaProcessingRecipe
{
    public const int CurrentFormatVersion = 1;

    /// <summary>
    /// Validate compares Version to this value ordinally, so a recipe stamped with any other engine
    /// version is rejected.
    /// </summary>
    public const string EngineVersion = "1.1.1";

    /// <summary>
    /// Validate rejects any value other than CurrentFormatVersion.
    /// </summary>
    public int FormatVersion { get; init; } = CurrentFormatVersion;

    public string Engine { get; init; } = "Melvanor.MediaProcessing";

    public string Version { get; init; } = EngineVersion;

    public bool RemoveBackground { get; init; } = true;

    public bool AutoDetectKeyColor { get; init; } = true;

    public MediaRgbColor KeyColor { get; init; } = new(0, 255, 0);

    /// <summary>
    /// Must be 0 to 255, and its sum with EdgeSoftness may not exceed 442; the defaults give 42 +
    /// 28 = 70.
    /// </summary>
    public int KeyTolerance { get; init; } = 42;

    public int EdgeSoftness { get; init; } = 28;

    public int KeyMaximumChroma { get; init; } = 255;

    public int KeyMinimumBrightness { get; init; } = 0;

    public int DespillPercent { get; init; } = 100;

    public bool RemoveEnclosedKeyIslands { get; init; } = true;

    /// <summary>
    /// Validate accepts 1 to 1,000,000, so zero is rejected.
    /// </summary>
    public int EnclosedKeyIslandMinimumArea { get; init; } = 1;

    /// <summary>
    /// Validate allows at most 256 seeds, with each X and Y in 0 to 8191; a null list throws.
    /// </summary>
    public IReadOnlyList<MediaPixelPoint> BackgroundSeeds { get; init; } = [];

    public bool CropTransparent { get; init; } = true;

    public int CropPadding { get; init; } = 4;

    public bool FlipHorizontal { get; init; }

    /// <summary>
    /// Zero passes, and so does 8 to 8192; for example, 4 is rejected.
    /// </summary>
    public int TargetHeight { get; init; }

    public MediaResizeFilter ResizeFilter { get; init; } = MediaResizeFilter.Lanczos3;

    /// <summary>
    /// Width and height must both be zero or both be 8 to 8192; for example, 512 by 0 throws.
    /// </summary>
    public int TargetCanvasWidth { get; init; }

    public int TargetCanvasHeight { get; init; }

    public int CanvasPadding { get; init; }

    public MediaHorizontalAlignment HorizontalAlignment { get; init; } = MediaHorizontalAlignment.Center;

    public MediaVerticalAlignment VerticalAlignment { get; init; } = MediaVerticalAlignment.Bottom;

    public bool DetectPoseRegions { get; init; } = true;

    public int PosePadding { get; init; } = 8;

    public void Validate()
    {
        // All checks are ORed together, so any single violation raises the same exception, which
        // does not name the offending field.
        if (FormatVersion != CurrentFormatVersion ||
            !string.Equals(Version, EngineVersion, StringComparison.Ordinal) ||
            KeyTolerance is < 0 or > 255 ||
            EdgeSoftness is < 0 or > 255 ||
            KeyTolerance + EdgeSoftness > 442 ||
            KeyMaximumChroma is < 0 or > 255 ||
            KeyMinimumBrightness is < 0 or > 255 ||
            DespillPercent is < 0 or > 100 ||
            CropPadding is < 0 or > 128 ||
            TargetHeight is < 0 or > 8192 ||
            (TargetHeight > 0 && TargetHeight < 8) ||
            TargetCanvasWidth is < 0 or > 8192 ||
            TargetCanvasHeight is < 0 or > 8192 ||
            (TargetCanvasWidth == 0) != (TargetCanvasHeight == 0) ||
            (TargetCanvasWidth > 0 && (TargetCanvasWidth < 8 || TargetCanvasHeight < 8)) ||
            CanvasPadding is < 0 or > 512 ||
            PosePadding is < 0 or > 256 ||
            EnclosedKeyIslandMinimumArea is < 1 or > 1_000_000 ||
            BackgroundSeeds is null ||
            BackgroundSeeds.Count > 256 ||
            BackgroundSeeds.Any(point => point.X is < 0 or > 8191 || point.Y is < 0 or > 8191))
        {
            throw new InvalidDataException("The media recipe is unsupported or exceeds bounded processing ranges.");
        }
    }

    /// <summary>The exact LF-normalized canonical recipe text whose SHA-256 gates downstream work.</summary>
    public string ToCanonicalJson()
    {
        Validate();
        // Line endings become LF and a final newline is added, so the bytes, and therefore the
        // hash, do not depend on the platform's newline.
        return JsonSerializer.Serialize(this, MediaProcessingJson.CanonicalOptions)
            .ReplaceLineEndings("\n") + "\n";
    }

    public string CalculateSha256()
    {
        byte[] bytes = Encoding.UTF8.GetBytes(ToCanonicalJson());
        // The hash comes out as 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }
}

/// <summary>The three hashes required to resume and verify the pipeline: authoritative master, downstream derivative, recipe.</summary>
public sealed record MediaProcessingOutput(
    MediaPixelBuffer CleanedMaster,
    MediaPixelBuffer Derivative,
    MediaRgbColor DetectedKeyColor,
    MediaRectangle CropBounds,
    IReadOnlyList<MediaRectangle> PoseRegions,
    string SourcePixelSha256,
    string DerivativePixelSha256,
    string RecipeSha256);
