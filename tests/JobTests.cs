using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Solrovik
{
	/// <summary>
	/// The fixture starts the server once for both tests in this class and disposes it after the
	/// last one.
	/// </summary>
	public class ServerJobTests:IClassFixture<StandInServer>
	{
		readonly StandInServer server;
		public ServerJobTests(StandInServer server){this.server=server;}

		[Fact]
		public void InstallsThroughTheWindowAndConcludeStartsTheLauncher(){
			var root=Support.NewFolder();var catalog=server.Catalog();
			Support.RunSta(()=>{
				var form=new InstallerForm(false);form.Show();
				var start=form.Controls.OfType<InstallerButton>().Single(b=>b.Text=="BAIXAR E INSTALAR");
				form.Controls.OfType<TextBox>().Single().Text=root;
				// Waits up to 120 s for either final button text, so a failed install ends the
				// wait early and the next assert reports it.
				start.PerformClick();Support.Pump(()=>start.Text=="CONCLUIR"||start.Text=="TENTAR NOVAMENTE",120);
				Assert.Equal("CONCLUIR",start.Text);
				// Mono has no COM, so the shortcut fails and its note must outlast the completion text.
				Assert.Contains(form.Controls.OfType<Label>(),l=>l.Text.StartsWith("Cliente instalado. O atalho"));
				Assert.All(catalog.Files,f=>Assert.True(Core.Matches(Core.SafePath(root,f.Path),f),f.Path));
				var config=Core.Json().Deserialize<Config>(File.ReadAllText(Path.Combine(root,"SolrovikLauncher.json")));
				// The recorded feed must equal endpoint.txt's address in its canonical AbsoluteUri
				// form.
				Assert.Equal(root,config.GameDirectory);Assert.Equal(Core.FeedUri(Core.Resource("endpoint.txt")).AbsoluteUri,config.FeedUrl);
				Assert.True(File.Exists(Path.Combine(root,".solrovik","installation.json")));
				Assert.False(Directory.Exists(InstallerEngine.Work(root,catalog)));
				// The same button, now reading CONCLUIR, must close the window within 10 s.
				start.PerformClick();Support.Pump(()=>form.IsDisposed,10);
				Assert.True(form.IsDisposed,"CONCLUIR did not close the window");
			});
		}

		[Fact]
		public void CancelledDownloadKeepsItsPartAndResumesWithARange(){
			var work=Support.NewFolder();var catalog=server.Catalog();var cancel=new CancellationTokenSource();
			// Cancels on the first progress report that has bytes done, so part of the archive is
			// already on disk as a .part file.
			Assert.ThrowsAny<OperationCanceledException>(()=>InstallerEngine.Download(server.Feed,catalog.Archive,work,cancel.Token,(done,total)=>{if(done>0)cancel.Cancel();}));
			var part=new FileInfo(Path.Combine(work,catalog.Archive.Path+".part"));
			Assert.True(part.Exists&&part.Length>0&&part.Length<catalog.Archive.Size);
			var archive=InstallerEngine.Download(server.Feed,catalog.Archive,work,CancellationToken.None,(done,total)=>{});
			Assert.True(Core.Matches(archive,catalog.Archive));
			// The server prints a request once it has answered it.
			Assert.True(SpinWait.SpinUntil(()=>{lock(server.Requests)return server.Requests.Any(r=>r.Contains("(bytes="+part.Length+"-) -> 206"));},5000));
		}
	}

	public class JobTests
	{
		[Fact]
		public void RenderPreviewWritesTheWindowAsPng(){
			var file=Path.Combine(Support.NewFolder(),"preview.png");
			// Standard output is read to the end before waiting, so a full pipe cannot stall the
			// child process.
			using(var process=Support.Mono("SolrovikInstaller.exe","--render-preview \""+file+"\"")){process.StandardOutput.ReadToEnd();process.WaitForExit();}
			using(var image=Image.FromFile(file))Assert.Equal(new Size(1040,720),image.Size);
		}

		[Fact]
		public void ValidateRootAcceptsALocalFolderOnly(){
			var folder=Support.NewFolder();
			Assert.Equal(folder,InstallerEngine.ValidateRoot(folder));
			Assert.Throws<IOException>(()=>InstallerEngine.ValidateRoot("MuSolrovik"));
			Assert.Throws<IOException>(()=>InstallerEngine.ValidateRoot(Path.Combine(folder,new string('a',140))));
		}

		[Fact]
		public void StagedUpdateInstallsThenPlansOnlyTheChangedFile(){
			var packed=Support.NewFolder();var root=Support.NewFolder();var catalog=Support.Pack(packed,Support.Sample());var work=InstallerEngine.Work(root,catalog);
			var staged=InstallerEngine.Extract(Path.Combine(packed,catalog.Archive.Path),work,catalog,CancellationToken.None,(i,n,p)=>{});
			InstallerEngine.ApplyStaged(root,staged,InstallerEngine.Plan(root,staged,catalog,Core.Resource("endpoint.txt"),CancellationToken.None),(i,n,p)=>{});
			Assert.All(catalog.Files,f=>Assert.True(Core.Matches(Core.SafePath(root,f.Path),f)));
			// Changing one installed file must make Plan return just that path, since the other
			// three still match the catalogue.
			File.WriteAllText(Path.Combine(root,"Data","Item.bmd"),"edited");
			Assert.Equal(new[]{"Data/Item.bmd"},InstallerEngine.Plan(root,staged,catalog,Core.Resource("endpoint.txt"),CancellationToken.None).Select(e=>e.Path));
			InstallerEngine.CleanupWork(root,catalog);Assert.False(Directory.Exists(work));
		}

		[Fact]
		public void FailedInstallLeavesTheFolderAsItWas(){
			var work=Support.NewFolder();var root=Support.NewFolder();var files=Support.Sample();
			// 2<<20 is 2,097,152 random bytes, seeded so every run is the same. The entry's hash
			// is changed after packing, so the archive stays valid and only Bulk.bin fails
			// verification.
			var bulk=new byte[2<<20];new Random(3).NextBytes(bulk);files["Data/Bulk.bin"]=bulk;
			var catalog=Support.Pack(work,files);catalog.Files.Single(f=>f.Path=="Data/Bulk.bin").Sha256=Core.Hash(new byte[1]);
			File.WriteAllText(Path.Combine(root,"main.exe"),"old main");
			Assert.ThrowsAny<Exception>(()=>InstallerEngine.InstallPackage(Path.Combine(work,catalog.Archive.Path),root,catalog,Core.Resource("endpoint.txt"),CancellationToken.None,(i,n,p)=>{}));
			Assert.Equal("old main",File.ReadAllText(Path.Combine(root,"main.exe")));
			// Apart from the restored main.exe, no file may be left outside the .solrovik state
			// folder.
			Assert.Equal(new[]{"main.exe"},Directory.GetFiles(root,"*",SearchOption.AllDirectories).Where(f=>!f.Contains(".solrovik")).Select(Path.GetFileName));
		}
	}
}
