/*
 * Integration tests that drive LocalCreationQueue and ComfyLocalClient against the server
 * TestWorkspace.StandIn starts. They follow job states through Enqueue, Tick, Work, Recheck,
 * Cancel and Recover, and check the assets and receipt files left in the project folder. Each test
 * builds its own TestWorkspace, disposed by using, and stops any server it started.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Melvanor.CreationCore.Application;
using Melvanor.CreationCore.Infrastructure;
using Microsoft.AspNetCore.Builder;
using SkiaSharp;
using static Melvanor.CreationCore.Tests.TestWorkspace;

namespace Melvanor.CreationCore.Tests;

public class ComfyJobTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task Readiness_is_ready_with_the_shipped_models_and_names_each_missing_model()
    {
        using TestWorkspace test = new();
        WebApplication shipped = await test.StandIn();
        CreationSettings settings = test.Workspace.Settings;
        // The two clients differ only in the settings they are built with: settings was read
        // before this second server started, test.Workspace.Settings after. The assertions expect
        // the second client to reach the server with no models.
        WebApplication empty = await test.StandIn(50, Directory.CreateDirectory(Path.Combine(test.Folder, "no-models")).FullName);
        using (ComfyLocalClient client = new(settings))
        {
            Assert.True((await client.Readiness(settings, None)).Ready);
        }

        using (ComfyLocalClient client = new(test.Workspace.Settings))
        {
            CreationReadiness readiness = await client.Readiness(settings, None);
            Assert.False(readiness.Ready);
            // Missing names each model as kind and file name, in diffusion model, text encoder,
            // VAE order.
            Assert.Equal(["Diffusion model: " + settings.DiffusionModel, "Text encoder: " + settings.TextEncoder, "VAE: " + settings.Vae],
                readiness.Missing);
        }

        await shipped.StopAsync();
        await empty.StopAsync();
    }

    [Fact]
    public async Task Generate_job_is_submitted_rendered_and_stored_with_its_receipts()
    {
        using TestWorkspace test = new();
        WebApplication app = await test.StandIn(300);
        string projectId = test.ProjectId();
        // Width and height are set so the stored asset's size can be checked against them below.
        CreationJob job = await test.Queue.Enqueue(projectId, new CreationRecipe { Prompt = "A knight", Width = 256, Height = 320 }, None);
        await test.Queue.Tick(None);
        // One Tick is expected to submit the job without finishing it.
        Assert.Contains(test.Workspace.Job(projectId, job.Id).State, new[] { "Waiting", "Running" });
        job = await test.Work(job);

        Assert.Equal("Complete", job.State);
        CreationAsset asset = test.Workspace.Asset(projectId, job.AssetId!);
        // The stored asset takes the job's id as its own.
        Assert.Equal((job.Id, 256, 320), (asset.Id, asset.Width, asset.Height));
        foreach (string kind in new[] { "workflow", "history" })
        {
            // A finished job keeps the submitted workflow and the ComfyUI history as receipt files
            // under jobs.
            Assert.True(File.Exists(Path.Combine(test.Workspace.ProjectDirectory(projectId), "jobs", job.Id + "." + kind)));
        }

        await app.StopAsync();
    }

    [Fact]
    public async Task Recheck_collects_a_finished_job_leaves_a_complete_one_and_refuses_one_without_a_ComfyUI_id()
    {
        using TestWorkspace test = new();
        WebApplication app = await test.StandIn();
        string projectId = test.ProjectId();
        // Work stops once the job is Waiting; the 600 ms wait then gives the server time to
        // finish, and Recheck collects the result without another Tick.
        CreationJob job = await test.Work(await test.Queue.Enqueue(projectId, new CreationRecipe { Prompt = "A knight" }, None), j => j.State == "Waiting");
        await Task.Delay(600);
        job = await test.Queue.Recheck(projectId, job.Id, None);
        Assert.Equal(("Complete", job.Id), (job.State, job.AssetId));
        await app.StopAsync();
        // With the server stopped, a Recheck of the complete job is still expected to return it
        // unchanged.
        Assert.Equal(job, await test.Queue.Recheck(projectId, job.Id, None));
        CreationJob queued = await test.Queue.Enqueue(projectId, new CreationRecipe { Prompt = "A hall" }, None);
        // This job was never submitted and has no ComfyUI prompt id, so Recheck throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => test.Queue.Recheck(projectId, queued.Id, None));
    }

    [Fact]
    public async Task Edit_and_QwenRemove_jobs_upload_the_reference_and_keep_its_size()
    {
        using TestWorkspace test = new();
        WebApplication app = await test.StandIn();
        string projectId = test.ProjectId();
        // A 64×96 PNG with one red square; both edited outputs are checked to keep this size.
        CreationAsset reference = test.Artwork.Import(projectId, Encode(Paint(64, 96, (new(8, 8, 20, 20), Red)), SKEncodedImageFormat.Png), "Knight", "Character");
        CreationRecipe edit = new() { Operation = "Edit", Prompt = "Add a cape", ReferenceAssetId = reference.Id };
        CreationJob job = await test.Work(await test.Queue.Enqueue(projectId, edit, None));
        // with copies the edit recipe, so the removal job uses the same reference with an empty
        // prompt.
        CreationJob remove = await test.Work(await test.Queue.Enqueue(projectId, edit with { Operation = "QwenRemove", Prompt = "" }, None));

        Assert.Equal(("Complete", "Complete"), (job.State, remove.State));
        CreationAsset asset = test.Workspace.Asset(projectId, job.AssetId!);
        Assert.Equal((64, 96, reference.Id), (asset.Width, asset.Height, asset.ParentAssetId));
        // Reference uploads go to the server's input folder under a fixed subfolder and are named
        // by job id.
        Assert.True(File.Exists(Path.Combine(test.Folder, "comfy", "input", "GynoidCreationCore", job.Id + ".png")));
        JsonNode workflow = JsonNode.Parse(File.ReadAllText(Path.Combine(test.Workspace.ProjectDirectory(projectId), "jobs", remove.Id + ".workflow")))!;
        // Node 452 of the removal workflow carries the fixed removal prompt rather than the
        // recipe's empty one.
        Assert.Equal(QwenWorkflow.RemovalPrompt, workflow["452"]!["inputs"]!["prompt"]!.GetValue<string>());
        await app.StopAsync();
    }

    [Fact]
    public async Task Cancel_removes_queued_and_pending_jobs_and_refuses_a_running_one()
    {
        using TestWorkspace test = new();
        string projectId = test.ProjectId();
        CreationJob queued = await test.Queue.Enqueue(projectId, new CreationRecipe { Prompt = "A knight" }, None);
        // No server is running yet, so this cancel can only act on the local record.
        Assert.Equal("Cancelled", (await test.Queue.Cancel(projectId, queued.Id, None)).State);

        WebApplication app = await test.StandIn(3000);
        using HttpClient http = new() { BaseAddress = new Uri(test.Workspace.Settings.ComfyUrl) };
        // This job is built only to post a workflow straight to the server and keep it busy, so
        // the queue's next job stays pending there.
        CreationJob other = new("0123456789abcdef0123456789abcdef", projectId, new CreationRecipe { Prompt = "Busy" }, test.Workspace.Settings, DateTimeOffset.UtcNow);
        (await http.PostAsJsonAsync("prompt", new { prompt = QwenWorkflow.Build(other, null), client_id = "test" })).EnsureSuccessStatusCode();

        CreationJob pending = await test.Queue.Enqueue(projectId, new CreationRecipe { Prompt = "A knight" }, None);
        pending = await test.Work(pending, j => j.State == "Waiting");
        Assert.Equal("Cancelled", (await test.Queue.Cancel(projectId, pending.Id, None)).State);
        // Cancelling a Waiting job must also take its prompt id out of the server's queue.
        Assert.DoesNotContain(pending.ProviderId!, await http.GetStringAsync("queue"));

        CreationJob running = await test.Work(await test.Queue.Enqueue(projectId, new CreationRecipe { Prompt = "A hall" }, None), j => j.State == "Running");
        // A running job is left alone, and cancelling it throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => test.Queue.Cancel(projectId, running.Id, None));
        await app.StopAsync();
    }

    [Fact]
    public async Task Recover_marks_a_job_left_in_Submitting_for_review_without_resubmitting_it()
    {
        using TestWorkspace test = new();
        string projectId = test.ProjectId();
        CreationJob job = await test.Queue.Enqueue(projectId, new CreationRecipe { Prompt = "A knight" }, None);
        // The job is set to Submitting directly, with no server running, as a run that stopped
        // mid-submit would leave it.
        test.Workspace.Save(job with { State = "Submitting" });
        test.Queue.Recover();
        await test.Queue.Tick(None);
        // NeedsReview with no ProviderId shows that Tick did not submit the job again.
        Assert.Equal(("NeedsReview", null), (test.Workspace.Job(projectId, job.Id).State, test.Workspace.Job(projectId, job.Id).ProviderId));
    }

    [Fact]
    public async Task Jobs_fail_without_ComfyUI_or_a_model_and_Enqueue_refuses_bad_input_before_saving()
    {
        using TestWorkspace test = new();
        string projectId = test.ProjectId();
        // No server is running, so this job is expected to fail.
        CreationJob offline = await test.Work(await test.Queue.Enqueue(projectId, new CreationRecipe { Prompt = "A knight" }, None));
        Assert.Equal("Failed", offline.State);

        WebApplication app = await test.StandIn();
        // Only the VAE is renamed, to a file the server lacks, and the failure message names just
        // that model.
        test.Workspace.Configure(test.Workspace.Settings with { Vae = "qwen_image_2.1_vae_missing.safetensors" });
        CreationJob missing = await test.Work(await test.Queue.Enqueue(projectId, new CreationRecipe { Prompt = "A knight" }, None));
        Assert.Equal(("Failed", "VAE: qwen_image_2.1_vae_missing.safetensors"), (missing.State, missing.Message));
        await app.StopAsync();

        await Assert.ThrowsAsync<ArgumentException>(() => test.Queue.Enqueue(projectId, new CreationRecipe { Prompt = "" }, None));
        await Assert.ThrowsAsync<FileNotFoundException>(() => test.Queue.Enqueue(projectId,
            new CreationRecipe { Operation = "Edit", Prompt = "Cape", ReferenceAssetId = Guid.NewGuid().ToString("N") }, None));
        // Only the offline and missing jobs were saved; both refused Enqueue calls left nothing
        // behind.
        Assert.Equal(2, test.Workspace.Jobs(projectId).Count);
        // After 24 more jobs that are left queued, the next Enqueue is expected to throw
        // InvalidOperationException.
        for (int i = 0; i < 24; i++)
        {
            await test.Queue.Enqueue(projectId, new CreationRecipe { Prompt = "A knight" }, None);
        }

        await Assert.ThrowsAsync<InvalidOperationException>(() => test.Queue.Enqueue(projectId, new CreationRecipe { Prompt = "A knight" }, None));
    }
}
