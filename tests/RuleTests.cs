/*
 * Checks the installer's rules without any server: catalogue signature and file checks, path
 * confinement, hash-checked copying and rollback of a crashed install. Each test builds its data
 * in a fresh temp folder.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace Solrovik
{
	public class RuleTests
	{
		/// <summary>
		/// Signs `signed` but embeds `payload`, so passing two different arrays forges an envelope
		/// whose signature does not match its catalogue. The key comes from test-key.xml.
		/// </summary>
		static byte[] Signed(byte[] payload,byte[] signed){
			using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(File.ReadAllText(Path.Combine(Support.Here,"test-key.xml")));
				return Encoding.UTF8.GetBytes(Core.Json().Serialize(new Envelope{Payload=Convert.ToBase64String(payload),Signature=Convert.ToBase64String(rsa.SignData(signed,"SHA256"))}));}
		}

		[Fact]
		public void ReadCatalogRefusesABadSignatureAndADisallowedFile(){
			var catalog=Support.Pack(Support.NewFolder(),Support.Sample());
			var key=Core.Resource("public-key.xml");var good=Encoding.UTF8.GetBytes(Core.Json().Serialize(catalog));
			// The four sample files pass when the signature matches.
			Assert.Equal(4,InstallerEngine.ReadCatalog(Signed(good,good),key).Files.Count);
			Assert.Contains("assinatura",Assert.Throws<InvalidDataException>(()=>InstallerEngine.ReadCatalog(Signed(good,Encoding.UTF8.GetBytes("other")),key)).Message);
			// A correctly signed catalogue is still refused when it lists notes.txt, and the error
			// names that file.
			catalog.Files[0].Path="notes.txt";var bad=Encoding.UTF8.GetBytes(Core.Json().Serialize(catalog));
			Assert.Contains("notes.txt",Assert.Throws<InvalidDataException>(()=>InstallerEngine.ReadCatalog(Signed(bad,bad),key)).Message);
		}

		[Fact]
		public void PathsThatLeaveTheFolderAreRefused(){
			var root=Support.NewFolder();
			Assert.Throws<InvalidDataException>(()=>Core.SafePath(root,"../outside.dll"));
			// Empty, rooted, dot-segment, empty-segment and backslash paths are each refused,
			// while a plain nested path passes.
			foreach(var path in new[]{"","/etc/passwd","Data/../main.exe","Data//x","./main.exe","Data\\x"})Assert.Throws<InvalidDataException>(()=>Core.ValidateRelativePath(path));
			Core.ValidateRelativePath("Data/World1/Terrain.att");
		}

		[Fact]
		public void CopyWithAnotherHashIsRefusedAndRemoved(){
			var temp=Path.Combine(Support.NewFolder(),"file.tmp");var entry=new Entry{Path="main.exe",Size=4,Sha256=Core.Hash(new byte[]{1,2,3,4})};
			// The data has the same size as the entry but a different last byte, so only the hash
			// check can catch it; afterwards the temp file must be gone.
			Assert.Throws<InvalidDataException>(()=>Core.CopyVerified(new MemoryStream(new byte[]{1,2,3,5}),temp,entry,CancellationToken.None));
			Assert.False(File.Exists(temp));
		}

		[Fact]
		public void RecoverUndoesACrashedInstall(){
			var root=Support.NewFolder();var tx=Path.Combine(Core.Transactions(root),"crashed");Directory.CreateDirectory(Path.Combine(tx,"backup"));
			// Simulates a crash: main.exe has been half replaced and its backup kept, Solrovik.dll
			// has been newly added, and the journal still reads applying.
			File.WriteAllText(Path.Combine(tx,"backup","main.exe"),"old");File.WriteAllText(Path.Combine(root,"main.exe"),"half new");File.WriteAllText(Path.Combine(root,"Solrovik.dll"),"new");
			var journal=new Journal{Status="applying"};journal.Changes.Add(new Change{File=new Entry{Path="main.exe"},Existed=true});journal.Changes.Add(new Change{File=new Entry{Path="Solrovik.dll"},Existed=false});
			File.WriteAllText(Path.Combine(tx,"journal.json"),Core.Json().Serialize(journal));
			Core.Recover(root);
			Assert.Equal("old",File.ReadAllText(Path.Combine(root,"main.exe")));Assert.False(File.Exists(Path.Combine(root,"Solrovik.dll")));
			Assert.Equal("undone",Core.Json().Deserialize<Journal>(File.ReadAllText(Path.Combine(tx,"journal.json"))).Status);
		}
	}
}
