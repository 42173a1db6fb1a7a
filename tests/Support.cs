/*
 * Provides fresh temp folders, program launches under mono, a four-file sample client, and Pack,
 * which zips files and returns a matching catalogue. RunSta and Pump host WinForms code off the
 * test thread. StandInServer runs the stub server over a copied sample padded with 1 MB and keeps
 * every line the server prints.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;

namespace Solrovik
{
	static class Support
	{
		public static string Here=AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>
		/// Eight hex digits of a GUID keep the folders apart; nothing here deletes them.
		/// </summary>
		public static string NewFolder(){var path=Path.Combine(Path.GetTempPath(),"solrovik-test-"+Guid.NewGuid().ToString("N").Substring(0,8));Directory.CreateDirectory(path);return path;}
		/// <summary>
		/// Output is redirected, so callers must read it or the child may stall on a full pipe.
		/// </summary>
		public static Process Mono(string exe,string arguments){return Process.Start(new ProcessStartInfo("mono","\""+Path.Combine(Here,exe)+"\" "+arguments){UseShellExecute=false,RedirectStandardOutput=true});}

		public static Dictionary<string,byte[]> Sample(){return new Dictionary<string,byte[]>{{"main.exe",Encoding.UTF8.GetBytes("new main")},{"Solrovik.dll",Encoding.UTF8.GetBytes("library")},{"Data/Item.bmd",Encoding.UTF8.GetBytes("items")},{"SolrovikLauncher.exe",Encoding.UTF8.GetBytes("launcher")}};}
		// Zips the files into the folder and returns the catalogue that describes them.
		public static InstallerCatalog Pack(string folder,Dictionary<string,byte[]> files){
			var zip=Path.Combine(folder,"package.zip");
			using(var archive=ZipFile.Open(zip,ZipArchiveMode.Create))foreach(var file in files)using(var output=archive.CreateEntry(file.Key).Open())output.Write(file.Value,0,file.Value.Length);
			// The archive is named by its own hash, in the client-<sha256>.zip form the server
			// uses.
			var bytes=File.ReadAllBytes(zip);var path=Path.Combine(folder,"client-"+Core.Hash(bytes)+".zip");File.Move(zip,path);
			return new InstallerCatalog{Schema=1,Version="1.0.0",Archive=new Entry{Path=Path.GetFileName(path),Size=bytes.Length,Sha256=Core.Hash(bytes)},Files=files.Select(f=>new Entry{Path=f.Key,Size=f.Value.Length,Sha256=Core.Hash(f.Value)}).ToList()};
		}

		// Runs UI code on its own STA thread with the WinForms context that Application.Run would install.
		public static void RunSta(Action action){
			// The exception is carried back and rethrown after Join, so an assertion that fails on
			// the UI thread fails the test.
			Exception failure=null;var thread=new Thread(()=>{try{SynchronizationContext.SetSynchronizationContext(new System.Windows.Forms.WindowsFormsSynchronizationContext());action();}catch(Exception e){failure=e;}});
			thread.SetApartmentState(ApartmentState.STA);thread.Start();thread.Join();if(failure!=null)throw new Exception("UI thread failed",failure);
		}
		/// <summary>
		/// DoEvents lets the form handle messages and posted continuations between checks. On
		/// timeout it simply returns, so callers must assert the condition themselves.
		/// </summary>
		public static void Pump(Func<bool> done,int seconds){var watch=Stopwatch.StartNew();while(!done()&&watch.Elapsed.TotalSeconds<seconds){System.Windows.Forms.Application.DoEvents();Thread.Sleep(10);}}
	}

	// The stand-in download server from stubs/, serving the sample client plus 1 MB of data at the
	// address in installer-endpoint.txt, so that a download lasts long enough to be paused.
	public sealed class StandInServer:IDisposable
	{
		public readonly string Client=Support.NewFolder();
		public readonly Uri Feed=Core.FeedUri(Core.Resource("installer-endpoint.txt"));
		public readonly List<string> Requests=new List<string>();
		readonly Process process;
		public StandInServer(){
			foreach(var file in Directory.GetFiles(Path.Combine(Support.Here,"sample"),"*",SearchOption.AllDirectories)){var target=Client+file.Substring(Path.Combine(Support.Here,"sample").Length);Directory.CreateDirectory(Path.GetDirectoryName(target));File.Copy(file,target);}
			File.Copy(Path.Combine(Support.Here,"SolrovikLauncher.exe"),Path.Combine(Client,"SolrovikLauncher.exe"));
			// 1<<20 is 1,048,576 random bytes. The sample must contain a Data folder, because this
			// write does not create one.
			var bulk=new byte[1<<20];new Random(7).NextBytes(bulk);File.WriteAllBytes(Path.Combine(Client,"Data","Bulk.bin"),bulk);
			process=Support.Mono("SolrovikServer.exe","\""+Client+"\"");var ready=new ManualResetEventSlim();
			// The first printed line, the Serving banner, marks the server as listening. Every
			// line is kept in Requests under a lock, because the events arrive on another thread.
			process.OutputDataReceived+=(s,e)=>{if(e.Data==null)return;lock(Requests)Requests.Add(e.Data);ready.Set();};process.BeginOutputReadLine();
			if(!ready.Wait(30000))throw new TimeoutException("the stand-in server did not start");
		}
		/// <summary>
		/// The catalogue download is capped at 16 MB (16,777,216 bytes).
		/// </summary>
		public InstallerCatalog Catalog(){return InstallerEngine.ReadCatalog(Core.GetBytes(Feed,16777216),Core.Resource("public-key.xml"));}
		/// <summary>
		/// Kill throws InvalidOperationException if the process has already exited, and that is
		/// ignored.
		/// </summary>
		public void Dispose(){try{process.Kill();}catch(InvalidOperationException){}process.Dispose();}
	}
}
