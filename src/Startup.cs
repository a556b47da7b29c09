using System;
using System.IO;
using UnityEngine;

/// <summary>
/// The program's start: does what the player and the scenes (not in this repository) would do. It
/// registers the ProjectManifest prefab and, per scene name that the code loads, the root objects
/// and components that the scene's driver needs, then runs the player from scene Connect.
/// Fields that a scene would wire in the inspector get blank placeholder objects.
/// </summary>
public static class Startup
{
	public const string Usage =
		"Usage: Assembly-CSharp [--script FILE|-] [--frames N] [--screen WxH] [--edition NAME] [--data DIR]";

	public static int Main(string[] args)
	{
		var options = new PlayerOptions { DataFolder = "player-data" };
		string edition = "Alive";
		for (int i = 0; i < args.Length; i++)
		{
			string value = i + 1 < args.Length ? args[i + 1] : null;
			switch (args[i])
			{
				case "--script": options.Script = value == "-" ? Console.In : new StreamReader(value); i++; break;
				case "--frames": options.FrameLimit = int.Parse(value); i++; break;
				case "--screen":
					var size = value.Split('x');
					options.ScreenWidth = int.Parse(size[0]);
					options.ScreenHeight = int.Parse(size[1]);
					i++;
					break;
				case "--edition": edition = value; i++; break;
				case "--data": options.DataFolder = value; i++; break;
				default: Console.WriteLine(Usage); return args[i] == "--help" ? 0 : 2;
			}
		}
		return Run(options, edition);
	}

	/// <summary>Registers the manifest and the scene table, then runs the player.</summary>
	public static int Run(PlayerOptions options, string edition)
	{
		var manifest = new GameObject("ProjectManifest");
		manifest.AddComponent<ProjectManifest>().Version = edition;
		Player.AddResource("ProjectManifest", manifest);

		Player.AddScene("Connect", () =>
		{
			var connection = new GameObject("ServerConnection");
			connection.AddComponent<ServerConnect>().renreTor = connection.AddComponent<SVClient>();
			new GameObject("ConnectGUI").AddComponent<ConnectGUI>();
		});
		Player.AddScene("MainMenu", () => new GameObject("MainMenuLayout").AddComponent<MainMenuLayout>());
		return Player.Run(options);
	}
}
