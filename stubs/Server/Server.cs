// Stand-in for the game's download server, which cannot be had here. It packs a client folder
// (by default the sample beside it) into client-<sha256>.zip, signs its catalogue with the test
// key whose public half the installer embeds, and serves both at the address in
// installer-endpoint.txt, with resume through "Range: bytes=N-". It sends the archive in small
// paced pieces, like a slow link, so that a download can be paused midway.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

static class Server
{
	static readonly Dictionary<string,string> served=new Dictionary<string,string>();

	static void Main(string[] args)
	{
		var here=AppDomain.CurrentDomain.BaseDirectory;
		var client=Path.GetFullPath(args.Length>0?args[0]:Path.Combine(here,"sample")).TrimEnd('/','\\');
		var catalogUri=new Uri(args.Length>1?args[1]:File.ReadAllText(Path.Combine(here,"installer-endpoint.txt")).Trim());
		var www=Path.Combine(here,"www");if(Directory.Exists(www))Directory.Delete(www,true);Directory.CreateDirectory(www);

		var files=new List<object>();byte[] zip;
		using(var buffer=new MemoryStream()){
			using(var archive=new ZipArchive(buffer,ZipArchiveMode.Create,true))
				foreach(var file in Directory.GetFiles(client,"*",SearchOption.AllDirectories).OrderBy(f=>f,StringComparer.Ordinal)){
					var data=File.ReadAllBytes(file);var name=file.Substring(client.Length+1).Replace('\\','/');
					using(var output=archive.CreateEntry(name,CompressionLevel.Optimal).Open())output.Write(data,0,data.Length);
					files.Add(new{Path=name,Size=data.LongLength,Sha256=Hash(data)});
				}
			zip=buffer.ToArray();
		}
		var zipName="client-"+Hash(zip)+".zip";File.WriteAllBytes(Path.Combine(www,zipName),zip);
		var payload=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new{Schema=1,Version="1.0.0",Archive=new{Path=zipName,Size=zip.LongLength,Sha256=Hash(zip)},Files=files}));
		byte[] signature;
		using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(File.ReadAllText(Path.Combine(here,"test-key.xml")));signature=rsa.SignData(payload,"SHA256");}
		File.WriteAllText(Path.Combine(www,"catalog.json"),new JavaScriptSerializer().Serialize(new{Payload=Convert.ToBase64String(payload),Signature=Convert.ToBase64String(signature)}));
		served[catalogUri.AbsolutePath]=Path.Combine(www,"catalog.json");served[new Uri(catalogUri,zipName).AbsolutePath]=Path.Combine(www,zipName);

		var listener=new HttpListener();listener.Prefixes.Add(catalogUri.GetLeftPart(UriPartial.Authority)+"/");listener.Start();
		Console.WriteLine("Serving "+catalogUri+" ("+zipName+", "+files.Count+" files from "+client+")");
		while(true){var context=listener.GetContext();ThreadPool.QueueUserWorkItem(_=>Answer(context));}
	}

	static string Hash(byte[] data){using(var sha=SHA256.Create())return String.Concat(sha.ComputeHash(data).Select(b=>b.ToString("x2")));}

	static void Answer(HttpListenerContext context)
	{
		var request=context.Request;var response=context.Response;var range=request.Headers["Range"];string path;
		try{
			if(request.HttpMethod!="GET"||!served.TryGetValue(request.Url.AbsolutePath,out path)){response.StatusCode=404;return;}
			var data=File.ReadAllBytes(path);long size=data.LongLength,offset=0;
			if(range!=null){
				var match=Regex.Match(range,@"^bytes=(\d+)-$");if(!match.Success||(offset=long.Parse(match.Groups[1].Value))>=size){response.StatusCode=404;return;}
				response.StatusCode=206;response.AddHeader("Content-Range","bytes "+offset+"-"+(size-1)+"/"+size);
			}
			response.ContentLength64=size-offset;
			for(long at=offset;at<size;at+=65536){response.OutputStream.Write(data,(int)at,(int)Math.Min(65536,size-at));Thread.Sleep(20);}
		}
		catch(Exception e){Console.WriteLine("  "+e.GetType().Name+": "+e.Message);}
		finally{Console.WriteLine(request.HttpMethod+" "+request.Url.AbsolutePath+(range!=null?" ("+range+")":"")+" -> "+response.StatusCode);try{response.Close();}catch(Exception){}}
	}
}
