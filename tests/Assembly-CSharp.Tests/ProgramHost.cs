using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using BiofeedbackServerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AssemblyCSharp.Tests
{
	/// <summary>
	/// Loads the program (with its engine and plug-ins) afresh, as a new process would, so that each
	/// test starts from the program's own start with clean static state, and runs it through Startup.
	/// </summary>
	public sealed class ProgramHost
	{
		static readonly string[] Fresh = { "Assembly-CSharp", "UnityEngine", "Plugins" };
		readonly Assembly program;
		readonly Assembly engine;

		public StringWriter Output { get; } = new StringWriter();

		public ProgramHost()
		{
			var context = new FreshContext();
			program = context.LoadFromAssemblyName(new AssemblyName("Assembly-CSharp"));
			engine = context.LoadFromAssemblyName(new AssemblyName("UnityEngine"));
		}

		public Type Type(string name)
		{
			return program.GetType(name) ?? engine.GetType(name, true);
		}

		public object Static(string type, string member)
		{
			var t = Type(type);
			var f = t.GetField(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
			return f != null ? f.GetValue(null) : t.GetProperty(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		}

		/// <summary>Runs Startup with the script; returns what the player printed.</summary>
		public string Run(string script, int frameLimit, string edition = "Alive", bool realTime = true)
		{
			var options = Options(new StringReader(script), frameLimit, realTime);
			Type("Startup").GetMethod("Run").Invoke(null, new[] { options, edition });
			EndOfProcess();
			return Output.ToString();
		}

		readonly ScriptFeed feed = new ScriptFeed();
		Thread player;

		/// <summary>
		/// Starts the program on its own thread with a script fed line by line by Send: between two
		/// Sends the player waits for its next line, so the test may read and set the program's state.
		/// </summary>
		public void Start(string edition = "Alive")
		{
			var options = Options(feed, 0, true);
			player = new Thread(() =>
			{
				Type("Startup").GetMethod("Run").Invoke(null, new[] { options, edition });
				EndOfProcess();
			}) { IsBackground = true };
			player.Start();
			WaitForPlayer();
		}

		/// <summary>Hands the player script lines and returns once it asks for the next one (or has ended).</summary>
		public string Send(params string[] lines)
		{
			foreach (var line in lines)
			{
				feed.Add(line);
				WaitForPlayer();
			}
			return Output.ToString();
		}

		void WaitForPlayer()
		{
			while (!feed.WaitForReader(100) && player.IsAlive) { }
		}

		public bool HasQuit => !player.IsAlive;

		/// <summary>Quits as the user closing the window would, and waits for the player to end.</summary>
		public string Stop()
		{
			feed.Add("quit");
			feed.End();
			player.Join(TimeSpan.FromSeconds(30));
			return Output.ToString();
		}

		/// <summary>The server stand-in on the client's port, with a fresh data folder.</summary>
		public static BiofeedbackServer StartServer(TextWriter log = null)
		{
			var server = new BiofeedbackServer(20204, Path.Combine(Path.GetTempPath(), "server-test-" + Guid.NewGuid().ToString("N")), log ?? TextWriter.Null);
			server.Start();
			return server;
		}

		object Options(TextReader script, int frameLimit, bool realTime)
		{
			var options = Activator.CreateInstance(Type("UnityEngine.PlayerOptions"));
			Set(options, "Script", script);
			Set(options, "FrameLimit", frameLimit);
			Set(options, "DataFolder", Path.Combine(Path.GetTempPath(), "player-test-" + Guid.NewGuid().ToString("N")));
			Set(options, "Output", TextWriter.Synchronized(Output));
			Set(options, "RealTime", realTime);
			return options;
		}

		/// <summary>
		/// What the end of the process would do: the program's socket closes, so its receive thread
		/// (a foreground thread) ends instead of outliving the run in the test process.
		/// </summary>
		void EndOfProcess()
		{
			var client = Static("SVClient", "instance");
			if (client != null)
				client.GetType().GetMethod("CloseConnection", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(client, null);
		}

		public int FrameCount => (int)Type("UnityEngine.Time").GetProperty("frameCount").GetValue(null);

		/// <summary>
		/// Behind the feedback licence gate: the class's product status is set to Registered in the program's own
		/// state (the stand-in registers none). Returns the status it had, so a test can show the gate held.
		/// </summary>
		public string ActivateFeedbackClass(string name)
		{
			object client = Static("SVClient", "instance");
			object feedbackClass = client.GetType().GetMethod("FindFeedbackClass", new[] { typeof(string) }).Invoke(client, new object[] { name });
			FieldInfo status = feedbackClass.GetType().GetField("ProductStatus");
			string before = status.GetValue(feedbackClass).ToString();
			status.SetValue(feedbackClass, Enum.Parse(status.FieldType, "Registered"));
			return before;
		}

		static void Set(object target, string field, object value)
		{
			target.GetType().GetField(field).SetValue(target, value);
		}

		/// <summary>A script the test writes as it goes; ReadLine blocks the player until a line comes.</summary>
		sealed class ScriptFeed : TextReader
		{
			readonly BlockingCollection<string> lines = new BlockingCollection<string>();
			readonly SemaphoreSlim reading = new SemaphoreSlim(0);

			public void Add(string line) => lines.Add(line);
			public void End() => lines.CompleteAdding();
			public bool WaitForReader(int milliseconds) => reading.Wait(milliseconds);

			public override string ReadLine()
			{
				reading.Release();
				try { return lines.Take(); }
				catch (InvalidOperationException) { return null; }
			}
		}

		sealed class FreshContext : AssemblyLoadContext
		{
			public FreshContext() : base(isCollectible: false) { }

			protected override Assembly Load(AssemblyName name)
			{
				if (Array.IndexOf(Fresh, name.Name) < 0) return null;
				return LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"));
			}
		}
	}
}
