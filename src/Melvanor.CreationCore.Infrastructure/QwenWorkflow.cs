/*
 * Builds a JSON node graph, keyed by node id, that loads the configured diffusion model, text
 * encoder and VAE, encodes a prompt, samples, decodes and saves one image under a prefix holding
 * the job id. Nodes refer to one another through [id, output] pairs. For any operation other than
 * Generate, Build rewires the graph so that sampling starts from an uploaded reference image.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Melvanor.CreationCore.Application;

namespace Melvanor.CreationCore.Infrastructure;

public static class QwenWorkflow
{
    public const string Version = "qwen-image-2.1-local-v1";

    public static JsonObject Build(CreationJob job, string? reference)
    {
        CreationRules.Validate(job.Recipe);
        var recipe = job.Recipe; var settings = job.Settings;
        // QwenRemove always uses the fixed RemovalPrompt, ignoring recipe.Prompt; every other
        // operation sends the recipe's own prompt.
        var prompt = recipe.Operation == "QwenRemove" ? RemovalPrompt : recipe.Prompt;
        var nodes = new JsonObject
        {
            ["451"] = Node("UNETLoader", new { unet_name = settings.DiffusionModel, weight_dtype = "default" }),
            ["453"] = Node("CLIPLoader", new { clip_name = settings.TextEncoder, type = "qwen_image", device = "default" }),
            ["454"] = Node("VAELoader", new { vae_name = settings.Vae }),
            ["452"] = Node("TextEncodeQwenImage21", new { clip = Link("453"), prompt, reference_method = "", width = 0 }),
            ["456"] = Node("EmptyLatentImage", new { width = recipe.Width, height = recipe.Height, batch_size = 1 }),
            ["458"] = Node("KSampler", new { model = Link("451"), positive = Link("452", 0), negative = Link("452", 1), latent_image = Link("456"), seed = recipe.Seed, steps = recipe.Steps, cfg = 1, sampler_name = "euler", scheduler = "simple", denoise = 1 }),
            ["457"] = Node("VAEDecode", new { samples = Link("458"), vae = Link("454") }),
            ["461"] = Node("SaveImage", new { images = Link("457"), filename_prefix = "GynoidCreationCore/" + job.Id })
        };
        // Any operation besides Generate needs a reference, checked before the graph is changed.
        // The sampler then reads the model through cache node 469 and takes its latent from
        // encoder output 2, so node 456 and its recipe width and height are dropped.
        if (recipe.Operation != "Generate") { 
            if (string.IsNullOrEmpty(reference)) throw new ArgumentException("An uploaded reference is required.");
            nodes["470"] = Node("LoadImage", new { image = reference });
            nodes["469"] = Node("QwenImage21Cache", new { model = Link("451"), execution_mode = "auto", speed_answer = "default" });
            nodes["452"]!["inputs"]!["images.image_1"] = Link("470"); nodes["452"]!["inputs"]!["vae"] = Link("454"); nodes["458"]!["inputs"]!["model"] = Link("469"); 
            nodes["458"]!["inputs"]!["latent_image"] = Link("452", 2);
            nodes.Remove("456");
        }
        return nodes;
    }
    private static JsonObject Node(string type, object inputs) => new() { ["class_type"] = type, ["inputs"] = JsonSerializer.SerializeToNode(inputs) };
    /// <summary>
    /// For example, Link("452", 1) yields ["452", 1], meaning output slot 1 of node 452.
    /// </summary>
    private static JsonArray Link(string id, int output = 0) => [id, output];
    public const string RemovalPrompt = "Remove the background from <image1> and output a PNG with a transparent background and alpha channel. Preserve the entire subject, face, hands, hair strands, outfit, colors, pose and exact canvas. Do not change or erase any part of the subject.";
}
