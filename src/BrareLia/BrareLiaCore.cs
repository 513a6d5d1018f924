/*
 * Updates a game client folder from a signed manifest. Run holds a lock file in the work folder,
 * rolls back any unfinished install with Recover, then fetches and verifies the RSA-signed
 * manifest and hashes local files to find those that differ. It downloads the differing files into
 * a cache named by SHA-256 and checks the licence against the executable that will end up
 * installed. Before installing, it copies every file it will replace into a per-run backup folder
 * and writes a journal. Files are then swapped in one at a time through temp files; on failure, or
 * on the next run, Recover uses the journal to restore previous contents.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions; using System.Web.Script.Serialization;
namespace BrareLia {
/// <summary>
/// Run passes the expected byte count as maximum and checks the written bytes afterwards with
/// Verify or Matches, so nothing Fetch writes is used unchecked.
/// </summary>
public interface ITransport{void Fetch(string relative,Stream output,long maximum);}
public static class Core {
  /// <summary>
  /// Shared by every serialise and deserialise call here; the 16 MiB length limit sits above the 12
  /// MiB cap Verify puts on raw manifest bytes.
  /// </summary>
  public static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=16*1024*1024,RecursionLimit=32};
  /// <summary>
  /// Provider type 24 is the enhanced RSA and AES provider, which supports SHA-256 signatures; the
  /// 3072 size is replaced by whatever key FromXmlString imports, and that key is not kept in a
  /// container.
  /// </summary>
  public static RSACryptoServiceProvider Rsa(){return new RSACryptoServiceProvider(3072,new CspParameters(24)){PersistKeyInCsp=false};}
  /// <summary>
  /// Produces uppercase hex with no separators, the same form Validate demands for sha256, so
  /// hashes can be compared as plain strings.
  /// </summary>
  public static string Hash(string path){using(var f=File.OpenRead(path))using(var h=SHA256.Create())return Hex(h.ComputeHash(f));}
  public static string Hex(byte[] bytes){return BitConverter.ToString(bytes).Replace("-","");}
  /// <summary>
  /// Counts bytes before writing, so output never receives more than maximum: with maximum 100, a
  /// first read of 4096 bytes throws before anything is written.
  /// </summary>
  public static void CopyLimited(Stream input,Stream output,long maximum){var b=new byte[128*1024];long t=0;int n;while((n=input.Read(b,0,b.Length))>0){t+=n;if(t>maximum)throw new Exception("Download excedeu o tamanho esperado.");output.Write(b,0,n);}}
  /// <summary>
  /// The trailing backslash stops C:\Game from matching C:\Game2\x; for root C:\Game and full
  /// C:\Game\Data\a.bmd the result is "Data/a.bmd".
  /// </summary>
  public static string Relative(string root,string full){root=Path.GetFullPath(root).TrimEnd('\\')+"\\";full=Path.GetFullPath(full);if(!full.StartsWith(root,StringComparison.OrdinalIgnoreCase))throw new Exception("Arquivo fora da pasta do cliente.");return full.Substring(root.Length).Replace('\\','/');}
  public static void ValidatePath(string path){
    // Only forward-slash relative names pass; the 220 cap leaves room for the root under
    // SafeTarget's 245-character limit.
    if(string.IsNullOrEmpty(path)||path.Length>220||path.Contains("\\")||path.Contains(":")||path.Contains("%")||Path.IsPathRooted(path))throw new Exception("Caminho de update invalido.");
    // Empty segments come from doubled, leading or trailing slashes. Trailing dots and spaces are
    // stripped by Windows. The reserved device names are refused with or without an extension, so
    // "Data/nul.txt" fails.
    var parts=path.Split('/');foreach(var p in parts){if(p.Length==0||p=="."||p==".."||p.EndsWith(".")||p.EndsWith(" ")||p.IndexOfAny(Path.GetInvalidFileNameChars())>=0||p.Any(c=>c<32)||Regex.IsMatch(p,"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)",RegexOptions.IgnoreCase))throw new Exception("Nome de arquivo de update invalido.");}
    // A single-segment path may only be main.exe, server.license or a .dll, so nothing else at the
    // root, including the default work folder, can be overwritten; deeper paths must start in
    // Data, Data2 or assets.
    if(parts.Length==1){if(!path.Equals("main.exe",StringComparison.OrdinalIgnoreCase)&&!path.Equals("server.license",StringComparison.OrdinalIgnoreCase)&&!path.EndsWith(".dll",StringComparison.OrdinalIgnoreCase))throw new Exception("Arquivo da raiz nao pode ser atualizado: "+path);}
    else if(!new[]{"Data","Data2","assets"}.Contains(parts[0],StringComparer.OrdinalIgnoreCase))throw new Exception("Pasta nao permitida: "+parts[0]);
    // Applies to every segment and to the final extension, so "Data/.private/x" and "assets/a.log"
    // are both refused.
    if(parts.Any(p=>p.StartsWith(".private",StringComparison.OrdinalIgnoreCase)||p.IndexOf("private-key",StringComparison.OrdinalIgnoreCase)>=0)||new[]{".bak",".dmp",".log",".tmp",".pdb",".zip",".7z",".rar"}.Contains(Path.GetExtension(path),StringComparer.OrdinalIgnoreCase))throw new Exception("Arquivo privado, temporario ou backup nao permitido.");
  }
  /// <summary>
  /// Resolving with GetFullPath and then requiring the root plus a separator as prefix catches any
  /// path that lands outside the client folder.
  /// </summary>
  public static string SafeTarget(string root,string relative){ValidatePath(relative);root=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);var target=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));if(!target.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("Caminho fora do cliente.");
    // Measured on the resolved path, so a deep root can fail here even though ValidatePath
    // accepted the 220-character relative part.
    if(target.Length>245)throw new Exception("O caminho do cliente e muito longo. Use uma pasta mais curta.");
    var probe=root;if((Directory.Exists(root)||File.Exists(root))&&(File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0)throw new Exception("Use a pasta fisica do cliente, sem juncao.");
    // Checks each existing prefix in turn, such as Data, then Data/Local, then Data/Local/x.bmd,
    // so a junction or symlink at any level stops the write; parts that do not exist yet are
    // skipped.
    foreach(var part in relative.Split('/')){probe=Path.Combine(probe,part);if((File.Exists(probe)||Directory.Exists(probe))&&(File.GetAttributes(probe)&FileAttributes.ReparsePoint)!=0)throw new Exception("Link encontrado no destino: "+relative);}return target;}
  /// <summary>
  /// Writes to a uniquely named temp file in the target's own folder, flushes it to disk, then
  /// replaces or moves it, so readers of the receipt or journal see either the old or the new
  /// content whole. The finally block only finds the temp file if the swap did not happen.
  /// </summary>
  public static void AtomicBytes(string path,byte[] bytes){Directory.CreateDirectory(Path.GetDirectoryName(path));var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var f=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(bytes,0,bytes.Length);f.Flush(true);}if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}finally{if(File.Exists(temp))File.Delete(temp);}}
  /// <summary>
  /// Same temp-and-swap scheme as AtomicBytes, plus a hash comparison of the temp copy against the
  /// source before it replaces the target.
  /// </summary>
  public static void AtomicCopy(string source,string target){Directory.CreateDirectory(Path.GetDirectoryName(target));var temp=target+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var input=File.OpenRead(source))using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){input.CopyTo(output);output.Flush(true);}if(Hash(temp)!=Hash(source))throw new Exception("Falha ao conferir copia temporaria.");if(File.Exists(target))File.Replace(temp,target,null);else File.Move(temp,target);}finally{if(File.Exists(temp))File.Delete(temp);}}
  /// <summary>
  /// The exact UTF-8 bytes that were signed are embedded as base64, so Verify checks those bytes
  /// without having to serialise the manifest again.
  /// </summary>
  public static byte[] Sign(Manifest manifest,string privateKey){Validate(manifest);var payload=Encoding.UTF8.GetBytes(Json.Serialize(manifest));using(var rsa=Rsa()){rsa.FromXmlString(privateKey);return Encoding.UTF8.GetBytes(Json.Serialize(new Envelope{payload=Convert.ToBase64String(payload),signature=Convert.ToBase64String(rsa.SignData(payload,"SHA256"))}));}}
  /// <summary>
  /// The order matters: size cap, then envelope shape, then signature over the decoded payload;
  /// only after the signature passes is the payload parsed as a Manifest and run through Validate.
  /// </summary>
  public static Manifest Verify(byte[] bytes,string publicKey){if(bytes.Length>12*1024*1024)throw new Exception("Indice de update muito grande.");var env=Json.Deserialize<Envelope>(Encoding.UTF8.GetString(bytes));if(env==null||env.payload==null||env.signature==null)throw new Exception("Indice de update invalido.");var payload=Convert.FromBase64String(env.payload);var signature=Convert.FromBase64String(env.signature);using(var rsa=Rsa()){rsa.FromXmlString(publicKey);if(!rsa.VerifyData(payload,"SHA256",signature))throw new Exception("Assinatura do update invalida.");}var m=Json.Deserialize<Manifest>(Encoding.UTF8.GetString(payload));Validate(m);return m;}
  /// <summary>
  /// Names are unique ignoring case, each size is 0 to 512 MiB, and each hash is 64 uppercase hex
  /// characters. The prefix loop turns "Data/a/b" into "Data/a" and then "Data", rejecting the
  /// manifest if either is also listed as a file, and the total size is capped at 32 GiB.
  /// </summary>
  public static void Validate(Manifest m){if(m==null||m.schema!=1||m.serverId!="mu-brasaren"||m.sequence<1||string.IsNullOrWhiteSpace(m.version)||m.version.Length>64||m.issuedUtc<=0||m.files==null||m.files.Length==0||m.files.Length>30000)throw new Exception("Dados do update invalidos.");var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;foreach(var f in m.files){if(f==null)throw new Exception("Arquivo de update invalido.");ValidatePath(f.path);if(!names.Add(f.path)||f.size<0||f.size>512L*1024*1024||f.sha256==null||!Regex.IsMatch(f.sha256,"^[A-F0-9]{64}$"))throw new Exception("Arquivo duplicado ou invalido.");total+=f.size;}foreach(var name in names){var p=name;int i;while((i=p.LastIndexOf('/'))>=0){p=p.Substring(0,i);if(names.Contains(p))throw new Exception("Um arquivo do update ocupa o caminho de uma pasta.");}}if(total>32L*1024*1024*1024)throw new Exception("Update excede o limite.");}
  /// <summary>
  /// A missing file or a length mismatch returns false before any hashing is done.
  /// </summary>
  public static bool Matches(string target,Entry entry){return File.Exists(target)&&new FileInfo(target).Length==entry.size&&Hash(target)==entry.sha256;}
  /// <summary>
  /// Only a process running root\main.exe blocks the update; if a process named main cannot have
  /// its module read, it is treated as possibly the client and the update is refused.
  /// </summary>
  public static void NoGame(string root){foreach(var p in Process.GetProcessesByName("main")){using(p){try{if(string.Equals(p.MainModule.FileName,Path.Combine(root,"main.exe"),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Feche o MU BRASAREN antes de atualizar.");}catch(System.ComponentModel.Win32Exception){throw new InvalidOperationException("Existe um cliente aberto. Feche o jogo antes de atualizar.");}}}}
  /// <summary>
  /// The default work folder sits inside the client root; ValidatePath's root-level rules keep
  /// manifest entries from targeting it.
  /// </summary>
  public static string WorkFor(string root,string preferred){return string.IsNullOrWhiteSpace(preferred)?Path.Combine(Path.GetFullPath(root),".muatx-update"):Path.GetFullPath(preferred);}
  /// <summary>
  /// Returns the installed version. Progress runs 0 to 25 while checking, 25 to 65 while
  /// downloading and 65 to 100 while installing; fault is called with the running count after each
  /// installed file.
  /// </summary>
  public static string Run(string root,string work,ITransport transport,string publicKey,Action<string,int> progress,Action<int> fault=null,bool checkGame=true){
    // Normalised so comparisons with journal.root, with work and in NoGame all use the same form.
    root=Path.GetFullPath(root).TrimEnd('\\');work=Path.GetFullPath(work);
    if(!File.Exists(Path.Combine(root,"main.exe"))||!Directory.Exists(Path.Combine(root,"Data")))throw new Exception("Pasta do cliente invalida.");
    if((Directory.Exists(work)&&(File.GetAttributes(work)&FileAttributes.ReparsePoint)!=0)||string.Equals(root,work,StringComparison.OrdinalIgnoreCase))throw new Exception("Pasta de trabalho invalida.");
    Directory.CreateDirectory(work);
    // Opened with FileShare.None and held for the whole run, so a second concurrent run fails to
    // open the lock and stops.
    using(var lockFile=new FileStream(Path.Combine(work,"update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
      if(checkGame)NoGame(root);
      // Recover runs before any comparison, so files left half-installed by an interrupted run are
      // restored first.
      Recover(root,work);progress("Conferindo atualizacoes...",0);byte[] manifestBytes;using(var memory=new MemoryStream()){transport.Fetch("stable/manifest.json",memory,12*1024*1024);manifestBytes=memory.ToArray();}
      var manifest=Verify(manifestBytes,publicKey);var receiptPath=Path.Combine(work,"installed.json");var receipt=File.Exists(receiptPath)?Json.Deserialize<Receipt>(File.ReadAllText(receiptPath)):null;
      // A manifest with a lower sequence than the last recorded install is refused; an equal
      // sequence is allowed and simply rechecked.
      if(receipt!=null&&manifest.sequence<receipt.sequence)throw new Exception("O servidor ofereceu um update antigo. Tente novamente mais tarde.");
      // For example, with 1000 files and 400 checked, progress is 400*25/1000 = 10.
      var needed=new List<Entry>();int checkedCount=0;foreach(var entry in manifest.files){var target=SafeTarget(root,entry.path);if(!Matches(target,entry))needed.Add(entry);checkedCount++;progress("Conferindo arquivos "+checkedCount+"/"+manifest.files.Length,Math.Min(25,checkedCount*25/manifest.files.Length));}
      // Free space is checked on the drive holding the work folder, with a 64 MiB margin, and
      // counts every file that differs even if it is already cached.
      var cache=Path.Combine(work,"downloads");Directory.CreateDirectory(cache);long bytesToDownload=needed.Sum(e=>e.size);var drive=new DriveInfo(Path.GetPathRoot(work));if(drive.AvailableFreeSpace<bytesToDownload+64L*1024*1024)throw new Exception("Espaco insuficiente para baixar o update.");
      // Cached files are named by hash, so downloads completed by an earlier attempt are reused.
      // New data goes to a temp file and is checked with Matches before it takes the cached name.
      int downloaded=0;foreach(var entry in needed){var verified=Path.Combine(cache,entry.sha256+".bin");if(!Matches(verified,entry)){var temp=verified+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){transport.Fetch("files/"+entry.sha256+".bin",output,entry.size);output.Flush(true);}if(!Matches(temp,entry))throw new Exception("Arquivo baixado nao passou na verificacao: "+entry.path);if(File.Exists(verified))File.Delete(verified);File.Move(temp,verified);}finally{if(File.Exists(temp))File.Delete(temp);}}downloaded++;progress("Baixando "+downloaded+"/"+needed.Count+": "+entry.path,25+(downloaded*40/Math.Max(1,needed.Count)));}
      // Here main is the manifest entry for main.exe and newMain the one for server.license.
      var main=manifest.files.FirstOrDefault(e=>e.path.Equals("main.exe",StringComparison.OrdinalIgnoreCase));var newMain=manifest.files.FirstOrDefault(e=>e.path.Equals("server.license",StringComparison.OrdinalIgnoreCase));var candidateExe=Path.Combine(root,"main.exe");var candidateLicense=Path.Combine(root,"server.license");
      // When the executable or licence will change, the candidate is the verified cached copy;
      // otherwise it is the file already in the client.
      if(main!=null&&needed.Contains(main))candidateExe=Path.Combine(cache,main.sha256+".bin");
      if(newMain!=null&&needed.Contains(newMain))candidateLicense=Path.Combine(cache,newMain.sha256+".bin");
      // The licence is checked against the hash of the executable that will be in place after
      // installing, and a failure stops the run before any client file changes.
      ServerLicense license;string reason;if(!File.Exists(candidateLicense)||!Licensing.Verify(File.ReadAllText(candidateLicense),LicenseProfile.PublicKey,LicenseProfile.ServerId,Hash(candidateExe),Licensing.Now,out license,out reason))throw new Exception("A licenca nao corresponde ao main deste update. Publicacao interrompida.");
      // Checked again because the game may have been started during the download.
      if(checkGame)NoGame(root);
      if(needed.Count==0){AtomicBytes(receiptPath,Encoding.UTF8.GetBytes(Json.Serialize(new Receipt{sequence=manifest.sequence,version=manifest.version})));progress("Cliente atualizado • "+manifest.version,100);return manifest.version;}
      // Backups need room for the current copy of each file about to be replaced; files that do
      // not exist yet count as zero.
      var previousBytes=needed.Sum(e=>{var target=SafeTarget(root,e.path);return File.Exists(target)?new FileInfo(target).Length:0;});
      if(drive.AvailableFreeSpace<previousBytes+64L*1024*1024)throw new Exception("Espaco insuficiente para preservar a versao anterior.");
      var op=Guid.NewGuid().ToString("N");var backups=Path.Combine(work,"backups",op);Directory.CreateDirectory(backups);var undo=new List<Undo>();
      // Each backup is rehashed against the original. The undo entry stores the backup as
      // "op/index.bin", the form Recover's pattern accepts.
      foreach(var entry in needed){var target=SafeTarget(root,entry.path);var existed=File.Exists(target);var backup=Path.Combine(backups,undo.Count+".bin");string previous=existed?Hash(target):null;if(existed){File.Copy(target,backup);if(Hash(backup)!=previous)throw new Exception("Falha ao preservar arquivo anterior.");}undo.Add(new Undo{path=entry.path,existed=existed,previousHash=previous,desiredHash=entry.sha256,backup=op+"/"+undo.Count+".bin"});}
      // The journal is written whole before any client file changes; as long as it exists, Recover
      // treats the install as unfinished.
      var journal=Path.Combine(work,"journal.json");AtomicBytes(journal,Encoding.UTF8.GetBytes(Json.Serialize(new Journal{root=root,files=undo.ToArray()})));
      // For example, with 7 files and 3 installed, progress is 65+3*35/7 = 80.
      try{int installed=0;foreach(var entry in needed){var target=SafeTarget(root,entry.path);AtomicCopy(Path.Combine(cache,entry.sha256+".bin"),target);if(!Matches(target,entry))throw new Exception("Falha ao instalar "+entry.path);installed++;if(fault!=null)fault(installed);progress("Instalando "+installed+"/"+needed.Count,65+(installed*35/needed.Count));}
        // The journal is removed only after the receipt is written, so until then the next run
        // treats the install as unfinished.
        AtomicBytes(receiptPath,Encoding.UTF8.GetBytes(Json.Serialize(new Receipt{sequence=manifest.sequence,version=manifest.version})));File.Delete(journal);
      }catch{Recover(root,work);throw;}
      // The install is complete and the journal gone, so this run's backups are no longer needed.
      Directory.Delete(backups,true);progress("Cliente atualizado • "+manifest.version,100);return manifest.version;
    }
  }
  /// <summary>
  /// Does nothing when no journal exists. It throws, leaving the journal in place for a later
  /// attempt, if the journal belongs to another root or a file cannot be restored.
  /// </summary>
  public static void Recover(string root,string work){
    var path=Path.Combine(work,"journal.json");if(!File.Exists(path))return;var journal=Json.Deserialize<Journal>(File.ReadAllText(path));if(journal==null||!string.Equals(journal.root,root,StringComparison.OrdinalIgnoreCase)||journal.files==null||journal.files.Length>30000)throw new Exception("Registro de recuperacao invalido.");
    // Entries are undone in reverse order. A file whose hash is neither the previous nor the new
    // one is left untouched and the run stops, while a missing file is allowed.
    foreach(var u in journal.files.Reverse()){var target=SafeTarget(root,u.path);var current=File.Exists(target)?Hash(target):null;if(current!=null&&current!=u.desiredHash&&current!=u.previousHash)throw new Exception("Arquivo alterado durante recuperacao; preservado: "+u.path);
      // Restores a file that existed before from its hash-checked backup unless it already holds
      // the previous content; a file that was newly created is deleted only if it still holds the
      // new content.
      if(u.existed){if(current!=u.previousHash){if(u.backup==null||!Regex.IsMatch(u.backup,"^[a-f0-9]{32}/[0-9]+\\.bin$"))throw new Exception("Backup invalido.");var source=Path.Combine(work,"backups",u.backup.Replace('/',Path.DirectorySeparatorChar));if(!File.Exists(source)||Hash(source)!=u.previousHash)throw new Exception("Backup de recuperacao ausente ou corrompido.");AtomicCopy(source,target);}}
      else if(current==u.desiredHash)File.Delete(target);
    }File.Delete(path);
  }
}
}
