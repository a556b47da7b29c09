using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace AssemblyCSharp.Tests
{
	public class GameTests
	{
		const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

		static object Get(object target, string member)
		{
			var t = target as Type ?? target.GetType();
			object self = target is Type ? null : target;
			var f = t.GetField(member, All);
			return f != null ? f.GetValue(self) : t.GetProperty(member, All).GetValue(self);
		}

		static void Set(object target, string member, object value)
		{
			var t = target as Type ?? target.GetType();
			object self = target is Type ? null : target;
			var f = t.GetField(member, All);
			if (f != null) f.SetValue(self, value); else t.GetProperty(member, All).SetValue(self, value);
		}

		static object Call(object target, string method, params object[] args)
		{
			var t = target as Type ?? target.GetType();
			return t.GetMethods(All).First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(target is Type ? null : target, args);
		}

		static object Enum(ProgramHost host, string type, string value) => System.Enum.Parse(host.Type(type), value);

		[Fact]
		public void EnvironmentFromTheMainMenuFollowsTheStreamedFeedbackAndRecordsItsSession()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				host.Start();
				host.Send("wait 4s", "click \"Alice\"", "wait 2s");

				// The menu lists no entry while no feedback class is active (the licence gate), so the
				// test runs the main menu's own environment entry for the catalog item Valley.
				var entryType = host.Type("MMPageMainMenu+GameEntries+ParticlePlayEnvironment");
				var entry = entryType.GetConstructors(All).First(c => c.GetParameters().Length == 3 && c.GetParameters()[2].ParameterType == typeof(string))
					.Invoke(new[] { Enum(host, "MMPageMainMenu+SectionEnum", "Alive"), null, "Valley" });
				Call(entry, "Run");
				host.Send("wait 1s");

				var feedback = host.Static("Feedback", "instance");
				var terrainFeedback = Call(Get(feedback, "gameObject"), "GetComponent", host.Type("TerrainFeedback"));
				Set(terrainFeedback, "linkToWindSpeed", Enum(host, "Feedback+Links", "Reward"));
				Set(feedback, "linkToLight1", Enum(host, "Feedback+Links", "Inhibit"));
				host.Send("wait 2s");

				Assert.NotNull(server.WaitForReceived(m => m.StartsWith("<o") && m.Contains("Alive Environments") && m.Contains("Valley"), 3000));
				var links = (float[])host.Static("Feedback", "linkValues");
				var svclient = host.Static("SVClient", "instance");
				var linkEnum = host.Type("TeldeTix.Links.Enumeration.FeedbackLinkProperty");
				float reward = (float)Get(Call(svclient, "FindLinkProperty", System.Enum.Parse(linkEnum, "Reward")), "RangedResult");
				float inhibit = (float)Get(Call(svclient, "FindLinkProperty", System.Enum.Parse(linkEnum, "Inhibit")), "RangedResult");
				Assert.Equal(reward, links[1]);
				Assert.Equal(inhibit, links[2]);
				Assert.Equal(Math.Min(reward, inhibit), links[4]);
				var terrain = Get(host.Type("UnityEngine.Terrain"), "activeTerrain");
				// TerrainFeedback reads in Update the values Feedback took in the last frame's OnGUI.
				Assert.InRange((float)Get(Get(terrain, "terrainData"), "wavingGrassStrength"), reward - 0.05f, reward + 0.05f);
				var light = Get(feedback, "light1");
				Assert.True((float)Get(light, "intensity") < 1f);

				host.Send("key Escape", "wait 1s");
				Assert.Equal("MainMenu", Get(host.Type("UnityEngine.Application"), "loadedLevelName"));
				Assert.NotNull(server.WaitForReceived(m => m.StartsWith("<p"), 3000));
				host.Stop();
			}
		}
	}
}
