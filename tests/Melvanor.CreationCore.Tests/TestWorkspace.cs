/*
 * Sets up a throwaway workspace in a fresh temporary folder, with artwork and a creation queue
 * built on it, for tests. Work re-reads a job and ticks the queue until a condition holds or the
 * rounds run out. StandIn starts a local web app on a free loopback port and repoints the
 * workspace settings at it. Paint, Encode and Alpha build, encode and read RGBA pixel buffers.
 * Dispose releases the queue before the workspace, then deletes the folder.
 */
using System.Net;
using System.Net.Sockets;
using Melvanor.CreationCore.Application;
using Melvanor.CreationCore.Infrastructure;
using Melvanor.MediaProcessing;
using Microsoft.AspNetCore.Builder;
using SkiaSharp;

namespace Melvanor.CreationCore.Tests;

/// <summary>
/// A workspace in a temporary folder with its artwork and queue, joined as a caller joins them.
/// </summary>
public sealed class TestWorkspace : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("creation-core-").FullName;
    public LocalWorkspace Workspace { get; }
    public LocalArtwork Artwork { get; }
    public LocalCreationQueue Queue { get; }

    public TestWorkspace(string? comfyUrl = null)
    {
        // Without comfyUrl, the URL uses a loopback port that was free when the constructor ran.
        Workspace = new LocalWorkspace(Path.Combine(Folder, "config"), new CreationSettings
        {
            Workspace = Path.Combine(Folder, "workspace"), ComfyUrl = comfyUrl ?? "http://127.0.0.1:" + FreePort()
        });
        Artwork = new LocalArtwork(Workspace);
        Queue = new LocalCreationQueue(Workspace, Artwork);
    }

    public string ProjectId() => Workspace.CreateProject("Test project", "").Id;

    /// <summary>Ticks the queue until the job satisfies until, by default until it is no longer active.</summary>
    public async Task<CreationJob> Work(CreationJob job, Func<CreationJob, bool>? until = null)
    {
        // 800 rounds with a 25 ms delay each means at least 20 seconds before the timeout, plus
        // tick time.
        for (int i = 0; i < 800; i++)
        {
            CreationJob current = Workspace.Job(job.ProjectId, job.Id);
            // The condition is checked before each tick, so a job that already matches returns
            // without ticking.
            if (until?.Invoke(current) ?? !CreationRules.IsActive(current.State))
            {
                return current;
            }

            await Queue.Tick(CancellationToken.None);
            await Task.Delay(25);
        }

        throw new TimeoutException("The job did not finish.");
    }

    public void Dispose()
    {
        Queue.Dispose();
        Workspace.Dispose();
        Directory.Delete(Folder, true);
    }

    public static int FreePort()
    {
        // Port 0 lets the OS choose a free port; the listener is stopped so the caller can bind
        // that port.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Starts the ComfyUI stand-in on a free loopback port, with its data in this folder, and points
    /// the workspace at it.
    /// </summary>
    public async Task<WebApplication> StandIn(int renderMs = 50, string? models = null)
    {
        string url = "http://127.0.0.1:" + FreePort();
        List<string> args = ["--urls", url, "--data", Path.Combine(Folder, "comfy"), "--render-ms", renderMs.ToString()];
        if (models != null)
        {
            args.AddRange(["--models", models]);
        }

        WebApplication app = ComfyStandIn.Program.Create(args.ToArray());
        await app.StartAsync();
        Workspace.Configure(Workspace.Settings with { ComfyUrl = url });
        return app;
    }

    /// <summary>
    /// A green image with each rectangle painted over it in order, in its colour and full alpha.
    /// </summary>
    public static MediaPixelBuffer Paint(int width, int height, params (MediaRectangle Area, MediaRgbColor Color)[] shapes)
    {
        byte[] pixels = new byte[width * height * 4];
        for (int i = 0; i < width * height; i++)
        {
            // LastOrDefault lets later shapes win where rectangles overlap; with no match the
            // tuple's Color is null and green is used. For width 4, i = 6 gives x = 2, y = 1.
            MediaRgbColor color = shapes.LastOrDefault(s => Contains(s.Area, i % width, i / width)).Color ??
                                  new MediaRgbColor(0, 255, 0);
            (pixels[i * 4], pixels[i * 4 + 1], pixels[i * 4 + 2], pixels[i * 4 + 3]) = (color.R, color.G, color.B, 255);
        }

        return new MediaPixelBuffer(width, height, pixels);
    }

    /// <summary>
    /// Edges are half-open: X = 1 with Width = 2 covers x = 1 and x = 2 only.
    /// </summary>
    public static bool Contains(MediaRectangle area, int x, int y) =>
        x >= area.X && y >= area.Y && x < area.X + area.Width && y < area.Y + area.Height;

    public static byte[] Encode(MediaPixelBuffer image, SKEncodedImageFormat format)
    {
        using SKBitmap bitmap = new(new SKImageInfo(image.Width, image.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        // The raw bytes are copied as they are, which works because the bitmap uses the same
        // unpremultiplied RGBA layout as the buffer.
        image.Pixels.Span.CopyTo(bitmap.GetPixelSpan());
        using SKData data = bitmap.Encode(format, 90);
        return data.ToArray();
    }

    /// <summary>
    /// For width 10 and pixel (3, 2), the index is (2 * 10 + 3) * 4 + 3 = 95.
    /// </summary>
    public static byte Alpha(MediaPixelBuffer image, int x, int y) => image.Pixels.Span[(y * image.Width + x) * 4 + 3];

    public static readonly MediaRgbColor Red = new(200, 40, 40);
}
