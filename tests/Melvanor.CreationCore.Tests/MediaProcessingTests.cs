/*
 * Exercises image cleanup and layout, both through a queued job and by calling
 * DeterministicMediaProcessor directly. Each test paints a synthetic RGBA buffer with the
 * TestWorkspace helpers, runs it through a MediaProcessingRecipe and checks alpha, colours,
 * rectangles or hashes at chosen pixels. The tests expect the painted background to be detected as
 * the key colour (0, 255, 0). Most sources place the shared Figure rectangle in red on that
 * background.
 */
using Melvanor.CreationCore.Application;
using Melvanor.CreationCore.Infrastructure;
using Melvanor.MediaProcessing;
using SkiaSharp;
using static Melvanor.CreationCore.Tests.TestWorkspace;

namespace Melvanor.CreationCore.Tests;

public class MediaProcessingTests
{
    /// <summary>
    /// Figure spans x 20 to 43 and y 16 to 47 of a 64x64 source, so (30,30) lies inside it and the
    /// corners (0,0) and (63,63) lie outside.
    /// </summary>
    private static readonly MediaRectangle Figure = new(20, 16, 24, 32);

    /// <summary>
    /// The first job must write a new keyed asset and keep its recipe on disk; the second, run on
    /// an image with no figure, must stop for review instead of saving an empty result.
    /// </summary>
    [Fact]
    public async Task MelvanorRemove_job_keys_out_the_reference_background_into_a_new_asset()
    {
        using TestWorkspace test = new();
        string projectId = test.ProjectId();
        CreationAsset reference = test.Artwork.Import(projectId, Encode(Paint(64, 64, (Figure, Red)), SKEncodedImageFormat.Png), "Knight", "Character");
        CreationRecipe recipe = new() { Name = "Clean knight", Operation = "MelvanorRemove", ReferenceAssetId = reference.Id };
        // Enqueue returns what test.Work runs to completion, so the assertions below see the job's
        // final state.
        CreationJob job = await test.Work(await test.Queue.Enqueue(projectId, recipe, CancellationToken.None));

        Assert.Equal("Complete", job.State);
        CreationAsset asset = test.Workspace.Asset(projectId, job.AssetId!);
        // The new asset takes the job's id, records the reference as its parent and is flagged as
        // transparent.
        Assert.Equal((job.Id, reference.Id, true), (asset.Id, asset.ParentAssetId, asset.HasTransparency));
        MediaPixelBuffer result = LocalArtwork.Decode(File.ReadAllBytes(test.Workspace.ImagePath(projectId, asset.Id)));
        // Both background corners must be keyed to alpha 0, while (30,30) inside the figure stays
        // fully opaque.
        Assert.Equal((0, 0, 255), (Alpha(result, 0, 0), Alpha(result, 63, 63), Alpha(result, 30, 30)));
        Assert.True(File.Exists(Path.Combine(test.Workspace.ProjectDirectory(projectId), "jobs", job.Id + ".recipe")));

        CreationAsset flat = test.Artwork.Import(projectId, Encode(Paint(64, 64), SKEncodedImageFormat.Png), "Green", "Background");
        // The with expression copies the recipe and swaps only the reference, so every other
        // setting matches the first job.
        CreationJob empty = await test.Work(await test.Queue.Enqueue(projectId, recipe with { ReferenceAssetId = flat.Id }, CancellationToken.None));
        Assert.Equal(("NeedsReview", "Cleanup removed the whole image. Lower tolerance and try again."), (empty.State, empty.Message));
    }

