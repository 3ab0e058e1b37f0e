// A stand-in for the local ComfyUI service. It renders no model: it serves the calls that
// ComfyLocalClient makes and runs queued prompts one at a time, each held for the render time and
// then written as one PNG, a plain fill from the sampler's seed or the pixels of the uploaded
// reference that LoadImage names.
// Settings: --urls http://127.0.0.1:PORT, --models FOLDER (diffusion_models, text_encoders, vae),
// --data FOLDER (input and output), --render-ms MILLISECONDS.
using System.Text.Json.Nodes;
using SkiaSharp;

namespace ComfyStandIn;

public static class Program
{
    private static readonly string[] Nodes =
    [
        "UNETLoader", "CLIPLoader", "VAELoader", "TextEncodeQwenImage21", "EmptyLatentImage", "KSampler",
        "VAEDecode", "SaveImage", "LoadImage", "QwenImage21Cache"
    ];

    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        WebApplication app = WebApplication.CreateBuilder(args).Build();
        string models = app.Configuration["models"] ?? Path.Combine(AppContext.BaseDirectory, "models");
        string data = app.Configuration["data"] ?? Path.Combine(Path.GetTempPath(), "comfy-stand-in");
        int renderMs = int.Parse(app.Configuration["render-ms"] ?? "1000");
        string input = Directory.CreateDirectory(Path.Combine(data, "input")).FullName;
        string output = Directory.CreateDirectory(Path.Combine(data, "output")).FullName;
        List<(int Number, string Id, JsonObject Graph)> pending = [];
        (int Number, string Id)? running = null;
        Dictionary<string, JsonObject> history = [];
        int numbers = 0;

        app.MapGet("/object_info", () =>
        {
            JsonObject info = [];
            foreach (string node in Nodes)
            {
                info[node] = new JsonObject { ["input"] = new JsonObject { ["required"] = new JsonObject() } };
            }

            foreach ((string node, string field, string folder) in new[]
                     {
                         ("UNETLoader", "unet_name", "diffusion_models"), ("CLIPLoader", "clip_name", "text_encoders"),
                         ("VAELoader", "vae_name", "vae")
                     })
            {
                string path = Path.Combine(models, folder);
                string[] files = Directory.Exists(path) ? Directory.GetFiles(path).Select(f => Path.GetFileName(f)).Order().ToArray() : [];
                info[node]!["input"]!["required"]![field] = new JsonArray(new JsonArray(files.Select(f => (JsonNode)f!).ToArray()));
            }

            return Results.Json(info);
        });

