/*
 * Brings still images into a project workspace as PNG assets and packages approved ones for
 * export. Decode checks every input for size, format and pixel dimensions before SkiaMediaCodec
 * decodes it. Import re-encodes the image to PNG, hashes that PNG, writes it through a .pending
 * file and records a Candidate asset through LocalWorkspace. Cleanup runs a stored job's keying
 * recipe over its reference image and passes the result back into Import under the job's id.
 * Export compares each chosen asset with its stored SHA-256, then zips the images with a JSON
 * manifest and a readme, again through a .pending file that is deleted on failure.
 */
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Melvanor.CreationCore.Application;
using Melvanor.MediaProcessing;
using Melvanor.MediaProcessing.Skia;
using SkiaSharp;

namespace Melvanor.CreationCore.Infrastructure;

/// <summary>
///     Imports one trusted still into the local project while preserving transparency. The source is
///     copied, never moved or overwritten. HTML, SVG, video, animation and rich media are not accepted.
/// </summary>
public sealed class LocalArtwork
{
    /// <summary>
    /// This shared byte cap is used in two places: Decode rejects larger inputs, and
    /// ComfyLocalClient.ReadBounded stops downloads that exceed it.
    /// </summary>
    public const int MaximumBytes = 20 * 1024 * 1024;
    private readonly LocalWorkspace workspace;

    public LocalArtwork(LocalWorkspace workspace)
    {
        this.workspace = workspace;
    }

    public CreationAsset Import(string projectId, byte[] bytes, string name, string role, string? parent = null,
        string? jobId = null)
    {
        workspace.Project(projectId);
        CreationRules.Text(name, "Artwork name", 120);
        if (!CreationRules.Roles.Contains(role))
        {
            throw new ArgumentException("Choose an artwork role.");
        }

        MediaPixelBuffer image = Decode(bytes);
        // Whatever the input format, the stored file is this PNG re-encoding. The hash covers
        // these exact bytes, and Export later compares the file on disk against it.
        byte[] png = new SkiaMediaCodec().EncodePng(image);
        // When a job id is given, the asset takes that id. A second import for the same job
        // therefore reuses the id and replaces the image file.
        string id = jobId ?? Guid.NewGuid().ToString("N");
        CreationAsset asset = new(id, projectId, name, role, id + ".png", image.Width, image.Height,
            HasTransparency(image), Convert.ToHexStringLower(SHA256.HashData(png)), DateTimeOffset.UtcNow,
            parent, jobId, "Candidate");
        string path = workspace.ImagePath(projectId, id);
        // Writing to a .pending sibling and then moving it with overwrite means the final path is
        // replaced only after the whole PNG is on disk.
        File.WriteAllBytes(path + ".pending", png);
        File.Move(path + ".pending", path, true);
        workspace.Save(asset);
        return asset;
    }

    public CreationAsset Cleanup(CreationJob job, CancellationToken token)
    {
        // Cleanup starts from the reference asset's stored PNG. CropTransparent is false, so no
        // transparent border is cropped off the result.
        byte[] source = File.ReadAllBytes(workspace.ImagePath(job.ProjectId, job.Recipe.ReferenceAssetId));
        MediaProcessingRecipe request = new()
        {
            KeyTolerance = job.Recipe.Tolerance, EdgeSoftness = job.Recipe.Softness,
            DespillPercent = job.Recipe.Despill, RemoveEnclosedKeyIslands = job.Recipe.RemoveEnclosed,
            CropTransparent = false
        };
        MediaProcessingOutput output = new DeterministicMediaProcessor().Process(Decode(source), request, token);
        ReadOnlySpan<byte> pixels = output.Derivative.Pixels.Span;
        bool anyOpaque = false;
        // Alpha is read as every fourth byte starting at index 3, which takes pixels as four bytes
        // with alpha last. The result counts as empty unless some alpha exceeds 12, so faint
        // fringes alone still fail.
        for (int i = 3; i < pixels.Length; i += 4)
        {
            if (pixels[i] > 12)
            {
                anyOpaque = true;
                break;
            }
        }

        if (!anyOpaque)
        {
            throw new InvalidDataException("Cleanup removed the whole image. Lower tolerance and try again.");
        }

        // The receipt is written before the result is imported. The import uses the reference
        // asset as parent and the job id as the asset id.
        workspace.SaveReceipt(job, request, "recipe");
        return Import(job.ProjectId, new SkiaMediaCodec().EncodePng(output.Derivative), job.Recipe.Name,
            job.Recipe.Role, job.Recipe.ReferenceAssetId, job.Id);
    }

