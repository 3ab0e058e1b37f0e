/*
 * Defines immutable data records for creation settings, projects, assets and generation recipes;
 * they hold only data, with defaults that callers override through object initializers or
 * with-expressions.
 */
using System.IO;

namespace Melvanor.CreationCore.Application;

public sealed record CreationSettings
{
    /// <summary>
    /// The default workspace sits under the current user's profile folder, so it differs per
    /// account and machine.
    /// </summary>
    public string Workspace { get; init; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "GynoidCreationCore");

    public string ComfyUrl { get; init; } = "http://127.0.0.1:8188";
    public string DiffusionModel { get; init; } = "qwen_image_2.1_int8_convrot.safetensors";
    public string TextEncoder { get; init; } = "qwen3vl_8b_int8_convrot.safetensors";
    public string Vae { get; init; } = "qwen_image_2.1_vae_bf16.safetensors";
}

public sealed record CreationProject(string Id, string Name, string Brief, DateTimeOffset CreatedUtc);

/// <summary>
/// ParentAssetId, JobId and Review are optional trailing parameters; when omitted, Review starts as
/// "Candidate".
/// </summary>
public sealed record CreationAsset(
    string Id,
    string ProjectId,
    string Name,
    string Role,
    string FileName,
    int Width,
    int Height,
    bool HasTransparency,
    string Sha256,
    DateTimeOffset CreatedUtc,
    string? ParentAssetId = null,
    string? JobId = null,
    string Review = "Candidate");

public sealed record CreationRecipe
{
    public string Name { get; init; } = "Untitled artwork";
    public string Role { get; init; } = "Character";
    public string Operation { get; init; } = "Generate";
    public string Prompt { get; init; } = "";
    public string? ReferenceAssetId { get; init; }
    /// <summary>
    /// The default canvas is 864 by 1152, a 3:4 portrait.
    /// </summary>
    public int Width { get; init; } = 864;
    public int Height { get; init; } = 1152;
    /// <summary>
    /// Any recipe built without an explicit Seed gets 1.
    /// </summary>
    public long Seed { get; init; } = 1;
    public int Steps { get; init; } = 25;
    public int Tolerance { get; init; } = 8;
    public int Softness { get; init; } = 8;
    public int Despill { get; init; } = 100;
    public bool RemoveEnclosed { get; init; } = true;
}
