/*
 * Installs a game client from a signed catalog and a zip package into a chosen local folder.
 * ReadCatalog checks the RSA signature and limits which files the catalog may list. ValidateRoot,
 * CheckSpace and PrepareDirectory vet the target folder. Download fetches the archive into the
 * Work folder, resuming partial downloads. Then either InstallPackage writes straight from the zip
 * in parallel, or Extract, Plan and ApplyStaged stage every file and copy only the changed ones.
 * Both write paths start with Core.EnsureClosed and Core.Recover, save a journal before touching
 * the root, back up replaced files and call Core.Rollback on any exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Solrovik
{
	public static class InstallerEngine
	{
		/// <summary>
		/// Checks that the zip's entries match the catalog exactly, then applies every catalog file
		/// plus a generated SolrovikLauncher.json in one journaled transaction.
		/// </summary>
		public static void InstallPackage(string archive,string root,InstallerCatalog catalog,string updaterFeed,CancellationToken token,Action<int,int,string> progress,Action<string> preparation=null){
			Core.EnsureClosed(root);
			Core.Recover(root);
			token.ThrowIfCancellationRequested();
			using(var package=File.OpenRead(archive))
			{
				if(preparation!=null)preparation("Conferindo o pacote baixado…");
				if(!Core.Matches(archive,catalog.Archive))throw new InvalidDataException("Pacote do cliente não passou na conferência SHA-256.");
				var expected=catalog.Files.ToDictionary(e=>e.Path,StringComparer.OrdinalIgnoreCase);var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				// Each entry must be listed in the catalog, appear once and have the catalog's
				// size. For example, a 10-file catalog with one entry missing leaves seen at 9 and
				// fails the next check. leaveOpen=true leaves package for its using block to
				// dispose.
				using(var verify=new ZipArchive(package,ZipArchiveMode.Read,true))foreach(var item in verify.Entries){token.ThrowIfCancellationRequested();Entry expectedEntry;if(!expected.TryGetValue(item.FullName,out expectedEntry)||!seen.Add(item.FullName)||item.Length!=expectedEntry.Size)throw new InvalidDataException("Conteúdo inesperado no pacote: "+item.FullName);Core.ValidateRelativePath(item.FullName);}
				if(seen.Count!=expected.Count)throw new InvalidDataException("O pacote está incompleto.");
				var config=Encoding.UTF8.GetBytes(Core.Json().Serialize(new Config{FeedUrl=Core.FeedUri(updaterFeed).AbsoluteUri,GameDirectory=root}));
				// The config is added as an ordinary entry with its own hash and size, so it is
				// journaled, verified and stamped like the catalog files.
				var files=new List<Entry>(catalog.Files);files.Add(new Entry{Path="SolrovikLauncher.json",Size=config.Length,Sha256=Core.Hash(config)});
				var tx=Path.Combine(Core.Transactions(root),Guid.NewGuid().ToString("N"));Directory.CreateDirectory(tx);var journal=new Journal{Status="applying"};
				if(preparation!=null)preparation("Preparando a pasta de instalação…");
				// Existed is captured before any write and later selects File.Replace with a
				// backup or a plain File.Move.
				foreach(var item in files){token.ThrowIfCancellationRequested();journal.Changes.Add(new Change{File=item,Existed=File.Exists(Core.SafePath(root,item.Path))});}
				// The journal reaches disk before any file in the root changes.
				var journalPath=Path.Combine(tx,"journal.json");Core.AtomicText(journalPath,Core.Json().Serialize(journal));
				// Each worker writes only stamps[i] for its own index, so the array needs no lock.
				var stamps=new IndexEntry[files.Count];var done=0;var sync=new object();
				try{
					// At most four workers run at once. Each opens its own FileStream and
					// ZipArchive over the archive, so no zip instance is shared between threads;
					// the localFinally at the end disposes it.
					Parallel.For(0,files.Count,new ParallelOptions{MaxDegreeOfParallelism=4,CancellationToken=token},()=>new ZipArchive(File.OpenRead(archive),ZipArchiveMode.Read),(i,state,zip)=>{
						var change=journal.Changes[i];var entry=change.File;var dest=Core.SafePath(root,entry.Path);var temp=Path.Combine(tx,"file-"+i+".tmp");
						// Re-checks with EnsureClosed on every hundredth index and on every
						// root-level file (a path without '/').
						if(i%100==0||entry.Path.IndexOf('/')<0)Core.EnsureClosed(root);
						// A file already on disk with the expected hash is stamped where it is and
						// not rewritten.
						if(change.Existed&&Core.Matches(dest,entry)){stamps[i]=VerifiedFiles.Stamp(dest,entry);}
						else{
							Directory.CreateDirectory(Path.GetDirectoryName(dest));
							// CopyVerified writes the source into a per-index temp file inside the
							// transaction folder, checked against the entry.
							using(var source=entry.Path=="SolrovikLauncher.json"?(Stream)new MemoryStream(config):zip.GetEntry(entry.Path).Open())Core.CopyVerified(source,temp,entry,token);
							// The stamp comes from the temp file before it is moved into place.
							stamps[i]=VerifiedFiles.Stamp(temp,entry);token.ThrowIfCancellationRequested();
							string backup=null;if(change.Existed){backup=Core.SafePath(tx,"backup/"+entry.Path);Directory.CreateDirectory(Path.GetDirectoryName(backup));}
							// File.Replace puts temp at dest and moves the old dest to
							// tx/backup/<path>; new files are simply moved. RetryIo wraps either
							// operation.
							Core.RetryIo(()=>{if(change.Existed)File.Replace(temp,dest,backup);else File.Move(temp,dest);});
						}
						// The lock serializes the counter and the progress callback across
						// workers.
						lock(sync)progress(++done,files.Count,entry.Path);return zip;
					},zip=>zip.Dispose());
					// Stamps are saved only after every file succeeded, keyed by path
					// case-insensitively.
					var stampsMap=new Dictionary<string,IndexEntry>(StringComparer.OrdinalIgnoreCase);for(int i=0;i<files.Count;i++)stampsMap[files[i].Path]=stamps[i];VerifiedFiles.Save(root,stampsMap);
					journal.Status="complete";Core.AtomicText(journalPath,Core.Json().Serialize(journal));
				}catch{
					// Any failure, including cancellation, rolls back using the journal and
					// rethrows.
					Core.Rollback(root,tx,journal);throw;
				}finally{for(int i=0;i<files.Count;i++){var temp=Path.Combine(tx,"file-"+i+".tmp");if(File.Exists(temp))File.Delete(temp);}}
			}
		}
		/// <summary>
		/// Parses a JSON envelope whose base64 Payload is checked against Signature with
		/// RSA/SHA-256 and the XML public key. Only then is the payload parsed as the catalog.
		/// </summary>
		public static InstallerCatalog ReadCatalog(byte[] bytes,string publicKey){
			var envelope=Core.Json().Deserialize<Envelope>(Encoding.UTF8.GetString(bytes));if(envelope==null)throw new InvalidDataException("Catálogo de instalação vazio.");
			var payload=Convert.FromBase64String(envelope.Payload);
			using(var rsa=new System.Security.Cryptography.RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(publicKey);if(!rsa.VerifyData(payload,"SHA256",Convert.FromBase64String(envelope.Signature)))throw new InvalidDataException("A assinatura do cliente não é válida.");}
			// Requires schema 1, a parsable Version, and between 3 and 50000 files.
			var catalog=Core.Json().Deserialize<InstallerCatalog>(Encoding.UTF8.GetString(payload));Version version;if(catalog==null||catalog.Schema!=1||!Version.TryParse(catalog.Version,out version)||catalog.Files==null||catalog.Files.Count<3||catalog.Files.Count>50000)throw new InvalidDataException("Catálogo do cliente inválido.");
			// The archive name is bound to its hash as client-<Sha256>.zip and must have a nonzero
			// size.
			Core.ValidateEntry(catalog.Archive);if(catalog.Archive.Path!="client-"+catalog.Archive.Sha256+".zip"||catalog.Archive.Size==0)throw new InvalidDataException("Pacote do cliente inválido.");
			var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
			foreach(var item in catalog.Files){Core.ValidateEntry(item);Core.ValidateRelativePath(item.Path);
				// Only files under Data/, main.exe, SolrovikLauncher.exe (exact case) and
				// root-level .dll files are accepted; duplicates are rejected case-insensitively.
				if(!names.Add(item.Path)||(!item.Path.StartsWith("Data/",StringComparison.OrdinalIgnoreCase)&&!item.Path.Equals("main.exe",StringComparison.OrdinalIgnoreCase)&&!item.Path.Equals("SolrovikLauncher.exe",StringComparison.Ordinal)&&(item.Path.IndexOf('/')>=0||!item.Path.EndsWith(".dll",StringComparison.OrdinalIgnoreCase))))throw new InvalidDataException("Arquivo não permitido no cliente: "+item.Path);
				// checked makes a size overflow throw OverflowException instead of wrapping.
				total=checked(total+item.Size);
			}
			// 0x800000000 is 32 GiB. Beyond that size cap, main.exe, SolrovikLauncher.exe and at
			// least one Data/ file must be present.
			if(total>0x800000000L||!names.Contains("main.exe")||!names.Contains("SolrovikLauncher.exe")||!names.Any(p=>p.StartsWith("Data/",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("O pacote não contém um cliente completo.");
			return catalog;
		}
		public static string ValidateRoot(string directory)
		{
			// Rejects blank, relative and UNC (leading \\) paths.
			if(String.IsNullOrWhiteSpace(directory)||!Path.IsPathRooted(directory)||directory.StartsWith("\\\\"))throw new IOException("Escolha uma pasta em um disco local.");
			// Trailing backslashes are trimmed, so a drive root like C:\ becomes C: (length 2) and
			// is rejected. C:\MU (length 5) passes.
			var full=Path.GetFullPath(directory).TrimEnd('\\');if(full.Length<4||full.Length>140)throw new IOException("Escolha uma subpasta com um caminho de até 140 caracteres.");
			// Rejects the Windows and Program Files folders themselves and any path starting with
			// Core.Root of them.
			foreach(var blocked in new[]{Environment.GetFolderPath(Environment.SpecialFolder.Windows),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)})
				if(!String.IsNullOrEmpty(blocked)&&(full.Equals(blocked,StringComparison.OrdinalIgnoreCase)||full.StartsWith(Core.Root(blocked),StringComparison.OrdinalIgnoreCase)))throw new IOException("Escolha uma pasta própria para o MU, como C:\\MuSolrovik.");
			// SafePath is called only for its checks; the result is discarded.
			Core.SafePath(full,"main.exe");return full;
		}
		public static void CheckSpace(string root,InstallerCatalog catalog){
			// The requirement is the archive plus all extracted files plus a 256 MiB margin. For
			// example, a 2 GiB archive and 4 GiB of files need 6.25 GiB free.
			var required=catalog.Archive.Size+catalog.Files.Sum(f=>f.Size)+256L*1024*1024;var drive=new DriveInfo(Path.GetPathRoot(root));
			if(drive.AvailableFreeSpace<required)throw new IOException("Libere pelo menos "+(required/1073741824D).ToString("0.0")+" GB no disco para baixar e instalar o cliente.");
			// Rejects the root if any file's full path would reach 248 characters.
			if(catalog.Files.Any(e=>Path.Combine(root,e.Path.Replace('/', '\\')).Length>=248))throw new IOException("Escolha uma pasta com um caminho mais curto, como C:\\MuSolrovik.");
		}
		/// <summary>
		/// Only a newly created folder gets an inheritable Modify rule for the current user; an
		/// existing folder is left unchanged.
		/// </summary>
		public static void PrepareDirectory(string root){if(Directory.Exists(root))return;Directory.CreateDirectory(root);var security=Directory.GetAccessControl(root);security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User,FileSystemRights.Modify,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));Directory.SetAccessControl(root,security);}
		public static string Work(string root,InstallerCatalog catalog)
		{
			// The work folder name uses the first 16 characters of the archive hash, so a
			// different archive gets a different folder.
			return Core.SafePath(root,".solrovik/setup-"+catalog.Archive.Sha256.Substring(0,16));
		}
		public static string Download(Uri feed,Entry archive,string work,CancellationToken token,Action<long,long> progress)
		{
			// An archive already complete and matching is reported as fully downloaded and reused.
			Directory.CreateDirectory(work);var path=Path.Combine(work,archive.Path);var partPath=path+".part";if(Core.Matches(path,archive)){progress(archive.Size,archive.Size);return path;}
			// Up to three attempts. The catch rethrows on cancellation or on the third failure;
			// otherwise it waits 500 ms, then 1000 ms.
			for(int attempt=0;attempt<3;attempt++)
			{
				token.ThrowIfCancellationRequested();
				try{
					// Resumes from the .part file's length. A .part longer than the archive is
					// discarded and the download restarts at 0.
					long offset=File.Exists(partPath)?new FileInfo(partPath).Length:0;
					if(offset>archive.Size){File.Delete(partPath);offset=0;}
					if(offset<archive.Size)
					{
						// Redirects and transparent decompression are off, so the bytes come from
						// the exact URL and match the catalog hash.
						var request=(HttpWebRequest)WebRequest.Create(new Uri(feed,archive.Path));request.UserAgent="MU-Solrovik-Installer/1.0.0";request.Timeout=30000;request.ReadWriteTimeout=30000;request.AllowAutoRedirect=false;request.AutomaticDecompression=DecompressionMethods.None;
						// Cancelling the token aborts the pending request.
						if(offset>0)request.AddRange(offset);using(token.Register(request.Abort))
						using(var response=(HttpWebResponse)request.GetResponse()){
							// A 200 reply means the range was ignored, so the file is rewritten
							// from 0. A 206 reply needs an exact Content-Range; for offset 1000
							// and size 5000 that is "bytes 1000-4999/5000".
							if(response.StatusCode==HttpStatusCode.OK)offset=0;else if(response.StatusCode!=HttpStatusCode.PartialContent||response.Headers["Content-Range"]!="bytes "+offset+"-"+(archive.Size-1)+"/"+archive.Size)throw new InvalidDataException("O servidor devolveu uma parte inválida do download.");
							if(response.ContentLength>=0&&response.ContentLength!=archive.Size-offset)throw new InvalidDataException("O tamanho do download difere do catálogo.");
							using(var source=response.GetResponseStream())using(var output=new FileStream(partPath,offset==0?FileMode.Create:FileMode.Append,FileAccess.Write,FileShare.Read)){
								// Progress is reported at most about every 100 ms, plus once at
								// the start and once at the end.
								var buffer=new byte[128*1024];int read;long total=offset;var timer=Stopwatch.StartNew();progress(total,archive.Size);
								while((read=source.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();total+=read;if(total>archive.Size)throw new InvalidDataException("Download maior que o esperado.");output.Write(buffer,0,read);if(timer.ElapsedMilliseconds>100){progress(total,archive.Size);timer.Restart();}}output.Flush(true);progress(total,archive.Size);
							}
						}
					}
					// The whole .part is hashed. A bad one is deleted, so the next attempt starts
					// from zero.
					token.ThrowIfCancellationRequested();if(!Core.Matches(partPath,archive)){if(File.Exists(partPath))File.Delete(partPath);throw new InvalidDataException("Download incompleto ou corrompido. Tentando novamente…");}
					if(File.Exists(path))File.Delete(path);File.Move(partPath,path);return path;
				}catch{token.ThrowIfCancellationRequested();if(attempt==2)throw;Thread.Sleep(500*(attempt+1));}
			}
			throw new IOException("Não foi possível baixar o cliente.");
		}
		/// <summary>
		/// Validates the zip listing like InstallPackage, then extracts into work/staged. Files
		/// already staged with the right hash are skipped, so a rerun resumes.
		/// </summary>
		public static string Extract(string archive,string work,InstallerCatalog catalog,CancellationToken token,Action<int,int,string> progress,Action<string> preparation=null)
		{
			if(preparation!=null)preparation("Conferindo a integridade do pacote baixado…");
			if(!Core.Matches(archive,catalog.Archive))throw new InvalidDataException("Pacote do cliente não passou na conferência SHA-256.");
			var staged=Path.Combine(work,"staged");Directory.CreateDirectory(staged);
			var expected=catalog.Files.ToDictionary(e=>e.Path,StringComparer.OrdinalIgnoreCase);
			var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			using(var input=File.OpenRead(archive))
			using(var zip=new ZipArchive(input,ZipArchiveMode.Read))
			{
				if(preparation!=null)preparation("Conferindo a lista dos arquivos do cliente…");
				foreach(var item in zip.Entries)
				{
					token.ThrowIfCancellationRequested();
					Entry entry;
					if(!expected.TryGetValue(item.FullName,out entry)||!seen.Add(item.FullName)||item.Length!=entry.Size)throw new InvalidDataException("Conteúdo inesperado no pacote: "+item.FullName);
					Core.ValidateRelativePath(item.FullName);
				}
				if(seen.Count!=expected.Count)throw new InvalidDataException("O pacote está incompleto.");
				int done=0;
				foreach(var item in zip.Entries)
				{
					token.ThrowIfCancellationRequested();
					var entry=expected[item.FullName];var output=Core.SafePath(staged,entry.Path);
					if(!Core.Matches(output,entry))
					{
						Directory.CreateDirectory(Path.GetDirectoryName(output));
						using(var source=item.Open())Core.CopyVerified(source,output,entry,token);
					}
					progress(++done,catalog.Files.Count,entry.Path);
				}
			}
			return staged;
		}
		/// <summary>
		/// Writes the generated config into the staged folder. Returns only the entries, config
		/// included, whose installed copy is missing or differs.
		/// </summary>
		public static List<Entry> Plan(string root,string staged,InstallerCatalog catalog,string updaterFeed,CancellationToken token,Action<int,int> progress=null)
		{
			var files=new List<Entry>(catalog.Files);
			var config=Encoding.UTF8.GetBytes(Core.Json().Serialize(new Config{FeedUrl=Core.FeedUri(updaterFeed).AbsoluteUri,GameDirectory=root}));File.WriteAllBytes(Core.SafePath(staged,"SolrovikLauncher.json"),config);files.Add(new Entry{Path="SolrovikLauncher.json",Sha256=Core.Hash(config),Size=config.LongLength});
			var changes=new List<Entry>();int done=0;
			foreach(var item in files){token.ThrowIfCancellationRequested();if(!Core.Matches(Core.SafePath(root,item.Path),item))changes.Add(item);if(progress!=null)progress(++done,files.Count);}return changes;
		}
		/// <summary>
		/// Applies planned entries one at a time from the staged folder. Each passes through one
		/// temp file, staged.bin, inside the transaction folder. This path takes no cancellation
		/// token.
		/// </summary>
		public static void ApplyStaged(string root,string staged,List<Entry> files,Action<int,int,string> progress)
		{
			Core.EnsureClosed(root);Core.Recover(root);var tx=Path.Combine(Core.Transactions(root),Guid.NewGuid().ToString("N"));Directory.CreateDirectory(tx);
			var journal=new Journal{Status="applying"};foreach(var file in files)journal.Changes.Add(new Change{File=file,Existed=File.Exists(Core.SafePath(root,file.Path))});
			var journalPath=Path.Combine(tx,"journal.json");Core.AtomicText(journalPath,Core.Json().Serialize(journal));
			int done=0;
			// Each staged file is re-verified while being copied to temp, then swapped in.
			// Existing files are backed up under the transaction folder.
			try{foreach(var change in journal.Changes){if(done%100==0||change.File.Path.IndexOf('/')<0)Core.EnsureClosed(root);var item=change.File;var dest=Core.SafePath(root,item.Path);var backup=Core.SafePath(tx,"backup/"+item.Path);var temp=Path.Combine(tx,"staged.bin");Directory.CreateDirectory(Path.GetDirectoryName(dest));Directory.CreateDirectory(Path.GetDirectoryName(backup));using(var source=File.OpenRead(Core.SafePath(staged,item.Path)))Core.CopyVerified(source,temp,item,CancellationToken.None);Core.RetryIo(()=>{if(change.Existed)File.Replace(temp,dest,backup);else File.Move(temp,dest);});progress(++done,files.Count,item.Path);}journal.Status="complete";Core.AtomicText(journalPath,Core.Json().Serialize(journal));}
			catch{Core.Rollback(root,tx,journal);throw;}
		}
		public static Process Launch(string root)
		{
			// Starts the launcher with shell execute, with the root as working directory.
			return Process.Start(new ProcessStartInfo(Core.SafePath(root,"SolrovikLauncher.exe")){WorkingDirectory=root,UseShellExecute=true});
		}
		/// <summary>
		/// Deletes only known work files: the staged catalog files, the staged config, the archive
		/// and its .part. Directories are then removed deepest first and only when empty;
		/// IOException is ignored, so unknown leftovers keep their folders.
		/// </summary>
		public static void CleanupWork(string root,InstallerCatalog catalog)
		{
			var work=Work(root,catalog);var directories=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			if(!Directory.Exists(work))return;
			var transientFiles=Directory.Exists(Core.SafePath(work,"staged"))?catalog.Files.Select(e=>"staged/"+e.Path).Concat(new[]{"staged/SolrovikLauncher.json"}):Enumerable.Empty<string>();
			foreach(var relative in transientFiles.Concat(new[]{catalog.Archive.Path,catalog.Archive.Path+".part"}))
			{
				var file=Core.SafePath(work,relative);if(File.Exists(file))File.Delete(file);
				// Collects each parent folder while its path still starts with Core.Root of the
				// work folder.
				for(var dir=Path.GetDirectoryName(file);dir.StartsWith(Core.Root(work),StringComparison.OrdinalIgnoreCase);dir=Path.GetDirectoryName(dir))directories.Add(dir);
			}
			foreach(var dir in directories.OrderByDescending(d=>d.Length))try{Directory.Delete(dir,false);}catch(IOException){}
			try{Directory.Delete(work,false);}catch(IOException){}
		}
	}
}
