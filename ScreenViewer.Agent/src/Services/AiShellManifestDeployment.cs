/*
 * Applies a ZIP deployment to a live directory under a manifest that gives each file's new SHA-256
 * and the expected current state: either a hash or "absent". Everything is validated and extracted
 * into a fresh workspace under the backup root before any live file changes. Each file is then
 * swapped in one at a time, and a JSON journal in the workspace is rewritten after each step. On
 * failure, installed files are undone in reverse order, and the outcome is returned as a result
 * rather than thrown.
 */
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using ScreenViewer.Shared.Models;
namespace ScreenViewer.Agent.Services;
public static class AiShellManifestDeployment{
/// <summary>
/// Serializes every ApplyAsync call in this process, so deployments never interleave and the
/// workspace and journal belong to one run.
/// </summary>
static readonly SemaphoreSlim Gate=new(1,1);
/// <summary>
/// Current-state preconditions are checked three times: during validation, after staging and just
/// before each swap, so a file changed meanwhile aborts the run. Entry caps are 2000 entries and
/// 1073741824 bytes (1 GiB). The high 16 bits of ExternalAttributes hold Unix mode bits, where
/// 0xA000 marks a symlink. Staged files are named by order ("0.new") and backups by install index
/// ("3.bak"). mutated is set just before the first swap, so FailureKind tells validation errors
/// from live failures. Rollback deletes files that were new and restores the others from a copy of
/// their backup, keeping the .bak file itself.
/// </summary>
public static async Task<AiShellDeploymentResult> ApplyAsync(string archivePath,string destination,AiShellDeploymentManifest manifest){await Gate.WaitAsync();var result=new AiShellDeploymentResult();var installed=new List<(string Target,string Backup,AiShellDeploymentFileResult File)>();string? workspace=null;var mutated=false;try{var dest=Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);if(!Path.IsPathFullyQualified(destination)||dest.Length<4||!Directory.Exists(dest))throw new InvalidOperationException("Deployment requires an existing, absolute destination directory below a drive root.");EnsureNoLinks(dest);if(!Path.IsPathFullyQualified(manifest.BackupRoot)||!Directory.Exists(manifest.BackupRoot))throw new InvalidOperationException("backupRoot must be an existing absolute directory outside the live directory, on the same volume.");var backupRoot=Path.GetFullPath(manifest.BackupRoot).TrimEnd(Path.DirectorySeparatorChar);if(!string.Equals(Path.GetPathRoot(dest),Path.GetPathRoot(backupRoot),StringComparison.OrdinalIgnoreCase)||dest.Equals(backupRoot,StringComparison.OrdinalIgnoreCase)||backupRoot.StartsWith(dest+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||dest.StartsWith(backupRoot+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Backup and live roots must be separate, non-overlapping directories on the same volume.");EnsureNoLinks(backupRoot);if(manifest.Files==null||manifest.Files.Count is<1 or>1000)throw new InvalidOperationException("Manifest must contain between 1 and 1000 files.");var files=new Dictionary<string,AiShellDeploymentFile>(StringComparer.OrdinalIgnoreCase);foreach(var f in manifest.Files){var rel=ValidateRelativePath(f.Path);if(!ValidHash(f.Sha256)||!ValidHash(f.ExpectedCurrentSha256)&&f.ExpectedCurrentSha256!="absent")throw new InvalidOperationException("Invalid hash or missing current-file precondition for "+rel+".");if(!files.TryAdd(rel,f))throw new InvalidOperationException("Duplicate manifest path.");var target=Path.Combine(dest,rel);EnsureNoLinks(target);CheckCurrent(target,f.ExpectedCurrentSha256);}workspace=Path.Combine(backupRoot,".sv-deployment-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(workspace);result.BackupDirectory=workspace;var stage=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);using(var zip=ZipFile.OpenRead(archivePath)){if(zip.Entries.Count>2000)throw new InvalidOperationException("Archive has too many entries.");long total=0;foreach(var e in zip.Entries){if(e.FullName.EndsWith('/'))continue;var rel=ValidateRelativePath(e.FullName);if(!files.TryGetValue(rel,out var expected)||stage.ContainsKey(rel))throw new InvalidOperationException("Archive file is outside the manifest or duplicated: "+rel+".");total=checked(total+e.Length);if(total>1073741824)throw new InvalidOperationException("Extracted deployment exceeds 1 GiB.");if(((e.ExternalAttributes>>16)&0xFFFF&0xF000)==0xA000)throw new InvalidOperationException("Symbolic links are not supported.");var temp=Path.Combine(workspace,stage.Count+".new");using(var input=e.Open())using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){var buf=new byte[65536];long copied=0;int n;while((n=input.Read(buf))>0){copied+=n;if(copied>e.Length)throw new InvalidOperationException("ZIP entry exceeded its declared size.");output.Write(buf,0,n);}if(copied!=e.Length)throw new InvalidOperationException("ZIP entry size mismatch.");output.Flush(true);}if(!Hash(temp).Equals(expected.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Extracted SHA-256 mismatch for "+rel+".");stage.Add(rel,temp);}}if(stage.Count!=files.Count)throw new InvalidOperationException("Archive is missing manifest files.");foreach(var f in files){var target=Path.Combine(dest,f.Key);EnsureNoLinks(target);CheckCurrent(target,f.Value.ExpectedCurrentSha256);result.Files.Add(new AiShellDeploymentFileResult{Path=f.Key,Sha256=f.Value.Sha256,PreviousSha256=f.Value.ExpectedCurrentSha256=="absent"?null:f.Value.ExpectedCurrentSha256});}WriteJournal(workspace,result);mutated=true;for(int i=0;i<result.Files.Count;i++){var file=result.Files[i];var target=Path.Combine(dest,file.Path);EnsureNoLinks(target);CheckCurrent(target,files[file.Path].ExpectedCurrentSha256);Directory.CreateDirectory(Path.GetDirectoryName(target)!);EnsureNoLinks(target);var backup=Path.Combine(workspace,i+".bak");if(file.PreviousSha256==null)File.Move(stage[file.Path],target);else File.Replace(stage[file.Path],target,backup);file.Status="replaced";installed.Add((target,backup,file));if(!Hash(target).Equals(file.Sha256,StringComparison.OrdinalIgnoreCase))throw new IOException("Post-replacement hash mismatch for "+file.Path+".");WriteJournal(workspace,result);}result.Success=true;WriteJournal(workspace,result);}catch(Exception ex){result.FailureKind=mutated?"deployment_failed":"deployment_validation";result.Error=ex.Message;result.RollbackAttempted=installed.Count>0;if(result.RollbackAttempted){result.RollbackSucceeded=true;foreach(var installedFile in installed.AsEnumerable().Reverse())try{EnsureNoLinks(installedFile.Target);CheckCurrent(installedFile.Target,installedFile.File.Sha256);if(installedFile.File.PreviousSha256==null)File.Delete(installedFile.Target);else{CheckCurrent(installedFile.Backup,installedFile.File.PreviousSha256);var temp=installedFile.Backup+".restore";File.Copy(installedFile.Backup,temp,true);File.Replace(temp,installedFile.Target,null);}installedFile.File.Status="rolled_back";}catch(Exception rollback){result.RollbackSucceeded=false;installedFile.File.Status="rollback_failed";installedFile.File.Error=rollback.Message;}}if(workspace!=null)try{WriteJournal(workspace,result);}catch{}}finally{Gate.Release();}return result;}
/// <summary>
/// Splits on both slash kinds and rejects empty, "." or ".." segments, names ending in a dot or
/// space, invalid characters and the workspace prefix. For example, "bin/app.dll" becomes
/// "bin\app.dll" and "bin/../x" throws.
/// </summary>
static string ValidateRelativePath(string path){if(string.IsNullOrWhiteSpace(path)||Path.IsPathRooted(path)||path.Contains(':'))throw new InvalidOperationException("Manifest paths must be relative file paths.");var parts=path.Replace('/','\\').Split('\\');if(parts.Any(p=>p.Length==0||p=="."||p==".."||p.EndsWith('.')||p.EndsWith(' ')||p.IndexOfAny(Path.GetInvalidFileNameChars())>=0||p.StartsWith(".sv-deployment-",StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException("Manifest contains an unsafe path.");return Path.Combine(parts);}
/// <summary>
/// Walks the path upward through each parent, so "C:\app\x.dll" checks x.dll, C:\app and C:\. Parts
/// that do not exist yet are skipped, which lets new files and folders pass.
/// </summary>
static void EnsureNoLinks(string path){for(string? p=path;!string.IsNullOrEmpty(p);p=Path.GetDirectoryName(p))try{if((File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("Deployment through reparse points is not supported.");}catch(FileNotFoundException){}catch(DirectoryNotFoundException){}}
/// <summary>
/// Requires exactly 64 hex characters, so null or a 63-character value fails.
/// </summary>
static bool ValidHash(string? value)=>value?.Length==64&&value.All(Uri.IsHexDigit);
/// <summary>
/// Returns uppercase hex, so callers compare it case-insensitively.
/// </summary>
static string Hash(string path){using var stream=File.OpenRead(path);return Convert.ToHexString(SHA256.HashData(stream));}
/// <summary>
/// With "absent" the target must not exist; otherwise it must exist and match the hash. A directory
/// at the path always fails.
/// </summary>
static void CheckCurrent(string target,string? expected){if(Directory.Exists(target))throw new InvalidOperationException("Manifest file path points to a directory.");if(expected=="absent"?File.Exists(target):!File.Exists(target)||!Hash(target).Equals(expected,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Current-file precondition failed for "+target+".");}
/// <summary>
/// Writes result.json.tmp, flushes it to disk, then moves it over result.json, so the journal is
/// replaced only after a full write.
/// </summary>
static void WriteJournal(string workspace,AiShellDeploymentResult result){var journal=Path.Combine(workspace,"result.json");using(var stream=new FileStream(journal+".tmp",FileMode.Create,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(stream,result,new JsonSerializerOptions(JsonSerializerDefaults.Web){WriteIndented=true});stream.Flush(true);}File.Move(journal+".tmp",journal,true);}
}