    [Fact]
    public void Process_detects_the_key_removes_enclosed_islands_only_when_asked_and_despills_the_edge()
    {
        // A figure with a green hole, and a soft green-ish column beside it that lies past the tolerance.
        MediaPixelBuffer source = Paint(64, 64, (Figure, Red), (new MediaRectangle(28, 24, 8, 8), new MediaRgbColor(0, 250, 0)),
            (new MediaRectangle(19, 16, 1, 32), new MediaRgbColor(30, 240, 30)));
        DeterministicMediaProcessor processor = new();
        MediaProcessingRecipe recipe = new() { CropTransparent = false };
        MediaProcessingOutput output = processor.Process(source, recipe, CancellationToken.None);
        // A second run with island removal and despill turned off serves as the baseline for the
        // comparisons below.
        MediaProcessingOutput kept = processor.Process(source, recipe with { RemoveEnclosedKeyIslands = false, DespillPercent = 0 },
            CancellationToken.None);

        Assert.Equal(new MediaRgbColor(0, 255, 0), output.DetectedKeyColor);
        // (30,26) lies in the 8x8 green hole at x 28 to 35 and y 24 to 31, which the red figure
        // encloses. The default run clears it to 0, the baseline keeps it at 255, and the corner
        // is 0 in both.
        Assert.Equal((0, 255, 0), (Alpha(output.CleanedMaster, 30, 26), Alpha(kept.CleanedMaster, 30, 26), Alpha(output.CleanedMaster, 0, 0)));
        // This is the byte offset of pixel x=19, y=20 in a 64-wide buffer with four bytes per
        // pixel: (20*64+19)*4 = 5196. Adding 1 gives green and adding 3 gives alpha.
        int edge = (20 * 64 + 19) * 4;
        // The soft column lies past the tolerance but is still partly faded, so its alpha must
        // fall strictly between 0 and 255.
        Assert.InRange(output.CleanedMaster.Pixels.Span[edge + 3], 1, 254);
        // Despill pulls the edge pixel's green from 240 down to 30, the level of its red and blue
        // channels, while the baseline leaves it at 240.
        Assert.Equal((30, 240), (output.CleanedMaster.Pixels.Span[edge + 1], kept.CleanedMaster.Pixels.Span[edge + 1]));
        // With auto-detection off, the recipe's KeyColor is reported as given, even when it
        // matches the figure's red.
        Assert.Equal(new MediaRgbColor(255, 0, 0), processor.Process(source, recipe with { AutoDetectKeyColor = false, KeyColor = new(255, 0, 0) },
            CancellationToken.None).DetectedKeyColor);
    }

    [Fact]
    public void Process_crops_flips_resizes_and_places_the_derivative_on_a_canvas()
    {
        // A blue stripe marks the figure's left edge, so the flip can be seen.
        MediaPixelBuffer source = Paint(64, 64, (Figure, Red), (new MediaRectangle(20, 16, 2, 32), new MediaRgbColor(0, 0, 255)));
        DeterministicMediaProcessor processor = new();
        MediaProcessingRecipe recipe = new()
        {
            CropPadding = 2, FlipHorizontal = true, TargetHeight = 18, ResizeFilter = MediaResizeFilter.NearestNeighbor
        };
        MediaProcessingOutput output = processor.Process(source, recipe, CancellationToken.None);
        // Crop bounds are the figure grown by CropPadding 2 on each side: (20-2, 16-2, 24+4,
        // 32+4).
        Assert.Equal(new MediaRectangle(18, 14, 28, 36), output.CropBounds);
        // A 28x36 crop scaled to height 18 is halved, which gives a width of 14.
        Assert.Equal((14, 18), (output.Derivative.Width, output.Derivative.Height));
        ReadOnlySpan<byte> pixels = output.Derivative.Pixels.Span;
        // The blue stripe at source columns 20 and 21 is crop columns 2 and 3. Halving moves it to
        // column 1, and the flip in a 14-wide image moves it to 13-1 = 12. The pixel at x=12, y=9
        // must therefore be opaque blue.
        Assert.Equal((0, 0, 255, 255), (pixels[(9 * 14 + 12) * 4], pixels[(9 * 14 + 12) * 4 + 1], pixels[(9 * 14 + 12) * 4 + 2], pixels[(9 * 14 + 12) * 4 + 3]));

        // Placement runs once per resize filter, so every filter must give the same canvas
        // geometry.
        foreach (MediaResizeFilter filter in Enum.GetValues<MediaResizeFilter>())
        {
            // The 40x20 canvas less 2 padding per side leaves 36x16. The 24x32 figure fits only at
            // half scale, as 12x16, left-aligned at (2,2).
            MediaProcessingOutput placed = processor.Process(source, recipe with
            {
                CropPadding = 0, FlipHorizontal = false, TargetHeight = 0, ResizeFilter = filter, TargetCanvasWidth = 40,
                TargetCanvasHeight = 20, CanvasPadding = 2, HorizontalAlignment = MediaHorizontalAlignment.Left, PosePadding = 0
            }, CancellationToken.None);
            Assert.Equal((40, 20), (placed.Derivative.Width, placed.Derivative.Height));
            Assert.Equal(new MediaRectangle(2, 2, 12, 16), Assert.Single(placed.PoseRegions));
            // (8,10) falls inside the placed figure at x 2 to 13 and y 2 to 17.
            Assert.Equal(255, Alpha(placed.Derivative, 8, 10));
        }
    }

