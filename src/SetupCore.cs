/*
 * Stages, verifies and commits a launcher installation into a checked folder, and later removes
 * only what its JSON receipt records. Install resolves and re-checks the target and validates the
 * manifest. It then copies every payload entry into a GUID-named transaction folder while hashing
 * it, and moves the staged files into place, logging each overwritten file with its backup so a
 * failure can restore them in reverse order. The receipt written last lists the owned files, the
 * uninstaller, the shortcuts and their hashes. ReadReceipt, Uninstall and DeleteDownload act only
 * on that record and delete a file only while its hash still matches. The path helpers keep every
 * path inside its folder and away from reparse points.
 */
using System.Diagnostics; using System.Security.Cryptography; using System.Text.Json; using System.Text.RegularExpressions;
namespace CelestialSetup{public static class SetupCore{public const string Product="Celestial",RegistryProduct="Celestial",ReceiptName="Celestial-Install.json",SetupName="Celestial Setup.exe",UninstallName="Uninstall Celestial.exe",SetupTitle="Celestial Setup",SetupMutexName=@"Local\Celestial.Setup",SetupLogName="Celestial-Setup.log",SetupWorkPrefix="Celestial-Setup-",UninstallWorkPrefix="Celestial-Uninstall-",LauncherShortcutName="Celestial.lnk",UninstallShortcutName="Uninstall Celestial.lnk",LauncherName="Celestial Launcher.exe",SumsName="SHA256SUMS.txt",RetiredConnectionName="connection.json";static readonly Regex Reserved=new("^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\\..*)?$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);static readonly JsonSerializerOptions Json=new(){WriteIndented=true};const long HeadroomBytes=1L<<28;
/// <summary>
/// Full makes a path absolute and drops any trailing separator, so "C:\Games\" and "C:\Games"
/// compare equal in Same, which ignores case as Windows paths do.
/// </summary>
public static string Full(string path)=>Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));internal static bool Same(string a,string b)=>string.Equals(Full(a),Full(b),StringComparison.OrdinalIgnoreCase);
/// <summary>
/// Appending the separator stops a sibling such as C:\Games2 from counting as inside C:\Games. A
/// path equal to the parent is not inside it.
/// </summary>
internal static bool Inside(string parent,string child)=>Full(child).StartsWith(Full(parent)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
/// <summary>
/// Manifest names use forward slashes only. Backslashes, a leading slash, colons, wildcard and pipe
/// characters, control characters, empty names and names over 200 characters all fail with the same
/// message.
/// </summary>
public static void ValidateName(string name){if(name.Length>200||name.Length==0||name.StartsWith('/')||name.Contains('\\')||name.IndexOfAny([':','*','?','"','<','>','|'])>=0||name.Any(char.IsControl))throw new InvalidDataException("The setup file list contains an unsafe name.");
// Each segment is checked on its own. "a//b", "./x" and "../x" fail here, as do segments ending in
// a space or dot and device names with or without an extension, such as "nul.txt" or "COM1".
foreach(string part in name.Split('/')){if(part is ""or"."or"..")throw new InvalidDataException("The setup file list contains an unsafe name.");if(part.EndsWith(' ')||part.EndsWith('.')||Reserved.IsMatch(part))throw new InvalidDataException("The setup file list contains an unsafe name.");}}
/// <summary>
/// Name validation runs first, and then the combined full path is checked again with Inside. For
/// example, Child(@"C:\G","bin/a.dll") returns C:\G\bin\a.dll.
/// </summary>
public static string Child(string parent,string name){ValidateName(name);string path=Path.GetFullPath(Path.Combine(parent,name.Replace('/',Path.DirectorySeparatorChar)));if(!Inside(parent,path))throw new InvalidDataException("A setup file escaped its folder.");return path;}
static bool IsLink(FileSystemInfo info)=>(info.Attributes&FileAttributes.ReparsePoint)!=0;
/// <summary>
/// The free-space check asks for three times the payload plus uninstaller, plus HeadroomBytes
/// (1&lt;&lt;28 = 268,435,456 bytes). For 100 MB of files and a 2 MB uninstaller, that is 306 MB
/// plus the headroom.
/// </summary>
public static long TotalBytes(IEnumerable<ManifestEntry> files)=>files.Sum(f=>f.Bytes);public static long RequiredBytes(IEnumerable<ManifestEntry> files,long setupExeBytes)=>(TotalBytes(files)+setupExeBytes)*3+HeadroomBytes;
public static string DefaultTarget()=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","Celestial");
/// <summary>
/// Walks from the full path up to the drive root and tests only the parts that already exist. A
/// folder not yet created therefore passes, while a junction anywhere above it throws.
/// </summary>
public static void RejectLinkedPath(string path){for(string? cur=Full(path);cur!=null;cur=Path.GetDirectoryName(cur))if(Directory.Exists(cur)||File.Exists(cur))if((File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("A folder or file in this path is a link. Choose a regular folder.");}
/// <summary>
/// True when any path segment is one of the listed save or account folder names, ignoring case.
/// ValidateManifest refuses such entries, so Setup never writes a file into player data.
/// </summary>
static bool PlayerData(string name)=>name.Split('/').Any(p=>new[]{"client-data","saves","save","savedata","accounts","storage","userdata"}.Contains(p,StringComparer.OrdinalIgnoreCase));
/// <summary>
/// Beyond the per-name rules, this rejects duplicates that differ only by case, negative sizes, and
/// hashes that are not 64 hex digits. It also rejects names that collide with the receipt or
/// uninstaller Setup writes itself. ReadReceipt runs the same checks on a stored file list.
/// </summary>
internal static void ValidateManifest(IEnumerable<ManifestEntry> entries){var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var e in entries){ValidateName(e.Name);if(!names.Add(e.Name)||e.Bytes<0||!Regex.IsMatch(e.Sha256,"^[0-9a-fA-F]{64}$")||e.Name.Equals(ReceiptName,StringComparison.OrdinalIgnoreCase)||e.Name.Equals(UninstallName,StringComparison.OrdinalIgnoreCase)||PlayerData(e.Name))throw new InvalidDataException("The setup file list contains a reserved, duplicate or invalid entry: "+e.Name);}}
static bool Retired(string name)=>name.Equals(RetiredConnectionName,StringComparison.OrdinalIgnoreCase);
/// <summary>
/// A payload that still lists the retired connection file is refused outright rather than
/// installed.
/// </summary>
public static void RejectRetiredEntries(IEnumerable<ManifestEntry> entries){if(entries.Any(e=>Retired(e.Name)))throw new InvalidDataException("This setup still contains "+RetiredConnectionName+", which this release no longer uses. Download Setup again.");}
/// <summary>
/// Special folders that resolve to an empty string on this machine are skipped, and Downloads is
/// built from the profile path. Candidate refuses all of these as install targets, and
/// DeleteDownload will not remove them even when empty.
/// </summary>
static IEnumerable<string> Protected(){foreach(var f in new[]{Environment.SpecialFolder.Windows,Environment.SpecialFolder.System,Environment.SpecialFolder.ProgramFiles,Environment.SpecialFolder.ProgramFilesX86,Environment.SpecialFolder.UserProfile,Environment.SpecialFolder.DesktopDirectory,Environment.SpecialFolder.MyDocuments,Environment.SpecialFolder.MyPictures,Environment.SpecialFolder.MyMusic,Environment.SpecialFolder.MyVideos,Environment.SpecialFolder.ApplicationData,Environment.SpecialFolder.LocalApplicationData,Environment.SpecialFolder.CommonApplicationData,Environment.SpecialFolder.Programs}){string p=Environment.GetFolderPath(f);if(p.Length>0)yield return p;}yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Downloads");}
/// <summary>
/// Returns false with a user-facing message in problem, or true with the final folder in target.
/// Surrounding spaces and double quotes are stripped first.
/// </summary>
public static bool ResolveTarget(string? chosen,IPayload payload,out string target,out string? problem){target="";problem=null;chosen=(chosen??"").Trim().Trim('"');
if(chosen.Length==0){problem="Pick a folder to install Celestial in.";return false;}string resolved;try{resolved=Full(chosen);}catch{problem="That doesn't look like a valid folder path.";return false;}
// IsPathRooted is checked on the raw input because GetFullPath alone would anchor a relative path
// to the current directory. A resolved path starting with two backslashes is a network share and
// is refused.
if(!Path.IsPathRooted(chosen)||resolved.StartsWith(@"\\",StringComparison.Ordinal)){problem=@"Choose a folder on a local drive, for example C:\Games\Celestial.";return false;}
// The chosen folder cannot be the drive root itself.
string root=Path.GetPathRoot(resolved)??"";if(Same(resolved,root)){problem="Pick a folder, not a whole drive.";return false;}
// Fixed, removable, RAM and unknown drives pass. If DriveInfo throws, the drive counts as
// unavailable.
try{DriveType d=new DriveInfo(root).DriveType;if(d is DriveType.NoRootDirectory or DriveType.Network or DriveType.CDRom){problem="Pick a folder on a local drive that isn't read-only.";return false;}}catch{problem="That drive isn't available.";return false;}
problem=Candidate(resolved,payload);if(problem!=null)return false;
// The chosen folder is used as is when it is absent or empty, or already holds a receipt, which
// makes the run an update.
if(!Directory.Exists(resolved)||IsEmpty(resolved)||HasReceipt(resolved)){target=resolved;return true;}
// Otherwise a Celestial subfolder gets the same checks. Picking a non-empty C:\Games yields
// C:\Games\Celestial if that folder is new, empty or already installed.
string nested=Path.Combine(resolved,"Celestial");problem=Candidate(nested,payload);if(problem!=null)return false;
if(!Directory.Exists(nested)||IsEmpty(nested)||HasReceipt(nested)){target=nested;return true;}
problem="That folder already has other files in it. Pick an empty or new folder.";return false;}
static bool IsEmpty(string dir)=>!Directory.EnumerateFileSystemEntries(dir).Any();static bool HasReceipt(string dir)=>File.Exists(Path.Combine(dir,ReceiptName));
/// <summary>
/// ResolveTarget runs again and must return the same folder, so a target that would be redirected
/// to a nested folder fails here instead of silently moving. An existing receipt makes this an
/// update, and an automatic update requires one. Any process running from the folder blocks the
/// run.
/// </summary>
public static InstallReceipt Install(InstallRequest request,IShell shell,Action<long,long,string>? progress,CancellationToken cancel){var payload=request.Payload;string target=Full(request.Target);if(!ResolveTarget(target,payload,out var normalized,out var problem)||!Same(normalized,target))throw new InvalidOperationException(problem??"Unsafe install folder.");var manifest=payload.Entries;ValidateManifest(manifest);RejectRetiredEntries(manifest);InstallReceipt? existing=HasReceipt(target)?ReadReceipt(target):null;if(request.AutomaticUpdate&&existing==null)throw new InvalidDataException("An automatic update requires the existing Celestial installation.");string? running=RunningProblem(target,request.AutomaticUpdate);if(running!=null)throw new InvalidOperationException(running);
// Only one registered installation is allowed. Free space is measured on the target's drive.
string? owner=shell.RegisteredInstallDir();if(!string.IsNullOrEmpty(owner)&&!Same(owner,target))throw new InvalidOperationException("Celestial is already installed in "+owner+". Update that folder, or uninstall it before choosing a different folder.");long selfBytes=payload.UninstallerBytes;if(new DriveInfo(Path.GetPathRoot(target)!).AvailableFreeSpace<RequiredBytes(manifest,selfBytes))throw new IOException("There isn't enough free space to install and safely keep an update backup.");
// These hold the rollback state. created lists folders this run made. changed pairs each committed
// path with its backup, or null when nothing was there. shortcutBackups holds each rewritten
// shortcut's old bytes, or null. registered marks that the receipt was committed. The transaction
// folder sits inside the target, so its moves stay on one volume.
var created=new List<string>();var changed=new List<(string Target,string?Backup)>();var shortcutBackups=new Dictionary<string,byte[]?>(StringComparer.OrdinalIgnoreCase);var shortcuts=new List<string>();var preserved=new List<string>();var registered=false;var completed=false;string transaction=Path.Combine(target,".celestial-setup-"+Guid.NewGuid().ToString("N"));
// Pushes each missing ancestor while walking up, then creates them from the top down and records
// each one. The finally block can therefore remove exactly these folders, deepest first, if they
// end up empty.
void EnsureDir(string dir){RejectLinkedPath(dir);var missing=new Stack<string>();for(string? cur=dir;cur!=null&&!Directory.Exists(cur);cur=Path.GetDirectoryName(cur))missing.Push(cur);foreach(string d in missing){Directory.CreateDirectory(d);created.Add(d);}}
// An existing destination moves to backup\n, where n is its index in changed, so the third
// replaced file goes to backup\2. The pair is recorded before the staged file moves in, so a
// failure on that move still restores the backup.
void Replace(string staged,string destination){RejectLinkedPath(destination);EnsureDir(Path.GetDirectoryName(destination)!);string? backup=null;if(File.Exists(destination)){backup=Path.Combine(transaction,"backup",changed.Count.ToString());Directory.CreateDirectory(Path.GetDirectoryName(backup)!);File.Move(destination,backup);}changed.Add((destination,backup));File.Move(staged,destination);}
// An existing shortcut is kept and marked preserved when it lacks a recorded hash or differs from
// it, and also does not point at the same executable, arguments and folder. Otherwise its old
// bytes are saved for rollback before the shell rewrites it.
void Shortcut(string path,string executable,string args,string description){RejectLinkedPath(path);if(File.Exists(path)&&(existing==null||!existing.ShortcutHashes.TryGetValue(path,out string? previousHash)||HashFile(path)!=previousHash)&&!shell.ShortcutMatches(path,executable,args,target)){preserved.Add(path);return;}shortcutBackups[path]=File.Exists(path)?File.ReadAllBytes(path):null;shell.CreateShortcut(path,executable,args,target,description,Path.Combine(target,LauncherName));shortcuts.Add(path);}
// Staging pass: nothing in the target changes yet. A file on disk that the old receipt doesn't own
// stops the install. A .json, .ini or .cfg whose hash differs from the old receipt is treated as
// user-edited and kept. It is recorded with its current hash on automatic updates or its old entry
// otherwise, and its bytes still advance progress.
long done=0;long total=TotalBytes(manifest)+selfBytes;var oldFiles=(existing?.Files??[]).ToDictionary(e=>e.Name,StringComparer.OrdinalIgnoreCase);try{EnsureDir(transaction);var approved=new List<ManifestEntry>();foreach(var entry in manifest){cancel.ThrowIfCancellationRequested();string final=Child(target,entry.Name);RejectLinkedPath(final);if(File.Exists(final)&&!oldFiles.ContainsKey(entry.Name))throw new IOException("Setup will not replace an unrecognised file: "+entry.Name);if(File.Exists(final)&&oldFiles.TryGetValue(entry.Name,out var previous)&&new[]{".json",".ini",".cfg"}.Contains(Path.GetExtension(final),StringComparer.OrdinalIgnoreCase)&&!string.Equals(HashFile(final),previous.Sha256,StringComparison.OrdinalIgnoreCase)){approved.Add(request.AutomaticUpdate?DescribeFile(entry.Name,final):oldFiles[entry.Name]);progress?.Invoke(done+=entry.Bytes,total,entry.Name);continue;}string staged=Child(Path.Combine(transaction,"new"),entry.Name);Directory.CreateDirectory(Path.GetDirectoryName(staged)!);CopyVerified(payload,entry,staged,cancel,n=>progress?.Invoke(done+=n,total,entry.Name));approved.Add(entry);}
// The uninstaller's hash and size come from the written file, not the manifest. On automatic
// updates the running check repeats after staging, to catch the game or launcher starting during
// the copy.
string uninstaller=Path.Combine(transaction,UninstallName);payload.WriteUninstaller(uninstaller);var uninstallerEntry=new ManifestEntry(UninstallName,HashFile(uninstaller),new FileInfo(uninstaller).Length);progress?.Invoke(done+=selfBytes,total,UninstallName);cancel.ThrowIfCancellationRequested();if(request.AutomaticUpdate){string? waitingProblem=RunningProblem(target,true);if(waitingProblem!=null)throw new InvalidOperationException(waitingProblem);}
// Commit pass: only staged entries move in, so kept configuration files have no staged copy and
// are skipped.
foreach(var entry in manifest){string staged=Child(Path.Combine(transaction,"new"),entry.Name);if(!File.Exists(staged))continue;Replace(staged,Child(target,entry.Name));}
// A connection.json from any version of Celestial must never survive correction or update.
string retired=Child(target,RetiredConnectionName);if(File.Exists(retired)){string retiredBackup=Path.Combine(transaction,"backup",changed.Count.ToString());Directory.CreateDirectory(Path.GetDirectoryName(retiredBackup)!);try{File.Move(retired,retiredBackup);changed.Add((retired,retiredBackup));}catch(Exception e)when(e is IOException or UnauthorizedAccessException){}}
// An uninstaller on disk that the old receipt doesn't own stops the install before it is
// overwritten. Shortcuts are made only after all files are in place, pointing at the final
// launcher and uninstaller.
string finalUninstaller=Path.Combine(target,UninstallName);if(File.Exists(finalUninstaller)&&existing?.Uninstaller==null)throw new IOException("An unrecognised uninstaller already exists in this folder.");Replace(uninstaller,finalUninstaller);string launcherExe=Path.Combine(target,LauncherName);if(request.StartMenuShortcuts){string group=Path.Combine(shell.StartMenuProgramsDir,"Celestial");Shortcut(Path.Combine(group,LauncherShortcutName),launcherExe,"","Celestial");Shortcut(Path.Combine(group,UninstallShortcutName),finalUninstaller,"--uninstall","Uninstall Celestial");}if(request.DesktopShortcut)Shortcut(Path.Combine(shell.DesktopDir,LauncherShortcutName),launcherExe,"","Celestial");
// Shortcuts from the old receipt stay listed unless preserved this time. Hashes are dropped for
// preserved shortcuts and refreshed for those just written, so Uninstall deletes only shortcuts
// that still match.
foreach(var old in existing?.Shortcuts??[])if(!preserved.Contains(old,StringComparer.OrdinalIgnoreCase)&&!shortcuts.Contains(old,StringComparer.OrdinalIgnoreCase))shortcuts.Add(old);var shortcutHashes=new Dictionary<string,string>(existing?.ShortcutHashes??new(),StringComparer.OrdinalIgnoreCase);foreach(string skipped in preserved)shortcutHashes.Remove(skipped);foreach(string shortcut in shortcutBackups.Keys)shortcutHashes[shortcut]=HashFile(shortcut);
// An update must never turn a previously managed file into an unmanaged leftover on its next removal.
// A replaced connection.json is deliberately not retained.
foreach(var old in existing?.Files??[])if(!Retired(old.Name)&&!approved.Any(e=>e.Name.Equals(old.Name,StringComparison.OrdinalIgnoreCase)))approved.Add(old);
// SourceDir and DownloadFiles let DownloadTarget find the setup download at removal time.
// ConnectionPreserved is always false here.
var receipt=new InstallReceipt{Product=Product,Build=request.Build,InstallDir=target,SourceDir=payload.Location,DownloadFiles=payload.DownloadFiles,InstalledUtc=DateTime.UtcNow.ToString("o"),Files=approved,Uninstaller=uninstallerEntry,Shortcuts=shortcuts,ShortcutHashes=shortcutHashes,PreservedShortcuts=preserved,ConnectionPreserved=false};
// The receipt goes through Replace, so a rollback also restores the previous receipt. registered
// is set before registration, so the catch restores or removes the uninstall entry even if
// RegisterUninstall throws.
string receiptStage=Path.Combine(transaction,ReceiptName);File.WriteAllText(receiptStage,JsonSerializer.Serialize(receipt,Json));Replace(receiptStage,Path.Combine(target,ReceiptName));registered=true;
shell.RegisterUninstall(target,"\""+finalUninstaller+"\" --uninstall",launcherExe,request.Build,total);
// For automatic updates, the committed receipt is read back and every file in this manifest is
// rehashed, kept configuration files included. Files listed only in the old receipt are left out.
if(request.AutomaticUpdate)VerifyCommittedInstall(target,request.Build,approved.Where(e=>manifest.Any(m=>m.Name.Equals(e.Name,StringComparison.OrdinalIgnoreCase))));
// The catch also sets completed after rolling back. The transaction folder, with its backups,
// survives only if the rollback itself throws.
completed=true;return receipt;}
catch{for(int i=changed.Count-1;i>=0;i--){var item=changed[i];if(File.Exists(item.Target))File.Delete(item.Target);if(item.Backup!=null&&File.Exists(item.Backup))File.Move(item.Backup,item.Target);}foreach(var b in shortcutBackups){if(b.Value==null)TryDelete(b.Key);else File.WriteAllBytes(b.Key,b.Value);}if(registered){if(existing==null)shell.UnregisterUninstall();else shell.RegisterUninstall(target,"\""+Path.Combine(target,UninstallName)+"\" --uninstall",Path.Combine(target,LauncherName),existing.Build,TotalBytes(existing.Files));}completed=true;throw;}
finally{if(completed&&Directory.Exists(transaction))DeleteTree(transaction);foreach(var d in created.AsEnumerable().Reverse()){try{if(Directory.Exists(d)&&IsEmpty(d))Directory.Delete(d);}catch{}}try{string menu=Path.Combine(shell.StartMenuProgramsDir,"Celestial");if(shortcutBackups.Keys.Any(p=>Inside(menu,p))&&Directory.Exists(menu)&&IsEmpty(menu))Directory.Delete(menu);}catch{}}}
// Verify the bytes that were actually committed instead of trusting the staging step alone.
internal static ManifestEntry DescribeFile(string name,string path){RejectLinkedPath(path);using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);return new(name,Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(),stream.Length);}
/// <summary>
/// The receipt must name the expected build and an uninstaller record, or nothing more is checked.
/// </summary>
internal static InstallReceipt VerifyCommittedInstall(string target,string build,IEnumerable<ManifestEntry> expected)
{var committed=ReadReceipt(target);if(!string.Equals(committed.Build,build,StringComparison.Ordinal)||committed.Uninstaller==null)throw new InvalidDataException("The launcher update did not finish its installation record. Try Setup again.");
// Each expected entry must match its receipt record by size and hash, with hex compared ignoring
// case, and then the file on disk must match as well. The uninstaller is looked up in its own
// receipt field rather than the file list.
foreach(var entry in expected.Append(committed.Uninstaller)){var recorded=entry.Name==UninstallName?committed.Uninstaller:committed.Files.SingleOrDefault(e=>e.Name.Equals(entry.Name,StringComparison.OrdinalIgnoreCase));if(recorded==null||recorded.Bytes!=entry.Bytes||!recorded.Sha256.Equals(entry.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The launcher update's file record could not be verified.");var actual=DescribeFile(entry.Name,Child(target,entry.Name));if(actual.Bytes!=entry.Bytes||!actual.Sha256.Equals(entry.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The launcher update could not verify "+entry.Name+". Try Setup again.");}
return committed;}
/// <summary>
/// Streams 1 MiB blocks into dst plus ".celestial-new", hashing and reporting each block's size as
/// it writes. The file is renamed over dst only when the uppercase hex result matches the manifest
/// hash. The finally block removes the temporary file, which is already gone after a successful
/// move.
/// </summary>
static void CopyVerified(IPayload payload,ManifestEntry entry,string dst,CancellationToken cancel,Action<long> progress){string tmp=dst+".celestial-new";try{using(Stream src=payload.Open(entry)){using var output=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None,1<<20,FileOptions.SequentialScan);using var sha=SHA256.Create();byte[] buf=new byte[1<<20];int n;while((n=src.Read(buf,0,buf.Length))>0){cancel.ThrowIfCancellationRequested();sha.TransformBlock(buf,0,n,null,0);output.Write(buf,0,n);progress(n);}sha.TransformFinalBlock([],0,0);if(!string.Equals(Convert.ToHexString(sha.Hash!),entry.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("One of the setup files is damaged ("+entry.Name+"). Download Setup again.");}File.Move(tmp,dst,true);}finally{TryDelete(tmp);}}
/// <summary>
/// Receipts over 4&lt;&lt;20 bytes (4 MiB) are refused before parsing, as is any receipt naming
/// another product or another folder. A receipt copied from elsewhere therefore cannot direct
/// deletions here. Stored files and the uninstaller record get manifest-style checks.
/// </summary>
public static InstallReceipt ReadReceipt(string dir){RejectLinkedPath(dir);string file=Path.Combine(dir,ReceiptName);RejectLinkedPath(file);if(!File.Exists(file)||new FileInfo(file).Length>4<<20)throw new InvalidDataException("No Celestial installation was found in "+dir+".");InstallReceipt? r;try{r=JsonSerializer.Deserialize<InstallReceipt>(File.ReadAllText(file));}catch(JsonException){throw new InvalidDataException("The installation record is damaged.");}if(r==null||r.Product!=Product||!Same(r.InstallDir,dir))throw new InvalidDataException("This folder is not a Celestial installation that Setup created, so nothing was removed.");ValidateManifest(r.Files);if(r.Uninstaller!=null&&(r.Uninstaller.Name!=UninstallName||!Regex.IsMatch(r.Uninstaller.Sha256,"^[0-9a-fA-F]{64}$")))throw new InvalidDataException("The uninstaller ownership record is damaged.");return r;}
/// <summary>
/// With requireGameClosed, either listed game process name returns a message first. Otherwise any
/// process whose main module lies in dir blocks, except this process and the uninstaller. Processes
/// whose module can't be read throw, are skipped, and are disposed.
/// </summary>
public static string? RunningProblem(string dir,bool requireGameClosed=false){foreach(var p in Process.GetProcesses()){try{if(requireGameClosed&&!p.HasExited&&(p.ProcessName.Equals("NBA2K21",StringComparison.OrdinalIgnoreCase)||p.ProcessName.Equals("CelestialGameClient",StringComparison.OrdinalIgnoreCase)))return "Close NBA2K21 and wait for its game session to finish before updating Celestial.";string? module=p.MainModule?.FileName;if(module!=null&&Inside(dir,module)&&p.Id!=Environment.ProcessId&&!Path.GetFileName(module).Equals(UninstallName,StringComparison.OrdinalIgnoreCase))return "Celestial is still running ("+p.ProcessName+"). Close the launcher and the game, then try again.";}catch{}finally{p.Dispose();}}return null;}
/// <summary>
/// Returns null when the recorded source folder is gone, is the install folder, or contains or sits
/// inside it. With one recorded download file present, the result is that file's path. With several
/// present, it is the folder.
/// </summary>
public static string? DownloadTarget(InstallReceipt receipt){string? source=receipt.SourceDir;if(string.IsNullOrEmpty(source)||!Directory.Exists(source)||Same(source,receipt.InstallDir)||Inside(receipt.InstallDir,source)||Inside(source,receipt.InstallDir))return null;var known=receipt.DownloadFiles.Where(f=>File.Exists(Child(source,f.Name))).ToList();return known.Count==0?null:known.Count==1?Child(source,known[0].Name):Full(source);}
/// <summary>
/// Each step runs through Step, which logs its text and turns any exception into an entry in left.
/// One failed file doesn't stop the rest, and the returned list holds what couldn't be removed.
/// </summary>
public static List<string> Uninstall(string dir,bool deleteDownload,IShell shell,Action<string>? log,string? keepFile=null){dir=Full(dir);var receipt=ReadReceipt(dir);string? running=RunningProblem(dir);if(running!=null)throw new InvalidOperationException(running);var left=new List<string>();void Step(string text,Action action){log?.Invoke(text);try{action();}catch(Exception e){left.Add(text+": "+e.Message);}}
// Only shortcuts at the three default locations are deleted, and only when the receipt holds a
// hash that the file still matches. A shortcut the user changed survives.
Step("Removing shortcuts",()=>{string[] owned={Path.Combine(shell.DesktopDir,LauncherShortcutName),Path.Combine(shell.StartMenuProgramsDir,"Celestial",LauncherShortcutName),Path.Combine(shell.StartMenuProgramsDir,"Celestial",UninstallShortcutName)};foreach(string lnk in receipt.Shortcuts){if(owned.Any(p=>Same(p,lnk))&&receipt.ShortcutHashes.TryGetValue(lnk,out string? hash)){RejectLinkedPath(lnk);if(File.Exists(lnk)&&HashFile(lnk)==hash)DeleteFileRetry(lnk);}}
string menu=Path.Combine(shell.StartMenuProgramsDir,"Celestial");if(receipt.Shortcuts.Any(p=>Inside(menu,p))&&Directory.Exists(menu)&&IsEmpty(menu))Directory.Delete(menu);});
// Runs only when asked and when DownloadTarget finds recorded files. keepFile spares one path,
// such as the running executable.
if(deleteDownload&&DownloadTarget(receipt)!=null)Step("Removing the downloaded setup files",()=>DeleteDownload(receipt,receipt.SourceDir!,keepFile));
var directories=new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
// The retired connection file is removed whatever its contents. Errors are ignored and never reach
// left.
try{string legacyConnection=Child(dir,RetiredConnectionName);RejectLinkedPath(dir);if(File.Exists(legacyConnection))DeleteFileRetry(legacyConnection);}catch(Exception e)when(e is IOException or UnauthorizedAccessException or InvalidDataException){}
// A file is deleted only while its hash equals the record, so edited files stay. Parent folders
// are collected even for skipped files so they can be tried later.
foreach(var owned in receipt.Files.Concat(receipt.Uninstaller==null?[]:[receipt.Uninstaller]))Step("Removing "+owned.Name,()=>{if(Retired(owned.Name))return;string path=Child(dir,owned.Name);RejectLinkedPath(path);if(File.Exists(path)&&string.Equals(HashFile(path),owned.Sha256,StringComparison.OrdinalIgnoreCase))DeleteFileRetry(path);for(string? parent=Path.GetDirectoryName(path);parent!=null&&Inside(dir,parent);parent=Path.GetDirectoryName(parent))directories.Add(parent);} );
// Registration and receipt go only when every earlier step succeeded, so a partial uninstall keeps
// its receipt for a retry. The registration is cleared only if it points to this folder.
if(left.Count==0)Step("Removing app registration",()=>{string? installed=shell.RegisteredInstallDir();if(installed!=null&&Same(installed,dir))shell.UnregisterUninstall();});
if(left.Count==0)Step("Removing installation record",()=>DeleteFileRetry(Path.Combine(dir,ReceiptName)));
// Longest paths come first, so subfolders are emptied before their parents. Non-empty folders
// stay.
foreach(var d in directories.OrderByDescending(d=>d.Length))try{if(Directory.Exists(d)&&IsEmpty(d))Directory.Delete(d);}catch{}try{if(Directory.Exists(dir)&&IsEmpty(dir))Directory.Delete(dir);}catch{}
return left;}
/// <summary>
/// Skips missing files, links, keepFile, records without a 64-character hash, and files whose
/// current hash differs from the record.
/// </summary>
static void DeleteDownload(InstallReceipt receipt,string download,string? keepFile){download=Full(download);var dirs=new SortedSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var owned in receipt.DownloadFiles){string path=Child(download,owned.Name);RejectLinkedPath(path);var info=new FileInfo(path);if(!info.Exists||IsLink(info)||keepFile!=null&&Same(keepFile,path)||owned.Sha256.Length!=64||!string.Equals(HashFile(path),owned.Sha256,StringComparison.OrdinalIgnoreCase))continue;DeleteFileRetry(path);for(string? parent=Path.GetDirectoryName(path);parent!=null&&Inside(download,parent);parent=Path.GetDirectoryName(parent))dirs.Add(parent);}
// A parent sorts before its own subfolders, so the reversed set visits the deepest folders first.
foreach(var d in dirs.Reverse())try{if(Directory.Exists(d)&&IsEmpty(d))Directory.Delete(d);}catch{}
// The download folder goes only when empty, and never when it is a drive root or a protected
// folder.
try{if(Directory.Exists(download)&&IsEmpty(download)&&!Same(download,Path.GetPathRoot(download)!)&&!Protected().Any(p=>Same(p,download)))Directory.Delete(download);}catch{}}
/// <summary>
/// Lowercase hex SHA-256, the same form DescribeFile produces.
/// </summary>
public static string HashFile(string path){using var stream=File.OpenRead(path);return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();}
// The helper waits for this process to exit before deleting. Only a GUID-named folder with the expected prefix directly in the temp root is removed.
public static void CleanTemporaryDirectory(string directory,string prefix){string full=Full(directory),temp=Full(Path.GetTempPath()),name=Path.GetFileName(full);if(!Same(Path.GetDirectoryName(full)!,temp)||!name.StartsWith(prefix,StringComparison.Ordinal)||!Guid.TryParseExact(name[prefix.Length..],"N",out _))return;RejectLinkedPath(full);string command="Wait-Process -Id "+Environment.ProcessId+" -ErrorAction SilentlyContinue; Start-Sleep -Milliseconds 1000; Remove-Item -LiteralPath '"+full.Replace("'","''")+"' -Recurse -Force -ErrorAction SilentlyContinue";string encoded=Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(command));try{Process.Start(new ProcessStartInfo("powershell.exe","-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand "+encoded){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=Environment.SystemDirectory});}catch{}}
/// <summary>
/// Clears the read-only attribute before deleting, and ignores every failure.
/// </summary>
static void TryDelete(string file){try{if(File.Exists(file)){File.SetAttributes(file,FileAttributes.Normal);File.Delete(file);}}catch{}}
/// <summary>
/// Retries I/O and access errors 20 times, 250 ms apart, which totals 5 seconds of waiting. The
/// 21st failure propagates.
/// </summary>
static void Retry(Action action){for(int i=0;;i++){try{action();return;}catch(Exception e)when((e is IOException or UnauthorizedAccessException)&&i<20){System.Threading.Thread.Sleep(250);}}}
static void DeleteFileRetry(string file){Retry(()=>{if(File.Exists(file)){File.SetAttributes(file,FileAttributes.Normal);File.Delete(file);}});}
/// <summary>
/// Linked folders are removed as entries without entering them, so their targets' contents stay.
/// Real folders are emptied recursively and then deleted non-recursively.
/// </summary>
public static void DeleteTree(string path){var info=new DirectoryInfo(path);if(!info.Exists)return;if(IsLink(info)){Retry(()=>info.Delete());return;}foreach(var item in info.EnumerateFileSystemInfos()){if(item is DirectoryInfo d)if(IsLink(d))Retry(()=>d.Delete());else DeleteTree(d.FullName);else DeleteFileRetry(item.FullName);}Retry(()=>{if(Directory.Exists(path))Directory.Delete(path,false);});}
/// <summary>
/// Returns the first problem found, in this order: a protected folder, a folder the payload reports
/// as a conflict, a link in the path. Returns null when none apply.
/// </summary>
static string? Candidate(string candidate,IPayload payload){if(Protected().Any(p=>Same(p,candidate)))return "That is one of your main Windows folders. Make a new folder for Celestial instead.";if(payload.Conflicts(candidate))return "That folder has your Setup file in it. Pick a different one.";try{RejectLinkedPath(candidate);}catch(InvalidDataException e){return e.Message;}return null;}
}}
