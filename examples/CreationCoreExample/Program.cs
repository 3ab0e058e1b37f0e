// Runs the whole flow once: a workspace in FOLDER, one project, IMAGE imported, a generated image
// and a local cleanup of the import worked through the queue, then the results approved and
// exported. Usage: CreationCoreExample FOLDER IMAGE [http://127.0.0.1:8188]
using Melvanor.CreationCore.Application;
using Melvanor.CreationCore.Infrastructure;

// Two arguments are required; a third, the ComfyUI address, is optional and otherwise falls back
// to the local default below.
if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: CreationCoreExample FOLDER IMAGE [http://127.0.0.1:8188]");
    return 2;
}

try
{
    string folder = Path.GetFullPath(args[0]);
    CreationSettings settings = new()
    {
        Workspace = Path.Combine(folder, "workspace"), ComfyUrl = args.Length > 2 ? args[2] : "http://127.0.0.1:8188"
    };
    using LocalWorkspace workspace = new(folder, settings);
    // Settings the workspace already holds are replaced only when they differ from the ones built
    // here.
    if (workspace.Settings != settings)
    {
        workspace.Configure(settings);
    }

    LocalArtwork artwork = new(workspace);
    using LocalCreationQueue queue = new(workspace, artwork);
    // Called before the first Tick so that jobs an earlier run left unfinished in this workspace
    // are settled before new work starts.
    queue.Recover();
    using (ComfyLocalClient client = new(settings))
    {
        // Readiness is only printed, and the run goes on either way, so an unready service shows
        // up later as failed jobs.
        Console.WriteLine((await client.Readiness(settings, CancellationToken.None)).Message);
    }

    CreationProject project = workspace.CreateProject("Example", "One run of the whole flow.");
    CreationAsset image = artwork.Import(project.Id, File.ReadAllBytes(args[1]), "Imported image", "Character");
    CreationJob[] jobs =
    [
        await queue.Enqueue(project.Id, new CreationRecipe { Name = "Generated knight", Prompt = "A knight in silver armour" },
            CancellationToken.None),
        await queue.Enqueue(project.Id, new CreationRecipe { Name = "Cleaned import", Operation = "MelvanorRemove", ReferenceAssetId = image.Id },
            CancellationToken.None)
    ];
    // Remembers the last State plus Message printed for each job id, so each change is shown only
    // once.
    Dictionary<string, string> shown = [];
    while (true)
    {
        await queue.Tick(CancellationToken.None);
        // Jobs are reloaded from the workspace on every pass, because the records returned by
        // Enqueue are snapshots.
        jobs = jobs.Select(j => workspace.Job(project.Id, j.Id)).ToArray();
        foreach (CreationJob job in jobs.Where(j => shown.GetValueOrDefault(j.Id) != j.State + j.Message))
        {
            shown[job.Id] = job.State + job.Message;
            Console.WriteLine($"{job.Recipe.Name}: {job.State}. {job.Message}");
        }

        // Polling ends once CreationRules reports no job in an active state.
        if (!jobs.Any(j => CreationRules.IsActive(j.State)))
        {
            break;
        }

        await Task.Delay(1000);
    }

    // Only completed jobs are approved and exported, and their AssetId is taken as set.
    string[] done = jobs.Where(j => j.State == "Complete").Select(j => j.AssetId!).ToArray();
    foreach (string id in done)
    {
        workspace.Review(project.Id, id, "Approved");
    }

    // The returned id names a zip in the project's exports folder, whose path is printed next.
    string exportId = artwork.Export(project.Id, done, true);
    Console.WriteLine(Path.Combine(workspace.ProjectDirectory(project.Id), "exports", exportId + ".zip"));
    return 0;
}
catch (Exception exception)
{
    Console.Error.WriteLine(exception.Message);
    return 1;
}
