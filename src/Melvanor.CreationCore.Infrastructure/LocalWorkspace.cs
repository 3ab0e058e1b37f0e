/*
 * Stores settings, projects, assets and jobs as JSON files under a local workspace folder. Each
 * project gets its own folder, named by a compact GUID and holding assets, jobs and exports
 * subfolders. Every record write goes through Write, which replaces the target only after the new
 * content is flushed. The constructor and Configure validate settings and hold an exclusive lock
 * file on the workspace for the instance's lifetime. A shared lock object serialises most record
 * reads and writes.
 */
using System.Text.Json;
using Melvanor.CreationCore.Application;

namespace Melvanor.CreationCore.Infrastructure;

public sealed class LocalWorkspace:IDisposable{
 private readonly string settingsPath;private FileStream? lease;public CreationSettings Settings{get;private set;}
 public static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){WriteIndented=true};
 public LocalWorkspace(string configurationDirectory,CreationSettings? initial=null){
 Directory.CreateDirectory(configurationDirectory);settingsPath=Path.Combine(configurationDirectory,"settings.json");
 Settings=File.Exists(settingsPath)?Read<CreationSettings>(settingsPath):initial??new CreationSettings();ValidateSettings(Settings);lease=OpenLease(Settings.Workspace);
 }
 private readonly object sync=new();
 public void Configure(CreationSettings settings){lock(sync){ValidateSettings(settings);if(Jobs().Any(j=>CreationRules.IsActive(j.State)))throw new InvalidOperationException("Finish or cancel active jobs before changing setup.");
  // A new lease is taken only when the workspace path actually changes, compared
  // case-insensitively. Taking it before writing means a workspace held by another instance is
  // refused without touching the saved settings.
  var next=!Path.GetFullPath(settings.Workspace).Equals(Path.GetFullPath(Settings.Workspace),StringComparison.OrdinalIgnoreCase)?OpenLease(settings.Workspace):null;
  // If the write fails, the new lease is released and the old one stays in force.
  try{Write(settingsPath,settings);}catch{next?.Dispose();throw;}
 if(next!=null){lease!.Dispose();lease=next;}Settings=settings;}}
 /// <summary>
 /// Only non-linked folders named as 32-digit GUIDs count as projects. Folders without project.json
 /// are skipped, and the newest project comes first.
 /// </summary>
 public IReadOnlyList<CreationProject> Projects(){lock(sync)return Directory.EnumerateDirectories(Settings.Workspace).Where(p=>Guid.TryParseExact(Path.GetFileName(p),"N",out _)&&!File.GetAttributes(p).HasFlag(FileAttributes.ReparsePoint)).Select(p=>Path.Combine(p,"project.json")).Where(File.Exists).Select(Read<CreationProject>).OrderByDescending(p=>p.CreatedUtc).ToArray();}
 public CreationProject CreateProject(string name,string brief){name=CreationRules.Text(name,"Project name",120);if(brief==null||brief.Length>12000)throw new ArgumentException("Keep the project brief under 12,000 characters.");lock(sync){var project=new CreationProject(Guid.NewGuid().ToString("N"),name,brief,DateTimeOffset.UtcNow);Directory.CreateDirectory(ProjectDirectory(project.Id));foreach(var folder in new[]{"assets","jobs","exports"})Directory.CreateDirectory(Path.Combine(ProjectDirectory(project.Id),folder));Write(Path.Combine(ProjectDirectory(project.Id),"project.json"),project);return project;}}
 public CreationProject Project(string id)=>Read<CreationProject>(Path.Combine(ProjectDirectory(id),"project.json"));
 public string ProjectDirectory(string id)=>SafeChild(Settings.Workspace,CreationRules.Id(id));
 public IReadOnlyList<CreationAsset> Assets(string projectId)=>Files<CreationAsset>(projectId,"assets");
 public IReadOnlyList<CreationJob> Jobs(string projectId)=>Files<CreationJob>(projectId,"jobs");
 /// <summary>
 /// Jobs from every project are merged oldest first, which is the order the queue processes them
 /// in.
 /// </summary>
 public IReadOnlyList<CreationJob> Jobs()=>Projects().SelectMany(p=>Jobs(p.Id)).OrderBy(j=>j.CreatedUtc).ToArray();
 public CreationAsset Asset(string projectId,string id)=>Read<CreationAsset>(Path.Combine(ProjectDirectory(projectId),"assets",CreationRules.Id(id)+".json"));
 public CreationJob Job(string projectId,string id)=>Read<CreationJob>(Path.Combine(ProjectDirectory(projectId),"jobs",CreationRules.Id(id)+".json"));
 public string ImagePath(string projectId,string assetId)=>Path.Combine(ProjectDirectory(projectId),"assets",CreationRules.Id(assetId)+".png");
 public void Save(CreationAsset asset){lock(sync)Write(Path.Combine(ProjectDirectory(asset.ProjectId),"assets",CreationRules.Id(asset.Id)+".json"),asset);}
 /// <summary>
 /// Receipts take the kind as their extension, for example id.workflow, so the *.json scan in Files
 /// never reads them back as jobs.
 /// </summary>
 public void Save(CreationJob job){lock(sync)Write(Path.Combine(ProjectDirectory(job.ProjectId),"jobs",CreationRules.Id(job.Id)+".json"),job);}public void SaveReceipt(CreationJob job,object receipt,string kind)=>Write(Path.Combine(ProjectDirectory(job.ProjectId),"jobs",CreationRules.Id(job.Id)+"."+kind),receipt);
 public CreationAsset Review(string projectId,string id,string decision){if(!CreationRules.Reviews.Contains(decision))throw new ArgumentException("Choose Candidate, Approved or Rejected.");lock(sync){var asset=Asset(projectId,id) with{Review=decision};Save(asset);return asset;}}
 /// <summary>
 /// Reading the project first makes a missing project raise an error instead of returning an empty
 /// list.
 /// </summary>
 private IReadOnlyList<T> Files<T>(string projectId,string folder){lock(sync){Project(projectId);return Directory.EnumerateFiles(Path.Combine(ProjectDirectory(projectId),folder),"*.json").Select(Read<T>).ToArray();}}
 public static Uri LocalEndpoint(string value){if(!Uri.TryCreate(value,UriKind.Absolute,out var uri)||uri.Scheme!="http"||uri.Host!="127.0.0.1"||uri.AbsolutePath!="/"||uri.UserInfo.Length!=0||uri.Query.Length!=0||uri.Fragment.Length!=0)throw new ArgumentException("Use this PC's ComfyUI address: http://127.0.0.1:PORT. Remote providers are not supported.");return uri;}
 /// <summary>
 /// Every existing ancestor of the workspace is checked, so a link anywhere up the path is refused.
 /// </summary>
 private static void ValidateSettings(CreationSettings settings){LocalEndpoint(settings.ComfyUrl);if(!Path.IsPathFullyQualified(settings.Workspace)||settings.Workspace.StartsWith("\\\\",StringComparison.Ordinal))throw new ArgumentException("Choose an absolute folder on this PC, not a network share.");if(OperatingSystem.IsWindows()&&new DriveInfo(Path.GetPathRoot(settings.Workspace)!).DriveType!=DriveType.Fixed)throw new ArgumentException("Choose a folder on a local fixed drive.");for(var p=new DirectoryInfo(settings.Workspace);p!=null;p=p.Parent)if(p.Exists&&p.Attributes.HasFlag(FileAttributes.ReparsePoint))throw new ArgumentException("The workspace cannot use linked or redirected folders.");CreationRules.Text(settings.DiffusionModel,"Diffusion model",240);CreationRules.Text(settings.TextEncoder,"Text encoder",240);CreationRules.Text(settings.Vae,"VAE",240);}
 /// <summary>
 /// The root gets a trailing separator before the prefix test. This stops a sibling such as C:\W2
 /// from passing for root C:\W, and also rejects a name that resolves to the root itself.
 /// </summary>
 public static string SafeChild(string root,string name){var full=Path.GetFullPath(Path.Combine(root,name));if(!full.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new ArgumentException("The item must stay within its local workspace.");if((File.Exists(full)||Directory.Exists(full))&&File.GetAttributes(full).HasFlag(FileAttributes.ReparsePoint))throw new ArgumentException("Linked workspace items are not supported.");return full;}
 /// <summary>
 /// FileShare.None makes a second instance's open fail with IOException, which is reported as the
 /// workspace being in use.
 /// </summary>
 private static FileStream OpenLease(string root){Directory.CreateDirectory(root);try{return new FileStream(Path.Combine(root,".creation-core.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException exception){throw new InvalidOperationException("This workspace is already open in another Creation Core instance. Close that instance first.",exception);}}
 /// <summary>
 /// A file holding JSON null deserialises to null and is reported as an empty record.
 /// </summary>
 public static T Read<T>(string path)=>JsonSerializer.Deserialize<T>(File.ReadAllBytes(path),Json)??throw new InvalidDataException("The local project record is empty.");
 /// <summary>
 /// Content is written to a .pending file and flushed to disk before it is moved over the target,
 /// so the record file is replaced only with complete content.
 /// </summary>
 public static void Write<T>(string path,T value){var temporary=path+".pending";using(var stream=new FileStream(temporary,FileMode.Create,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(stream,value,Json);stream.Flush(true);}File.Move(temporary,path,true);}
 public void Dispose()=>lease!.Dispose();
}
