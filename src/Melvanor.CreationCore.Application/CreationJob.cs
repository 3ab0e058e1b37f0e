/*
 * Records that report whether creation can run, with missing items and available model lists, and
 * describe one creation job with its recipe, settings and progress fields.
 */
namespace Melvanor.CreationCore.Application;

public sealed record CreationReadiness(
    bool Ready,
    string Message,
    IReadOnlyList<string> Missing,
    IReadOnlyList<string> DiffusionModels,
    IReadOnlyList<string> TextEncoders,
    IReadOnlyList<string> Vaes);

/// <summary>
/// State defaults to "Queued", which CreationRules.IsActive counts as active.
/// </summary>
public sealed record CreationJob(
    string Id,
    string ProjectId,
    CreationRecipe Recipe,
    CreationSettings Settings,
    DateTimeOffset CreatedUtc,
    string State = "Queued",
    string? ProviderId = null,
    string? Message = null,
    string? AssetId = null);
