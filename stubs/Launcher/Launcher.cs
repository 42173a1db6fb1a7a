// Stand-in for SolrovikLauncher.exe, the game's launcher, which cannot be had here: it only
// prints what the installer wrote into the SolrovikLauncher.json beside it, then exits.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

static class Launcher
{
	static void Main()
	{
		var path=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"SolrovikLauncher.json");
		var config=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(path));
		Console.WriteLine("SolrovikLauncher (stand-in): GameDirectory="+config["GameDirectory"]+" FeedUrl="+config["FeedUrl"]);
	}
}
