using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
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
			var options = Activator.CreateInstance(Type("UnityEngine.PlayerOptions"));
			Set(options, "Script", new StringReader(script));
			Set(options, "FrameLimit", frameLimit);
			Set(options, "DataFolder", Path.Combine(Path.GetTempPath(), "player-test-" + Guid.NewGuid().ToString("N")));
			Set(options, "Output", TextWriter.Synchronized(Output));
			Set(options, "RealTime", realTime);
			Type("Startup").GetMethod("Run").Invoke(null, new[] { options, edition });
			return Output.ToString();
		}

		public int FrameCount => (int)Type("UnityEngine.Time").GetProperty("frameCount").GetValue(null);

		static void Set(object target, string field, object value)
		{
			target.GetType().GetField(field).SetValue(target, value);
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
