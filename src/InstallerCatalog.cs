using System.Collections.Generic;
using System.IO;

namespace Solrovik
{
	// The signed catalogue and its entries, as the download server publishes them.
	public sealed class InstallerCatalog{public int Schema;public string Version;public Entry Archive;public List<Entry> Files;}
	public sealed class Entry{public string Path;public long Size;public string Sha256;}
	// Payload is the catalogue's JSON and Signature its RSA SHA-256 signature, both base64.
	internal sealed class Envelope{public string Payload;public string Signature;}
	// What the launcher reads from SolrovikLauncher.json.
	internal sealed class Config{public string FeedUrl;public string GameDirectory;}
	// Status is "applying" while files change, then "complete" or "undone".
	internal sealed class Journal{public string Status;public List<Change> Changes=new List<Change>();}
	internal sealed class Change{public Entry File;public bool Existed;}
	internal sealed class IndexEntry{public long Size;public string Sha256;public long LastWriteUtc;}
	internal static class VerifiedFiles
	{
		// Size and write time let a later check trust an unchanged file without hashing it again.
		public static IndexEntry Stamp(string path,Entry entry){return new IndexEntry{Size=entry.Size,Sha256=entry.Sha256.ToLowerInvariant(),LastWriteUtc=File.GetLastWriteTimeUtc(path).Ticks};}
		public static void Save(string root,Dictionary<string,IndexEntry> map){Core.AtomicText(Core.SafePath(root,".solrovik/verified-files.json"),Core.Json().Serialize(map));}
	}
}
