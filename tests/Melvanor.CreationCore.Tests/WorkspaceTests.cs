/*
 * Exercises LocalWorkspace and LocalArtwork: saving and validating settings, creating projects,
 * importing images, recording review decisions, exporting zips and the Skia codec round trip. Each
 * test builds its own TestWorkspace. The export test shows the order the code needs: a saved job,
 * an import that names it, an approval, and only then an export.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Melvanor.CreationCore.Application;
using Melvanor.CreationCore.Infrastructure;
using Melvanor.MediaProcessing;
using Melvanor.MediaProcessing.Skia;
using SkiaSharp;
using static Melvanor.CreationCore.Tests.TestWorkspace;

namespace Melvanor.CreationCore.Tests;

public class WorkspaceTests
{
    [Fact]
    public void Configure_saves_settings_that_a_new_workspace_reads_back_and_the_workspace_is_leased()
    {
        using TestWorkspace test = new();
        CreationSettings changed = test.Workspace.Settings with { DiffusionModel = "qwen_image_2.1_other.safetensors" };
        test.Workspace.Configure(changed);
        // A second workspace cannot be opened while the first is still alive, so the first must be
        // disposed before reopening.
        Assert.Throws<InvalidOperationException>(() => new LocalWorkspace(Path.Combine(test.Folder, "second"), changed));
        test.Workspace.Dispose();
        using LocalWorkspace reopened = new(Path.Combine(test.Folder, "config"));
        Assert.Equal(changed, reopened.Settings);
    }

    [Fact]
    public async Task Configure_refuses_invalid_settings_and_changes_while_a_job_is_active()
    {
        using TestWorkspace test = new();
        CreationSettings settings = test.Workspace.Settings;
        // A ComfyUrl that points at example.com is refused as an invalid argument.
        Assert.Throws<ArgumentException>(() => test.Workspace.Configure(settings with { ComfyUrl = "http://example.com:8188" }));
        Assert.Throws<ArgumentException>(() => test.Workspace.Configure(settings with { Workspace = "relative/folder" }));
        // Enqueueing leaves an active job. Configure then fails with InvalidOperationException,
        // which is a different exception from the validation errors above.
        await test.Queue.Enqueue(test.ProjectId(), new CreationRecipe { Prompt = "A knight" }, CancellationToken.None);
        Assert.Throws<InvalidOperationException>(() => test.Workspace.Configure(settings with { Vae = "qwen_image_2.1_vae.safetensors" }));
    }

    [Fact]
    public void CreateProject_is_listed_and_read_back_and_a_blank_name_is_refused()
    {
        using TestWorkspace test = new();
        // Surrounding spaces are trimmed from the name.
        CreationProject project = test.Workspace.CreateProject("  Castle  ", "Stone walls");
        Assert.Equal("Castle", project.Name);
        Assert.Equal(project, Assert.Single(test.Workspace.Projects()));
        Assert.Equal(project, test.Workspace.Project(project.Id));
        Assert.Throws<ArgumentException>(() => test.Workspace.CreateProject(" ", ""));
    }

    [Fact]
    public void Import_stores_png_and_jpeg_as_png_with_size_transparency_and_hash()
    {
        using TestWorkspace test = new();
        string projectId = test.ProjectId();
        MediaPixelBuffer image = Paint(48, 40, (new MediaRectangle(8, 8, 20, 20), Red));
        byte[] withHole = image.Pixels.ToArray();
        // Index 3 is the alpha byte of pixel (0,0), so the PNG carries one transparent pixel. The
        // JPEG cannot hold alpha and is reported as opaque.
        withHole[3] = 0;
        CreationAsset png = test.Artwork.Import(projectId, Encode(image with { Pixels = withHole }, SKEncodedImageFormat.Png), "Knight", "Character");
        CreationAsset jpeg = test.Artwork.Import(projectId, Encode(image, SKEncodedImageFormat.Jpeg), "Knight", "Prop");
        foreach (CreationAsset asset in new[] { png, jpeg })
        {
            byte[] stored = File.ReadAllBytes(test.Workspace.ImagePath(projectId, asset.Id));
            Assert.Equal((48, 40), (asset.Width, asset.Height));
            // The hash covers the stored PNG bytes, not the bytes that were passed in.
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(stored)), asset.Sha256);
            Assert.Equal(SKEncodedImageFormat.Png, SKCodec.Create(new SKMemoryStream(stored)).EncodedFormat);
        }

        Assert.True(png.HasTransparency);
        Assert.False(jpeg.HasTransparency);
        Assert.Throws<InvalidDataException>(() => test.Artwork.Import(projectId, "not an image"u8.ToArray(), "Text", "Other"));
        // A 16x16 image is refused, while the 40x40 and 48x40 imports in these tests are accepted.
        Assert.Throws<InvalidDataException>(() => test.Artwork.Import(projectId, Encode(Paint(16, 16), SKEncodedImageFormat.Png), "Tiny", "Other"));
        // Failed imports leave no asset behind, so only the two valid ones are counted.
        Assert.Equal(2, test.Workspace.Assets(projectId).Count);
    }

    [Fact]
    public void Review_stores_the_decision_and_refuses_an_unknown_one()
    {
        using TestWorkspace test = new();
        string projectId = test.ProjectId();
        CreationAsset asset = test.Artwork.Import(projectId, Encode(Paint(40, 40), SKEncodedImageFormat.Png), "Hall", "Background");
        test.Workspace.Review(projectId, asset.Id, "Approved");
        Assert.Equal("Approved", test.Workspace.Asset(projectId, asset.Id).Review);
        Assert.Throws<ArgumentException>(() => test.Workspace.Review(projectId, asset.Id, "Maybe"));
    }

    [Fact]
    public void Export_zips_approved_assets_with_manifest_provenance_and_readme()
    {
        using TestWorkspace test = new();
        string projectId = test.ProjectId();
        // The job is built and saved by hand so that the import can name it as its provenance.
        CreationJob job = new(Guid.NewGuid().ToString("N"), projectId, new CreationRecipe { Prompt = "Hall" },
            test.Workspace.Settings, DateTimeOffset.UtcNow, "Complete");
        test.Workspace.Save(job);
        CreationAsset asset = test.Artwork.Import(projectId, Encode(Paint(40, 40), SKEncodedImageFormat.Png), "Hall", "Background", null, job.Id);
        CreationAsset other = test.Artwork.Import(projectId, Encode(Paint(40, 40), SKEncodedImageFormat.Png), "Seat", "Seat");
        // Any unapproved asset in the list makes the whole export fail.
        Assert.Throws<ArgumentException>(() => test.Artwork.Export(projectId, [asset.Id, other.Id], true));
        test.Workspace.Review(projectId, asset.Id, "Approved");

        string exportId = test.Artwork.Export(projectId, [asset.Id], true);
        using ZipArchive zip = ZipFile.OpenRead(Path.Combine(test.Workspace.ProjectDirectory(projectId), "exports", exportId + ".zip"));
        // Entry names and their order are fixed: the image under assets/, then the manifest, then
        // the readme.
        Assert.Equal(["assets/" + asset.FileName, "creation-core.json", "README.txt"], zip.Entries.Select(e => e.FullName));
        JsonNode manifest = JsonNode.Parse(zip.GetEntry("creation-core.json")!.Open())!;
        Assert.Equal(asset.Sha256, manifest["images"]![0]!["sha256"]!.GetValue<string>());
        Assert.Equal(job.Id, manifest["provenance"]![0]!["job"]!.GetValue<string>());

        // Appending bytes changes the stored file, so its hash no longer matches the asset record.
        File.AppendAllText(test.Workspace.ImagePath(projectId, asset.Id), "changed");
        Assert.Throws<InvalidDataException>(() => test.Artwork.Export(projectId, [asset.Id], false));
        // The refused export leaves no archive, so only the first zip remains.
        Assert.Single(Directory.GetFiles(Path.Combine(test.Workspace.ProjectDirectory(projectId), "exports")));
    }

    [Fact]
    public void SkiaMediaCodec_round_trips_straight_alpha_pixels()
    {
        SkiaMediaCodec codec = new();
        byte[] pixels = Paint(32, 32).Pixels.ToArray();
        (pixels[0], pixels[1], pixels[2], pixels[3]) = (10, 200, 30, 77);
        MediaPixelBuffer decoded = codec.Decode(codec.EncodePng(new MediaPixelBuffer(32, 32, pixels)));
        Assert.Equal((32, 32), (decoded.Width, decoded.Height));
        // Exact equality shows that encoding and decoding keep straight-alpha values without
        // rounding.
        Assert.Equal(pixels, decoded.Pixels.ToArray());
        Assert.Throws<InvalidDataException>(() => codec.Decode([1, 2, 3]));
    }
}