    [Fact]
    public void Process_finds_one_pose_region_per_figure_and_repeats_bit_for_bit()
    {
        MediaPixelBuffer source = Paint(96, 64, (new MediaRectangle(10, 10, 20, 40), Red), (new MediaRectangle(60, 20, 16, 30), Red));
        DeterministicMediaProcessor processor = new();
        MediaProcessingRecipe recipe = new() { CropTransparent = false, PosePadding = 4 };
        MediaProcessingOutput first = processor.Process(source, recipe, CancellationToken.None);
        MediaProcessingOutput second = processor.Process(source, recipe, CancellationToken.None);

        // Each region is a figure's bounds grown by PosePadding 4: (10-4, 10-4, 20+8, 40+8) and
        // (60-4, 20-4, 16+8, 30+8). They are listed in the same order as the figures.
        Assert.Equal([new MediaRectangle(6, 6, 28, 48), new MediaRectangle(56, 16, 24, 38)], first.PoseRegions);
        Assert.Empty(processor.Process(source, recipe with { DetectPoseRegions = false }, CancellationToken.None).PoseRegions);
        // Two runs with the same input and recipe must give identical source, derivative and
        // recipe hashes.
        Assert.Equal((first.SourcePixelSha256, first.DerivativePixelSha256, first.RecipeSha256),
            (second.SourcePixelSha256, second.DerivativePixelSha256, second.RecipeSha256));
        // The recipe hash in the output equals the one the recipe computes itself.
        Assert.Equal(recipe.CalculateSha256(), first.RecipeSha256);
        Assert.Equal(first.CleanedMaster.Pixels.ToArray(), second.CleanedMaster.Pixels.ToArray());
    }

    [Fact]
    public void Recipe_writes_canonical_json_and_hash_and_refuses_out_of_range_values()
    {
        MediaProcessingRecipe recipe = new();
        string json = recipe.ToCanonicalJson();
        Assert.EndsWith("}\n", json);
        // The default key colour is serialised as pure green, with camel-case property names.
        Assert.Contains("\"keyColor\":{\"r\":0,\"g\":255,\"b\":0}", json);
        // The hash is 64 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{64}$", recipe.CalculateSha256());

        // KeyTolerance 300 must be refused the same way by Validate, by canonical JSON and by
        // Process.
        MediaProcessingRecipe invalid = recipe with { KeyTolerance = 300 };
        Assert.Throws<InvalidDataException>(invalid.Validate);
        Assert.Throws<InvalidDataException>(() => invalid.ToCanonicalJson());
        Assert.Throws<InvalidDataException>(() => new DeterministicMediaProcessor().Process(Paint(8, 8), invalid, CancellationToken.None));
    }
}
