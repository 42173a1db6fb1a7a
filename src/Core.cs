/*
 * Helpers for an installer that puts catalogue files into a game folder and can undo a
 * half-finished install. Every file location goes through SafePath, which is built on Root, so
 * catalogue paths stay inside the chosen folder. Files are copied under SHA-256 checking, and
 * RetryIo rides out brief file locks. Journals under .solrovik/transactions drive recovery:
 * Recover rolls back those still applying, and CleanupState then deletes the finished ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Solrovik
{
	internal static class Core
	{
		// The default limit of 2 MB is too small for a catalogue of 50,000 files.
		public static JavaScriptSerializer Json(){return new JavaScriptSerializer{MaxJsonLength=int.MaxValue};}
		public static string Hash(byte[] data){using(var sha=SHA256.Create())return Hex(sha.ComputeHash(data));}
		static string Hex(byte[] hash){return String.Concat(hash.Select(b=>b.ToString("x2")));}
		/// <summary>
		/// A missing file, or one of another length, fails before any hashing. The hex comparison
		/// ignores case, because ValidateEntry allows upper-case digits.
		/// </summary>
		public static bool Matches(string path,Entry entry){
			if(!File.Exists(path)||new FileInfo(path).Length!=entry.Size)return false;
			using(var sha=SHA256.Create())using(var input=File.OpenRead(path))return Hex(sha.ComputeHash(input)).Equals(entry.Sha256,StringComparison.OrdinalIgnoreCase);
		}
		public static void ValidateEntry(Entry entry){if(entry==null||String.IsNullOrEmpty(entry.Path)||entry.Size<0||entry.Sha256==null||entry.Sha256.Length!=64||!entry.Sha256.All(Uri.IsHexDigit))throw new InvalidDataException("Entrada inválida no catálogo do cliente.");}
		public static void ValidateRelativePath(string path){
			// Only forward slashes are allowed, and every segment must be a real name: "Data//x"
			// fails on the empty segment, "./main.exe" and "Data/../main.exe" on dot segments, and
			// "Data\\x" on the backslash.
			if(String.IsNullOrEmpty(path)||Path.IsPathRooted(path)||path.IndexOf('\\')>=0||path.Split('/').Any(s=>s.Length==0||s=="."||s==".."||s.IndexOfAny(Path.GetInvalidFileNameChars())>=0))throw new InvalidDataException("Caminho inválido no pacote: "+path);
		}
		// One trailing separator, so "C:\Mu" is not taken as a prefix of "C:\MuOutro".
		public static string Root(string directory){return Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar;}
		public static string SafePath(string root,string relative){
			// GetFullPath collapses ".." before the prefix check, so with root C:\Mu the path
			// "../outside.dll" becomes C:\outside.dll and is refused.
			var full=Path.GetFullPath(Path.Combine(Root(root),relative.Replace('/',Path.DirectorySeparatorChar)));
			if(!full.StartsWith(Root(root),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Caminho fora da pasta de instalação: "+relative);return full;
		}
		public static string Transactions(string root){return SafePath(root,".solrovik/transactions");}
		// The text goes to a temporary file first, so a crash never leaves a half-written file.
		public static void AtomicText(string path,string text){
			Directory.CreateDirectory(Path.GetDirectoryName(path));var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";File.WriteAllText(temp,text,new UTF8Encoding(false));
			// File.Replace needs an existing destination, so the first write of a file moves the
			// temp file into place instead.
			RetryIo(()=>{if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);});
		}
		/// <summary>
		/// Hashes while copying and checks the token once per 128 KB block. On any failure,
		/// cancellation included, it deletes the partial temp file before rethrowing.
		/// </summary>
		public static void CopyVerified(Stream source,string temp,Entry entry,CancellationToken token){
			try{
				long total=0;string hash;
				using(var sha=SHA256.Create())using(var output=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){
					var buffer=new byte[128*1024];int read;
					// Stopping as soon as the running total passes entry.Size keeps an oversized
					// source from being written out in full.
					while((read=source.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();total+=read;if(total>entry.Size)throw new InvalidDataException("O arquivo "+entry.Path+" é maior que o esperado.");sha.TransformBlock(buffer,0,read,null,0);output.Write(buffer,0,read);}
					sha.TransformFinalBlock(buffer,0,0);hash=Hex(sha.Hash);output.Flush(true);
				}
				if(total!=entry.Size||!hash.Equals(entry.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("O arquivo "+entry.Path+" não passou na conferência SHA-256.");
			}catch{if(File.Exists(temp))File.Delete(temp);throw;}
		}
		// Antivirus scanners and indexers hold new files for a moment; a few short retries ride that out.
		public static void RetryIo(Action action){
			// Makes up to five attempts, waiting 200, 400, 600 and 800 ms between them. The fifth
			// failure, or any exception of another type, propagates.
			for(int attempt=0;;attempt++){try{action();return;}catch(Exception e)when((e is IOException||e is UnauthorizedAccessException)&&attempt<4){Thread.Sleep(200*(attempt+1));}}
		}
		/// <summary>
		/// A replaced file gets its copy back from tx/backup/&lt;path&gt;, and a file the install
		/// added is deleted. Running this twice is harmless: a backup already moved back no longer
		/// exists, and a deleted file is skipped.
		/// </summary>
		public static void Rollback(string root,string tx,Journal journal){
			foreach(var change in journal.Changes){
				var dest=SafePath(root,change.File.Path);var backup=SafePath(tx,"backup/"+change.File.Path);
				// A file that existed but has no backup was never replaced, so it stays as it is.
				if(change.Existed){if(File.Exists(backup))RetryIo(()=>{if(File.Exists(dest))File.Delete(dest);File.Move(backup,dest);});}
				else if(File.Exists(dest))RetryIo(()=>File.Delete(dest));
			}
			// The status is written only after every file is restored, so a crash mid-rollback
			// leaves the journal applying and the next Recover repeats the rollback.
			journal.Status="undone";AtomicText(Path.Combine(tx,"journal.json"),Json().Serialize(journal));
		}
		// Each transaction folder under root with the journal it holds, keyed by the folder.
		static List<KeyValuePair<string,Journal>> Journals(string root){
			var folder=Transactions(root);if(!Directory.Exists(folder))return new List<KeyValuePair<string,Journal>>();
			return Directory.GetDirectories(folder).Where(tx=>File.Exists(Path.Combine(tx,"journal.json"))).Select(tx=>new KeyValuePair<string,Journal>(tx,Json().Deserialize<Journal>(File.ReadAllText(Path.Combine(tx,"journal.json"))))).Where(t=>t.Value!=null).ToList();
		}
		// A journal still "applying" belongs to an install that crashed midway.
		public static void Recover(string root){foreach(var t in Journals(root))if(t.Value.Status=="applying")Rollback(root,t.Key,t.Value);}
		public static void CleanupState(string root){
			foreach(var t in Journals(root))if(t.Value.Status=="complete"||t.Value.Status=="undone")Directory.Delete(t.Key,true);
			var folder=Transactions(root);if(Directory.Exists(folder)&&!Directory.EnumerateFileSystemEntries(folder).Any())Directory.Delete(folder);
		}
		public static void EnsureClosed(string root){
			// A process counts only when its executable is this folder's main.exe or
			// SolrovikLauncher.exe, so same-named programs installed elsewhere do not block.
			foreach(var name in new[]{"main","SolrovikLauncher"})foreach(var process in Process.GetProcessesByName(name))using(process){
				// Processes of other users cannot be read and are not this folder's client.
				string file=null;try{file=process.MainModule.FileName;}catch(Exception){}
				if(file!=null&&file.Equals(SafePath(root,name+".exe"),StringComparison.OrdinalIgnoreCase))throw new IOException(name=="main"?"Feche o MU Solrovik antes de instalar.":"Feche o launcher do MU Solrovik antes de instalar.");
			}
		}
		// The mutex name comes from the hashed path, since a path may hold characters a name cannot.
		public static Mutex Lock(string root){
			// Upper-casing makes paths that differ only in case share one mutex; WaitOne(0) tries
			// once without waiting.
			var mutex=new Mutex(false,"SolrovikInstaller-"+Hash(Encoding.UTF8.GetBytes(Root(root).ToUpperInvariant())));bool owned;
			// An abandoned mutex still hands ownership to this thread, so a holder that died does
			// not lock the folder for good. The caller must release and dispose the returned
			// mutex.
			try{owned=mutex.WaitOne(0);}catch(AbandonedMutexException){owned=true;}
			if(!owned){mutex.Dispose();throw new IOException("Outro instalador já está usando esta pasta.");}return mutex;
		}
		public static void Log(string root,Exception exception){
			try{var path=SafePath(root,".solrovik/installer.log");Directory.CreateDirectory(Path.GetDirectoryName(path));File.AppendAllText(path,DateTime.UtcNow.ToString("o")+" "+exception+Environment.NewLine);}catch(Exception){}
		}
		public static string Resource(string name){using(var stream=typeof(Core).Assembly.GetManifestResourceStream(name))using(var reader=new StreamReader(stream))return reader.ReadToEnd().Trim();}
		public static Uri FeedUri(string text){
			Uri uri;if(text==null||!Uri.TryCreate(text.Trim(),UriKind.Absolute,out uri)||(uri.Scheme!=Uri.UriSchemeHttp&&uri.Scheme!=Uri.UriSchemeHttps))throw new InvalidDataException("Endereço do servidor inválido.");return uri;
		}
		public static byte[] GetBytes(Uri uri,long limit){
			// With redirects off, a 3xx answer comes back as its own response and the status check
			// refuses it, so the request stays on the given host.
			var request=(HttpWebRequest)WebRequest.Create(uri);request.UserAgent="MU-Solrovik-Installer/1.0.0";request.Timeout=30000;request.ReadWriteTimeout=30000;request.AllowAutoRedirect=false;
			using(var response=(HttpWebResponse)request.GetResponse())using(var source=response.GetResponseStream())using(var output=new MemoryStream()){
				if(response.StatusCode!=HttpStatusCode.OK)throw new IOException("O servidor respondeu "+(int)response.StatusCode+".");
				// The cap is checked before each write, so exactly limit bytes pass and a longer
				// body fails without being buffered in full.
				var buffer=new byte[81920];int read;while((read=source.Read(buffer,0,buffer.Length))>0){if(output.Length+read>limit)throw new InvalidDataException("Resposta do servidor maior que o esperado.");output.Write(buffer,0,read);}
				return output.ToArray();
			}
		}
	}
}