    public string Export(string projectId, IReadOnlyList<string> ids, bool includeProvenance)
    {
        CreationProject project = workspace.Project(projectId);
        // The count is checked before duplicates are removed. For example, 150 ids with only 10
        // distinct values still fail, while duplicates within the range are collapsed by Distinct.
        if (ids.Count is < 1 or > 100)
        {
            throw new ArgumentException("Select 1–100 approved images to export.");
        }

        CreationAsset[] assets = ids.Distinct().Select(id => workspace.Asset(projectId, id)).ToArray();
        if (assets.Any(a => a.Review != "Approved"))
        {
            throw new ArgumentException("Review and approve every selected image before exporting.");
        }

        string exportId = Guid.NewGuid().ToString("N");
        string zip = Path.Combine(workspace.ProjectDirectory(projectId), "exports", exportId + ".zip");
        try
        {
            using (ZipArchive archive = ZipFile.Open(zip + ".pending", ZipArchiveMode.Create))
            {
                foreach (CreationAsset asset in assets)
                {
                    string path = workspace.ImagePath(projectId, asset.Id);
                    // Rehashing the file on disk catches any edit made since import. A single
                    // mismatch throws, and the catch below deletes the partial archive.
                    if (Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))) != asset.Sha256)
                    {
                        throw new InvalidDataException(asset.Name +
                                                        " changed outside Creation Core. Import the edited file before exporting.");
                    }

                    archive.CreateEntryFromFile(path, "assets/" + asset.FileName);
                }

                using (Stream entryStream = archive.CreateEntry("creation-core.json").Open())
                {
                    // Provenance is null unless it is requested. When requested, it covers only
                    // assets that have a job id, each resolved through workspace.Job.
                    JsonSerializer.Serialize(entryStream,
                        new
                        {
                            format = "melvanor-creation-core", formatVersion = 1, project = project.Name,
                            exportedAt = DateTimeOffset.UtcNow,
                            images = assets.Select(a => new
                            {
                                id = a.Id, name = a.Name, role = a.Role, file = "assets/" + a.FileName,
                                width = a.Width, height = a.Height, transparent = a.HasTransparency,
                                sha256 = a.Sha256
                            }),
                            provenance = includeProvenance
                                ? assets.Where(a => a.JobId is not null).Select(a => workspace.Job(projectId, a.JobId!))
                                    .Select(j => new
                                    {
                                        job = j.Id, recipe = j.Recipe, model = j.Settings.DiffusionModel,
                                        textEncoder = j.Settings.TextEncoder, vae = j.Settings.Vae, pipeline = QwenWorkflow.Version
                                    }).ToArray()
                                : null
                        }, LocalWorkspace.Json);
                }

                using StreamWriter readme = new(archive.CreateEntry("README.txt").Open());
                readme.Write("Approved artwork from Gynoid Creation Core. PNG files work independently in personal projects.\n" +
                             "For Melvanor, extract and upload selected PNGs through the Gynoid Wizard's existing artwork/rooms/reactions tools or VN Maker's asset upload. This manifest does not automatically create or publish a character.\n" +
                             "No source images or rejected candidates are included. Model and third-party material licenses still apply.\n");
            }

            // Only a fully written archive is renamed to .zip, so a half-built archive never
            // appears under the export name. The caller receives the export id, not the path.
            File.Move(zip + ".pending", zip);
            return exportId;
        }
        catch
        {
            // Any failure, including a hash mismatch, deletes the .pending file and rethrows the
            // original exception.
            if (File.Exists(zip + ".pending"))
            {
                File.Delete(zip + ".pending");
            }

            throw;
        }
    }

    public static MediaPixelBuffer Decode(byte[] bytes)
    {
        // Length is checked first, so empty or oversized input fails before Skia reads any bytes.
        if (bytes.Length is 0 or > MaximumBytes)
        {
            throw new InvalidDataException("Choose a PNG, JPEG or WebP image no larger than 20 MB.");
        }

        using SKMemoryStream stream = new(bytes);
        using SKCodec? codec = SKCodec.Create(stream);
        if (codec is null || codec.EncodedFormat is not (SKEncodedImageFormat.Png or SKEncodedImageFormat.Jpeg
                                                            or SKEncodedImageFormat.Webp))
        {
            throw new InvalidDataException("The file is not a supported image.");
        }

        // The limits are checked against the codec's header info before the full decode. For
        // example, 4096×4096 passes the per-side limit but has 16,777,216 pixels and is rejected,
        // while 4096×2048 has exactly 8,388,608 pixels and passes.
        if (codec.Info.Width is < 32 or > 4096 || codec.Info.Height is < 32 or > 4096 ||
            codec.Info.Width * (long)codec.Info.Height > 8_388_608)
        {
            throw new InvalidDataException("Use an image 32–4096 pixels per side, no larger than 8 megapixels.");
        }

        return new SkiaMediaCodec().Decode(bytes);
    }

    private static bool HasTransparency(MediaPixelBuffer pixels)
    {
        ReadOnlySpan<byte> bytes = pixels.Pixels.Span;
        for (int i = 3; i < bytes.Length; i += 4)
        {
            // Any alpha below 255 counts, so a single partly transparent pixel marks the asset
            // transparent, and the scan stops at the first one.
            if (bytes[i] < 255)
            {
                return true;
            }
        }

        return false;
    }
}
