/*
 * Holds the allowed value lists and the checks a creation recipe must pass. Validate throws
 * ArgumentException with a user-facing message at the first failing rule and uses Text for
 * required strings. Id accepts only hyphen-free GUID strings, and IsActive classifies job states.
 */
namespace Melvanor.CreationCore.Application;

public static class CreationRules
{
    public static readonly string[] Roles = ["Character", "Expression", "Reaction", "Lift", "Rear", "Background", "Seat", "Prop", "Other"];
    public static readonly string[] Operations = ["Generate", "Edit", "QwenRemove", "MelvanorRemove"];
    public static readonly string[] Reviews = ["Candidate", "Approved", "Rejected"];

    /// <summary>
    /// Any state outside these five, including unknown strings, counts as inactive.
    /// </summary>
    public static bool IsActive(string state) => state is "Queued" or "Submitting" or "Waiting" or "Running" or "Recovering";

    public static void Validate(CreationRecipe recipe)
    {
        Text(recipe.Name, "Artwork name", 120);
        if (!Roles.Contains(recipe.Role) || !Operations.Contains(recipe.Operation)) throw new ArgumentException("Choose a supported artwork role and operation.");
        if (recipe.Operation is "Generate" or "Edit") Text(recipe.Prompt, "Prompt", 12000);
        // Checked apart from the prompt check above so removal operations still reject a null or overlong prompt.
        if (recipe.Prompt is null || recipe.Prompt.Length > 12000) throw new ArgumentException("Use a prompt shorter than 12,000 characters.");
        if (recipe.Operation != "Generate" && string.IsNullOrWhiteSpace(recipe.ReferenceAssetId)) throw new ArgumentException("Choose a reference image first.");
        // For example, a width of 1000 fails because 1000 % 32 is 8, while 1024 passes.
        if (recipe.Width is < 256 or > 2048 || recipe.Height is < 256 or > 2048 || recipe.Width % 32 != 0 || recipe.Height % 32 != 0) throw new ArgumentException("Use dimensions between 256 and 2048, in multiples of 32.");
        // The seed upper bound is 2^53 − 1, the largest integer a double holds exactly.
        if (recipe.Steps is < 1 or > 50 || recipe.Seed is < 0 or > 9_007_199_254_740_991L) throw new ArgumentException("Use 1–50 steps and a nonnegative safe integer seed.");
        if (recipe.Tolerance is < 0 or > 255 || recipe.Softness is < 0 or > 255 || recipe.Despill is < 0 or > 100) throw new ArgumentException("Cleanup tolerance and softness must be 0–255; despill must be 0–100.");
    }

    /// <summary>
    /// Rejects null, blank or too-long input; the length check uses the untrimmed value, so
    /// surrounding spaces count toward max.
    /// </summary>
    public static string Text(string value, string field, int max)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > max) throw new ArgumentException($"{field} is required and must be at most {max} characters.");
        return value.Trim();
    }

    public static string Id(string id)
    {
        // Format "N" requires exactly 32 hex digits with no hyphens or braces; a valid id is
        // returned unchanged.
        if (!Guid.TryParseExact(id, "N", out _)) throw new ArgumentException("Invalid local item identifier.");
        return id;
    }
}
