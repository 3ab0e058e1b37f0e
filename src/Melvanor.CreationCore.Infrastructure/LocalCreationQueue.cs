/*
 * Runs image jobs one at a time against local ComfyUI, keeping each job's state in workspace JSON
 * records so progress survives restarts. Enqueue writes a Queued record. Each Tick call takes the
 * oldest active job and either starts it or polls ComfyUI's history and queue, moving it toward
 * Complete, Failed or NeedsReview. Recover flags jobs that were interrupted mid-submission. One
 * semaphore serialises Enqueue, Tick, Cancel and Recheck.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Melvanor.CreationCore.Application;

namespace Melvanor.CreationCore.Infrastructure;

public sealed class LocalCreationQueue(LocalWorkspace workspace, LocalArtwork artwork):IDisposable{
 private LocalWorkspace ws=workspace;private LocalArtwork art=artwork;private readonly SemaphoreSlim gate=new(1,1);
 public async Task<CreationJob> Enqueue(string projectId,CreationRecipe recipe,CancellationToken token){CreationRules.Validate(recipe);await gate.WaitAsync(token);try{
    ws.Project(projectId);if(recipe.ReferenceAssetId!=null)ws.Asset(projectId,recipe.ReferenceAssetId);
    // The limit counts active jobs in every project, so a 25th is refused wherever it belongs.
    if(ws.Jobs().Count(j=>CreationRules.IsActive(j.State))>=24)throw new InvalidOperationException("The local queue is full. Wait for jobs to finish before adding more.");
    // The job keeps the settings current at enqueue time, so later setup changes do not alter its
    // endpoint or models.
    var job=new CreationJob(Guid.NewGuid().ToString("N"),projectId,recipe,ws.Settings,DateTimeOffset.UtcNow,"Queued",null,null,null);ws.Save(job);return job;
 }finally{gate.Release();}
 }
 public void Recover(){
  // A Submitting record means the process stopped after saving that state but before ComfyUI
  // returned an id. Resubmitting could render twice, so the job is only flagged.
  foreach(var job in ws.Jobs().Where(j=>j.State=="Submitting")){
   ws.Save(job with{State="NeedsReview",Message="Creation Core closed during submission. Check ComfyUI history before creating another job; this job was not resubmitted."});
  }
 }
 public async Task Tick(CancellationToken token){
  // A zero timeout makes an overlapping tick return at once instead of waiting for the gate.
  if(!await gate.WaitAsync(0,token))return;try{
   var job=ws.Jobs().FirstOrDefault(j=>CreationRules.IsActive(j.State));if(job==null)return;
   // Failures re-read the record because Start may already have saved Submitting. The first filter
   // rethrows cancellation only when this tick's own token asked for it; other cancellations, such
   // as HTTP timeouts, reach the last handler. There, a record still in Submitting becomes
   // NeedsReview, one with a ComfyUI id becomes Recovering, and anything else becomes Failed.
   try{if(job.State=="Queued")await Start(job,token);else if(job.ProviderId!=null)await Poll(job,token);}catch(OperationCanceledException) when(token.IsCancellationRequested){throw;}catch(InvalidDataException exception){var latest=ws.Job(job.ProjectId,job.Id);ws.Save(latest with{State="NeedsReview",Message=exception.Message});}
   catch(Exception exception) when(exception is HttpRequestException or IOException or ArgumentException or InvalidOperationException or OperationCanceledException){var latest=ws.Job(job.ProjectId,job.Id);var state=latest.State=="Submitting"?"NeedsReview":latest.ProviderId!=null?"Recovering":"Failed";ws.Save(latest with{State=state,Message=state=="NeedsReview"?"Submission was not acknowledged. Check ComfyUI history before retrying. "+exception.Message:exception.Message});}
  }finally{gate.Release();}
 }
 private async Task Start(CreationJob job,CancellationToken token){
  if(job.Recipe.Operation=="MelvanorRemove"){var transparent=art.Cleanup(job,token);ws.Save(job with{State="Complete",AssetId=transparent.Id,Message="Local cleanup complete. Review the result before approving."});return;}
  using var client=new ComfyLocalClient(job.Settings);var readiness=await client.Readiness(job.Settings,token);if(!readiness.Ready)throw new InvalidOperationException(string.Join("; ",readiness.Missing));
  string? reference=null;if(job.Recipe.ReferenceAssetId!=null){var bytes=await File.ReadAllBytesAsync(ws.ImagePath(job.ProjectId,job.Recipe.ReferenceAssetId),token);reference=await client.Upload(bytes,job.Id,token);}
  var workflow=QwenWorkflow.Build(job,reference);ws.SaveReceipt(job,workflow,"workflow");
  // Saving Submitting before the request is what lets Recover and Tick's handler tell an
  // unacknowledged submission apart from one that never started.
  ws.Save(job with{State="Submitting",Message="Sending this image to local ComfyUI."});
  var id=await client.Submit(workflow,token);ws.Save(job with{State="Waiting",ProviderId=id,Message="Queued in local ComfyUI."});
 }
 private async Task Poll(CreationJob job,CancellationToken token){
  using var client=new ComfyLocalClient(job.Settings);var history=await client.History(job.ProviderId!,token);
  if(history!=null){
   var completed=history["status"]?["completed"]?.GetValue<bool>()??false;
   if(history["status"]?["status_str"]?.GetValue<string>()=="error"){ws.SaveReceipt(job,history,"history");ws.Save(job with{State="Failed",Message="ComfyUI failed or interrupted this image. Its execution receipt is saved in this project's jobs folder."});return;}
   if(completed){
    // Only the first image of that output node is imported. If it is absent, the
    // InvalidDataException makes Tick mark the job NeedsReview.
    var node=history["outputs"]?["461"]?["images"]?[0]??throw new InvalidDataException("ComfyUI completed without the expected PNG output.");
    var bytes=await client.Download(node,token);
    var artwork=art.Import(job.ProjectId,bytes,job.Recipe.Name,job.Recipe.Role,job.Recipe.ReferenceAssetId,job.Id);
    ws.SaveReceipt(job,history,"history");ws.Save(job with{State="Complete",AssetId=artwork.Id,Message="Image saved locally. Review identity, anatomy and transparency before approving."});return;
   }
  }
  // With no history or an unfinished run, the queue decides. Running gives Running and pending
  // gives Waiting. A job found in neither is flagged NeedsReview rather than resubmitted.
  var queue=await client.Queue(token);var remote=ComfyLocalClient.InQueue(queue,"queue_running",job.ProviderId!)?"Running":ComfyLocalClient.InQueue(queue,"queue_pending",job.ProviderId!)?"Waiting":"NeedsReview";ws.Save(job with{State=remote,Message=remote=="Running"?"ComfyUI is rendering this image.":remote=="Waiting"?"Waiting in ComfyUI's queue.":"ComfyUI no longer has this job in its queue or history. Check its output folder. Creation Core will not automatically resubmit."});
 }
 /// <summary>
 /// Queued jobs are cancelled locally. Waiting or Recovering jobs with an id are first removed from
 /// ComfyUI's queue, and the record is rewritten only if that call returns. Every other state
 /// throws.
 /// </summary>
 public async Task<CreationJob> Cancel(string projectId,string id,CancellationToken token){await gate.WaitAsync(token);try{var job=ws.Job(projectId,id);if(job.State=="Queued")job=job with{State="Cancelled",Message="Cancelled before generation."};else if(job.ProviderId!=null&&(job.State=="Waiting"||job.State=="Recovering")){using var client=new ComfyLocalClient(job.Settings);await client.CancelQueued(job.ProviderId,token);job=job with{State="Cancelled",Message="Removed this image from the local ComfyUI queue."};}else throw new InvalidOperationException("Only queued images can be cancelled here. Running images can be interrupted in ComfyUI.");ws.Save(job);return job;}finally{gate.Release();}}
 /// <summary>
 /// Poll saves its outcome instead of returning it, so the record is read again afterwards. Failed
 /// or NeedsReview jobs are polled too.
 /// </summary>
 public async Task<CreationJob> Recheck(string projectId,string id,CancellationToken token){await gate.WaitAsync(token);try{var job=ws.Job(projectId,id);if(job.ProviderId==null)throw new InvalidOperationException("No ComfyUI job identifier was received. Inspect ComfyUI history manually.");if(job.State=="Complete"||job.State=="Cancelled")return job;await Poll(job,token);return ws.Job(projectId,id);}finally{gate.Release();}}
 public void Dispose()=>gate.Dispose();
}
