/*
 * Wraps one HttpClient aimed at a local ComfyUI endpoint and exposes the calls a generation run
 * needs. Readiness inspects object_info for required nodes and model files, Upload stores a
 * reference image, and Submit queues a workflow graph and returns its prompt id. Queue and History
 * let callers poll that id, and Download fetches a finished output. Every request passes through
 * EnsureSuccess, so a non-2xx reply becomes an HttpRequestException carrying the status and a
 * trimmed body. CancelQueued combines Queue, the delete call and History so that a cancel is
 * refused once the job is running or done.
 */
using System.IO;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Melvanor.CreationCore.Application;

namespace Melvanor.CreationCore.Infrastructure;

/// <summary>
///     Talks only to the user's own ComfyUI service.
/// </summary>
public sealed class ComfyLocalClient : IDisposable
{
    private readonly HttpClient http;

    public ComfyLocalClient(CreationSettings settings)
    {
        // Redirects are not followed and no proxy is used, so a redirect reply reaches
        // EnsureSuccess as a failure. Relative paths such as "prompt" resolve against BaseAddress,
        // and each call may take at most 30 seconds.
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false })
        {
            BaseAddress = LocalWorkspace.LocalEndpoint(settings.ComfyUrl),
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    public async Task<CreationReadiness> Readiness(CreationSettings settings, CancellationToken token)
    {
        // object_info lists every installed node type. Each loader's option list is filtered by a
        // name substring, so a model file counts only when its name contains the expected
        // fragment.
        JsonObject nodes = await Get("object_info", token);
        string[] unets = GetOptions(nodes, "UNETLoader", "unet_name")
            .Where(m => m.Contains("qwen_image_2.1", StringComparison.OrdinalIgnoreCase)).ToArray();
        string[] clips = GetOptions(nodes, "CLIPLoader", "clip_name")
            .Where(m => m.Contains("qwen3vl_8b", StringComparison.OrdinalIgnoreCase)).ToArray();
        string[] vaes = GetOptions(nodes, "VAELoader", "vae_name")
            .Where(m => m.Contains("qwen_image_2.1", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Each missing entry is prefixed with its kind. For example, a server lacking SaveImage
        // and offering a different VAE yields "Node: SaveImage" and "VAE: <name>". Ready is true
        // only when the list is empty.
        List<string> missing = new[]
            {
                "UNETLoader", "CLIPLoader", "VAELoader", "TextEncodeQwenImage21", "EmptyLatentImage",
                "KSampler", "VAEDecode", "SaveImage", "LoadImage", "QwenImage21Cache"
            }.Where(n => nodes[n] is null).Select(n => "Node: " + n).ToList();
        // The configured name must equal a filtered option exactly, using ordinal comparison. A
        // model whose name lacks the fragment is therefore reported missing even if it is
        // installed.
        if (!unets.Contains(settings.DiffusionModel))
        {
            missing.Add("Diffusion model: " + settings.DiffusionModel);
        }

        if (!clips.Contains(settings.TextEncoder))
        {
            missing.Add("Text encoder: " + settings.TextEncoder);
        }

        if (!vaes.Contains(settings.Vae))
        {
            missing.Add("VAE: " + settings.Vae);
        }

        return new CreationReadiness(missing.Count == 0,
            missing.Count == 0
                ? "Qwen Image 2.1 is ready on this PC."
                : "Update ComfyUI or choose/install the missing Qwen Image 2.1 models.", missing, unets, clips, vaes);
    }

    public async Task<string> Upload(byte[] bytes, string id, CancellationToken token)
    {
        using MultipartFormDataContent body = new();
        // The uploaded file name is the caller's id plus .png. The server may store it under a
        // different name, so the returned path is built from the receipt.
        body.Add(new ByteArrayContent(bytes), "image", id + ".png");
        body.Add(new StringContent("GynoidCreationCore"), "subfolder");
        body.Add(new StringContent("input"), "type");
        using HttpResponseMessage response = await http.PostAsync("upload/image", body, token);
        await EnsureSuccess(response, token);
        JsonObject receipt = await response.Content.ReadFromJsonAsync<JsonObject>(token) ??
                             throw new InvalidDataException("ComfyUI returned no upload receipt.");
        // Joins subfolder and name into a relative path. For example, subfolder "sub/" and name
        // "a.png" give "sub/a.png", while an empty subfolder gives "/a.png", which TrimStart turns
        // into "a.png".
        return (receipt["subfolder"]!.GetValue<string>().TrimEnd('/') + "/" + receipt["name"]!.GetValue<string>())
            .TrimStart('/');
    }

    public async Task<string> Submit(JsonObject graph, CancellationToken token)
    {
        using HttpResponseMessage response = await http.PostAsJsonAsync("prompt",
            new { prompt = graph, client_id = "gynoid-creation-core" }, token);
        await EnsureSuccess(response, token);
        JsonObject? answer = await response.Content.ReadFromJsonAsync<JsonObject>(token);
        // A null body or a reply without prompt_id surfaces as InvalidDataException instead of a
        // null id.
        return answer?["prompt_id"]?.GetValue<string>() ?? throw new InvalidDataException("ComfyUI did not return a job identifier.");
    }

    public async Task<JsonObject?> History(string promptId, CancellationToken token)
    {
        JsonObject root = await Get("history/" + Uri.EscapeDataString(promptId), token);
        // History replies are keyed by prompt id. The result is null when no entry under that id
        // is present.
        return root[promptId] as JsonObject;
    }

    public Task<JsonObject> Queue(CancellationToken token)
    {
        return Get("queue", token);
    }

    public static bool InQueue(JsonObject queue, string key, string promptId)
    {
        // Each queue entry is an array whose element at index 1 is the prompt id. A missing or
        // non-array key simply returns false.
        return queue[key] is JsonArray jobs && jobs.Any(v => v?[1]?.GetValue<string>() == promptId);
    }

    public async Task<byte[]> Download(JsonNode image, CancellationToken token)
    {
        // Filename and subfolder are both escaped, and a missing subfolder becomes an empty query
        // value.
        string query = "view?filename=" + Uri.EscapeDataString(image["filename"]!.GetValue<string>()) +
                       "&subfolder=" + Uri.EscapeDataString(image["subfolder"]?.GetValue<string>() ?? "") +
                       "&type=output";
        using HttpResponseMessage response = await http.GetAsync(query, HttpCompletionOption.ResponseHeadersRead, token);
        await EnsureSuccess(response, token);
        // ResponseHeadersRead lets the body stream into ReadBounded, which stops once the size cap
        // is passed instead of buffering the whole download first.
        await using Stream source = await response.Content.ReadAsStreamAsync(token);
        return await ReadBounded(source, token);
    }

    public async Task CancelQueued(string promptId, CancellationToken token)
    {
        // A running job cannot be removed from the pending list, and a job that is no longer
        // pending has nothing to delete. Both cases are rejected before the delete request is
        // sent.
        JsonObject before = await Queue(token);
        if (InQueue(before, "queue_running", promptId))
        {
            throw new InvalidOperationException(
                "This image is already running in ComfyUI. Let it finish, or interrupt it in ComfyUI.");
        }
        if (!InQueue(before, "queue_pending", promptId))
        {
            throw new InvalidOperationException("This job already left the queue. Refresh its status first.");
        }
        using HttpResponseMessage response = await http.PostAsJsonAsync("queue", new { delete = new[] { promptId } },
            token);
        await EnsureSuccess(response, token);
        // The queue is checked again because the job may have started or finished between the
        // first snapshot and the delete. Either case throws, so no cancel is reported that did not
        // take effect.
        JsonObject after = await Queue(token);
        if (InQueue(after, "queue_running", promptId))
        {
            throw new InvalidOperationException("The image started while cancellation was requested. It will finish normally.");
        }
        if (await History(promptId, token) is not null)
        {
            throw new InvalidOperationException("This image finished while cancellation was requested. Refresh its status to collect the result.");
        }
    }

    private async Task<JsonObject> Get(string path, CancellationToken token)
    {
        using HttpResponseMessage response = await http.GetAsync(path, token);
        await EnsureSuccess(response, token);
        return await response.Content.ReadFromJsonAsync<JsonObject>(token) ??
               throw new InvalidDataException("ComfyUI returned an empty response.");
    }

    private static async Task EnsureSuccess(HttpResponseMessage response, CancellationToken token)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        string body = await response.Content.ReadAsStringAsync(token);
        // Only the first 1500 characters of the body go into the message, and the status code
        // stays on the exception for callers.
        throw new HttpRequestException($"ComfyUI returned {(int)response.StatusCode}: {body[..Math.Min(1500, body.Length)]}",
            null, response.StatusCode);
    }

    public static async Task<byte[]> ReadBounded(Stream stream, CancellationToken token)
    {
        using MemoryStream output = new();
        byte[] buffer = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(buffer, token)) > 0)
        {
            // The check runs before each write, so the total never exceeds MaximumBytes. With
            // exactly 20 MB already held, any further non-empty read throws, while a body exactly
            // at the cap is accepted.
            if (output.Length + read > LocalArtwork.MaximumBytes)
            {
                throw new InvalidDataException("Images must be no larger than 20 MB.");
            }

            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    private static string[] GetOptions(JsonObject nodes, string node, string field)
    {
        // Option lists sit at input.required.<field>[0] as an array of names. Any missing step in
        // that path yields an empty list, and Readiness then reports the configured model as
        // missing.
        if (nodes[node]?["input"]?["required"]?[field]?[0] is not JsonArray values)
        {
            return Array.Empty<string>();
        }

        return values.Select(v => v!.GetValue<string>()).ToArray();
    }

    public void Dispose()
    {
        http.Dispose();
    }
}