        app.MapPost("/upload/image", async (HttpRequest request) =>
        {
            IFormCollection form = await request.ReadFormAsync();
            IFormFile? file = form.Files["image"];
            string subfolder = form["subfolder"].ToString();
            string? path = file == null ? null : Inside(input, Path.Combine(subfolder, Path.GetFileName(file.FileName)));
            if (path == null)
            {
                return Results.BadRequest("Send an image inside the input folder.");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using (FileStream stream = File.Create(path))
            {
                await file!.CopyToAsync(stream);
            }

            // Always overwrites an existing file of the same name. ComfyUI, unless the form sets
            // overwrite, saves under a new name with a number in parentheses and returns that
            // name.
            return Results.Json(new { name = Path.GetFileName(path), subfolder, type = "input" });
        });

        app.MapPost("/prompt", async (HttpRequest request) =>
        {
            JsonObject? graph = (await JsonNode.ParseAsync(request.Body))?["prompt"] as JsonObject;
            if (graph == null || graph.All(n => Type(n.Value) != "SaveImage"))
            {
                return Results.BadRequest(new { error = new { message = "Send a prompt graph with a SaveImage output." } });
            }

            foreach ((string id, JsonNode? node) in graph)
            {
                string? type = Type(node);
                if (!Nodes.Contains(type))
                {
                    return Results.BadRequest(new { error = new { message = $"Node {id} has an unknown class_type {type}." } });
                }

                foreach ((_, JsonNode? value) in node!["inputs"]?.AsObject() ?? [])
                {
                    if (value is JsonArray { Count: 2 } link && link[0]?.GetValueKind() == System.Text.Json.JsonValueKind.String &&
                        graph[link[0]!.GetValue<string>()] == null)
                    {
                        return Results.BadRequest(new { error = new { message = $"Node {id} links to a missing node {link[0]}." } });
                    }
                }
            }

            lock (pending)
            {
                string promptId = Guid.NewGuid().ToString();
                pending.Add((++numbers, promptId, graph));
                // ComfyUI also returns node_errors in this response; this stub leaves it out.
                return Results.Json(new { prompt_id = promptId, number = numbers });
            }
        });

        app.MapGet("/queue", () =>
        {
            lock (pending)
            {
                // Each entry holds only the number and the prompt id; ComfyUI queue entries also
                // carry the prompt graph and more.
                return Results.Json(new
                {
                    queue_running = running is { } now ? new[] { new object[] { now.Number, now.Id } } : [],
                    queue_pending = pending.Select(p => new object[] { p.Number, p.Id }).ToArray()
                });
            }
        });

        app.MapPost("/queue", async (HttpRequest request) =>
        {
            JsonArray ids = (await JsonNode.ParseAsync(request.Body))?["delete"] as JsonArray ?? [];
            lock (pending)
            {
                // Only delete is read; ComfyUI also accepts clear to empty the pending queue.
                pending.RemoveAll(p => ids.Any(id => id?.GetValue<string>() == p.Id));
            }

            return Results.Ok();
        });

        app.MapGet("/history/{id}", (string id) =>
        {
            lock (pending)
            {
                // Entries hold only status and outputs, whereas ComfyUI history entries also
                // include the prompt.
                return Results.Json(history.TryGetValue(id, out JsonObject? entry)
                    ? new JsonObject { [id] = entry.DeepClone() }
                    : new JsonObject());
            }
        });

        app.MapGet("/view", (string filename, string? subfolder, string type) =>
        {
            // Only output files are served here; ComfyUI's /view also serves input and temp
            // images.
            string? path = type == "output" ? Inside(output, Path.Combine(subfolder ?? "", filename)) : null;
            return path != null && File.Exists(path) ? Results.File(path, "image/png") : Results.NotFound();
        });

        _ = Task.Run(async () =>
        {
            CancellationToken stop = app.Lifetime.ApplicationStopping;
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    (int Number, string Id, JsonObject Graph)? first = null;
                    lock (pending)
                    {
                        if (pending.Count > 0)
                        {
                            first = pending[0];
                            pending.RemoveAt(0);
                            running = (first.Value.Number, first.Value.Id);
                        }
                    }

                    if (first is not { } next)
                    {
                        await Task.Delay(20, stop);
                        continue;
                    }

                    await Task.Delay(renderMs, stop);
                    JsonObject entry;
                    try
                    {
                        entry = Render(next.Number, next.Graph, input, output);
                    }
                    catch (Exception exception) when (exception is IOException or InvalidDataException)
                    {
                        entry = new JsonObject
                        {
                            ["status"] = new JsonObject { ["status_str"] = "error", ["completed"] = false },
                            ["outputs"] = new JsonObject()
                        };
                    }

                    lock (pending)
                    {
                        history[next.Id] = entry;
                        running = null;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
        return app;
    }

    /// <summary>
    /// Writes the prompt's one image and gives its history entry; it throws when LoadImage names no
    /// uploaded image.
    /// </summary>
    private static JsonObject Render(int number, JsonObject graph, string input, string output)
    {
        JsonNode? Find(string type) => graph.Select(n => n.Value).FirstOrDefault(n => Type(n) == type);
        string saveId = graph.First(n => Type(n.Value) == "SaveImage").Key;
        JsonNode? load = Find("LoadImage");
        SKBitmap? image;
        if (load != null)
        {
            string? reference = Inside(input, load["inputs"]?["image"]?.GetValue<string>() ?? "");
            image = (reference != null && File.Exists(reference) ? SKBitmap.Decode(reference) : null) ??
                    throw new InvalidDataException("LoadImage names no uploaded image.");
        }
        else
        {
            JsonNode latent = Find("EmptyLatentImage")!["inputs"]!;
            long seed = Find("KSampler")?["inputs"]?["seed"]?.GetValue<long>() ?? 0;
            image = new SKBitmap(latent["width"]!.GetValue<int>(), latent["height"]!.GetValue<int>());
            image.Erase(new SKColor((byte)(seed * 67), (byte)(seed * 131 + 40), (byte)(seed * 199 + 80)));
        }

        string prefix = graph[saveId]!["inputs"]?["filename_prefix"]?.GetValue<string>() ?? "ComfyUI";
        string subfolder = Path.GetDirectoryName(prefix) ?? "";
        // The file is numbered by the prompt's queue number, whereas ComfyUI counts up from the
        // files already saved under that prefix.
        string filename = $"{Path.GetFileName(prefix)}_{number:D5}_.png";
        string path = Inside(output, Path.Combine(subfolder, filename)) ?? throw new InvalidDataException("The output must stay in its folder.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (image)
        using (SKData png = image.Encode(SKEncodedImageFormat.Png, 100))
        {
            File.WriteAllBytes(path, png.ToArray());
        }

        return new JsonObject
        {
            ["status"] = new JsonObject { ["status_str"] = "success", ["completed"] = true },
            ["outputs"] = new JsonObject
            {
                [saveId] = new JsonObject
                {
                    ["images"] = new JsonArray(new JsonObject
                    {
                        ["filename"] = filename, ["subfolder"] = subfolder.Replace('\\', '/'), ["type"] = "output"
                    })
                }
            }
        };
    }

    private static string? Type(JsonNode? node) => node?["class_type"]?.GetValue<string>();

    /// <summary>The full path of a file below root, or null when the name leaves it.</summary>
    private static string? Inside(string root, string relative)
    {
        string full = Path.GetFullPath(Path.Combine(root, relative));
        return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
    }
}
