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
			return t.GetMethods(All).First(m => m.Name == method && !m.IsGenericMethodDefinition && m.GetParameters().Length == args.Length
				&& m.GetParameters().Select((p, i) => args[i] == null || p.ParameterType.IsInstanceOfType(args[i]) || (p.ParameterType.IsByRef && p.ParameterType.GetElementType().IsInstanceOfType(args[i]))).All(ok => ok))
				.Invoke(target is Type ? null : target, args);
		}

		static object Enum(ProgramHost host, string type, string value) => System.Enum.Parse(host.Type(type), value);

		/// <summary>A type of the plug-in stand-ins, which the program's assembly references.</summary>
		static Type Plugin(ProgramHost host, string name) => host.Type("Feedback").GetField("bleach").FieldType.BaseType.Assembly.GetType(name, true);

		static object NewObject(ProgramHost host, string name) => Activator.CreateInstance(host.Type("UnityEngine.GameObject"), name);

		static object Add(object gameObject, Type component) => Call(gameObject, "AddComponent", component);

		/// <summary>A scene's Feedback object whose Reward and Inhibit the test sets (the sliders' mode).</summary>
		static object FeedbackObject(ProgramHost host)
		{
			var feedback = Add(NewObject(host, "Feedback"), host.Type("Feedback"));
			Set(feedback, "showSlidersInFinal", true);
			return feedback;
		}

		static void SetLink(ProgramHost host, string link, float value) => ((float[])host.Static("Feedback", "linkValues"))[(int)Enum(host, "Feedback+Links", link)] = value;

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
				// The stream may have moved on by a packet since Feedback's last OnGUI read it.
				Assert.InRange(links[1], reward - 0.05f, reward + 0.05f);
				Assert.InRange(links[2], inhibit - 0.05f, inhibit + 0.05f);
				Assert.InRange(links[4], Math.Min(reward, inhibit) - 0.05f, Math.Min(reward, inhibit) + 0.05f);
				var terrain = Get(host.Type("UnityEngine.Terrain"), "activeTerrain");
				// TerrainFeedback reads in Update the values Feedback took in the last frame's OnGUI.
				Assert.InRange((float)Get(Get(terrain, "terrainData"), "wavingGrassStrength"), reward - 0.05f, reward + 0.05f);
				var light = Get(feedback, "light1");
				// Light 1 (intensity 1 as placed) dims with Inhibit down to allLightsMin (0.1).
				Assert.InRange((float)Get(light, "intensity"), 0.1f + 0.9f * links[2] - 0.05f, 0.1f + 0.9f * links[2] + 0.05f);

				host.Send("key Escape", "wait 1s");
				Assert.Equal("MainMenu", Get(host.Type("UnityEngine.Application"), "loadedLevelName"));
				// Feedback stopped the recording on its way out: the server saved Alice's Valley session.
				Assert.NotEmpty(Directory.GetFiles(Path.Combine(server.DataFolder, "users", "Alice", "sessions"), "* Valley.xml"));
				host.Stop();
			}
		}
	

		[Fact]
		public void ControllersParticleEffectsAndImageEffectsFollowTheLinksTheyRead()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				host.Start();
				host.Send("wait 2s");
				var feedback = FeedbackObject(host);
				var reward = Enum(host, "Feedback+Links", "Reward");

				// Supernova: the global manipulator 0, one emitter and the camera's godrays.
				var playground = Add(NewObject(host, "Playground Manager"), Plugin(host, "ParticlePlayground.PlaygroundC"));
				var manipulator = Activator.CreateInstance(Plugin(host, "ParticlePlayground.ManipulatorObjectC"));
				Call(Get(playground, "manipulators"), "Add", manipulator);
				var emitter = Add(NewObject(host, "Stars"), Plugin(host, "ParticlePlayground.PlaygroundParticlesC"));
				var camera = NewObject(host, "Main Camera");
				var supernova = Add(NewObject(host, "Supernova"), host.Type("Supernova"));
				var particles = Array.CreateInstance(emitter.GetType(), 1);
				particles.SetValue(emitter, 0);
				Set(supernova, "particles", particles);
				Set(supernova, "additionalExplosions", Array.CreateInstance(host.Type("Supernova+AdditionalExplosion"), 0));
				Set(supernova, "godrays", Add(camera, Plugin(host, "Aubergine.PP_Godrays")));
				Set(supernova, "supernovaPrefab", NewObject(host, "Supernova Star"));
				foreach (var link in new[] { "linkToParticleSize", "linkToAttractorStrength", "linkToGodrays" })
					Set(supernova, link, reward);
				// The bleach image effect on the camera, and a pulsing HP sizer.
				var bleach = Add(camera, host.Type("Aubergine.PP_Bleach"));
				Set(bleach, "linkToOpacity", reward);
				var sizer = Add(NewObject(host, "Orb"), host.Type("HPObjectSizer"));

				host.Send("wait 2");
				SetLink(host, "Reward", 0.45f);
				host.Send("wait 3");
				Assert.Equal(0.5f, (float)Get(emitter, "scale"), 3);
				Assert.Equal(0.5f, (float)Get(manipulator, "strength"), 3);
				Assert.Equal(0.5f, (float)Get(Get(supernova, "godrays"), "intensity"), 3);
				Assert.Equal(0.45f, (float)Get(bleach, "opacity"), 3);
				Assert.Equal("Attractor", Get(manipulator, "type").ToString());

				// Reward 0 freezes the sizer's pulse; past the switch time the attractor turns repellent
				// and the supernova star shows.
				SetLink(host, "Reward", 0f);
				host.Send("wait 2");
				var scale = Get(Get(sizer, "transform"), "localScale");
				Call(feedback, "SetSessionProgress", 0.95f);
				host.Send("wait 5");
				Assert.Equal(scale, Get(Get(sizer, "transform"), "localScale"));
				Assert.Equal("Repellent", Get(manipulator, "type").ToString());
				Assert.True((bool)Get(Get(supernova, "supernovaPrefab"), "activeSelf"));
				Assert.Equal(0f, (float)Get(bleach, "opacity"), 3);
				host.Stop();
			}
		}
	
		[Fact]
		public void EnvironmentSetLoadsItsSceneAndAdvancesToTheNextEnvironmentWhenItsIntervalRunsOut()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				host.Start();
				host.Send("wait 2s");
				var levels = host.Type("LevelManager");
				var er = Enum(host, "LevelManager+Pack", "ER");
				// The Andromeda set: six presets of one scene; the shortest interval (0.1 min) is stored.
				Call(levels, "SetEnvironmentsSwitchingInterval", er, "Andromeda", 0.01f);
				Call(levels, "LoadEnvironment", er, "Andromeda", 4);
				host.Send("wait 2");
				Assert.Equal("OldParticleSystem", Get(host.Type("UnityEngine.Application"), "loadedLevelName"));
				var feedback = host.Static("Feedback", "instance");
				// The feedback session lasts 80% of the stay: (int)(6 s * 0.8).
				Assert.Equal(4, (int)Get(feedback, "SessionDurationInSec"));

				host.Send("wait 5s");
				Assert.Same(feedback, host.Static("Feedback", "instance"));
				host.Send("wait 2s");
				// The next entry's scene is loaded afresh.
				Assert.Equal(5, (int)Get(levels, "CurrentLevelIndex"));
				Assert.NotSame(feedback, host.Static("Feedback", "instance"));

				// Past the last entry the set wraps to its first and moves on to its next set.
				host.Send("wait 7s");
				Assert.Equal(0, (int)Get(levels, "CurrentLevelIndex"));
				Assert.Equal("Flying", Get(levels, "CurrentSet"));
				// The new scene's Feedback starts the Flying set's first environment.
				Assert.NotNull(server.WaitForReceived(m => m.StartsWith("<o") && m.Contains("R='Aliens'"), 2000));
				host.Stop();
			}
		}
	
		[Fact]
		public void MusicFeedbackPlaysItsSetOneSongAfterAnotherAndFollowsTheMusicLink()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				host.Start();
				host.Send("wait 2s");
				var feedback = FeedbackObject(host);
				Set(feedback, "linkToMusic", Enum(host, "Feedback+Links", "Reward"));
				Add(NewObject(host, "MasterAudio"), Plugin(host, "MasterAudio"));
				var clipType = host.Type("UnityEngine.AudioClip");
				var clips = Array.CreateInstance(clipType, 2);
				clips.SetValue(Call(clipType, "Create", "Song A", 22050, 1, 44100, false), 0);
				clips.SetValue(Call(clipType, "Create", "Song B", 22050, 1, 44100, false), 1);
				var set = Add(NewObject(host, "Calm"), host.Type("MusicSet"));
				Set(set, "setName", "Calm");
				Set(set, "audioClips", clips);
				var music = Add(NewObject(host, "Music"), host.Type("MusicFeedback"));
				Set(music, "gameName", "Valley");
				var source = Add(Get(music, "gameObject"), host.Type("UnityEngine.AudioSource"));
				Set(music, "audioSource", source);
				var sets = Array.CreateInstance(set.GetType(), 1);
				sets.SetValue(set, 0);
				Set(music, "musicSets", sets);
				host.Send("wait 2");
				SetLink(host, "Reward", 0.2f);
				host.Send("wait 2");

				// One set and no saved choice: its first song plays; the music link sets the master volume.
				Assert.True((bool)Get(source, "isPlaying"));
				Assert.Equal("Song A", Get(Get(source, "clip"), "name"));
				Assert.Equal(0.2f * (1 - 0.175f) + 0.175f, (float)Get(Plugin(host, "MasterAudio"), "PlaylistMasterVolume"), 3);

				// A finished half-second song is followed by the next one of the set.
				host.Send("wait 25");
				Assert.True((bool)Get(source, "isPlaying"));
				Assert.Equal("Song B", Get(Get(source, "clip"), "name"));
				host.Stop();
			}
		}
	
		[Fact]
		public void ChosenCustomSongPlaysUntilTheLengthTheDisplayReports()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				host.Start();
				host.Send("wait 2s");
				// The user's music folder (under Documents) holds a 4-second WAV (8-bit mono at 1000 Hz), chosen last time with custom music on.
				var customAudio = Add(NewObject(host, "CustomAudio"), host.Type("CustomAudio"));
				string song = Path.Combine((string)Get(customAudio, "fullPathToAudioFolder"), "test song " + Guid.NewGuid().ToString("N") + ".wav");
				try
				{
					using (var wav = new BinaryWriter(File.Create(song)))
					{
						wav.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); wav.Write(36 + 4000); wav.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); wav.Write(16);
						wav.Write((short)1); wav.Write((short)1); wav.Write(1000); wav.Write(1000); wav.Write((short)1); wav.Write((short)8);
						wav.Write(System.Text.Encoding.ASCII.GetBytes("data")); wav.Write(4000); wav.Write(Enumerable.Repeat((byte)128, 4000).ToArray());
					}
					Set(host.Type("CustomAudio"), "ForceUpdateAudioList", true);
					Call(host.Type("UnityEngine.PlayerPrefs"), "SetInt", "ValleyMusicFeedback_useCustomMusic", 1);
					Call(host.Type("UnityEngine.PlayerPrefs"), "SetString", "ValleyMusicFeedback_lastPlayedSong", Path.GetFileName(song));
					host.Send("wait 2");
					var music = Add(NewObject(host, "Music"), host.Type("MusicFeedback"));
					Set(music, "gameName", "Valley");
					Set(music, "audioSource", Add(Get(music, "gameObject"), host.Type("UnityEngine.AudioSource")));
					Set(music, "musicSets", Array.CreateInstance(host.Type("MusicSet"), 0));
					Func<int> plays = () => server.Received.Count(m => m.Contains("A='PlayAudioFile' L='" + song + "'"));

					// Past the client's 2-second wait for the length, the song still plays and is not asked for again.
					host.Send("wait 3s");
					Assert.Equal("PLAYING", host.Static("CustomAudio", "audioState").ToString());
					Assert.Equal(1, plays());
					// At its end the one-song list starts it again.
					host.Send("wait 3s");
					Assert.Equal(2, plays());
					Assert.DoesNotContain("INVALID PROPERTY RESPONSE COUNT", host.Stop());
				}
				finally
				{
					File.Delete(song);
				}
			}
		}

		[Fact]
		public void CoinCollectorFollowsHeartRateAndHrvAndScoresThePickedCoin()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				host.Start();
				host.Send("wait 3s");
				var go = host.Type("UnityEngine.GameObject");
				// The coin prefab: a falling, spinning trigger tagged Coin.
				var coin = NewObject(host, "Coin");
				Set(coin, "tag", "Coin");
				Add(coin, host.Type("UnityEngine.MeshRenderer"));
				Set(Add(coin, host.Type("UnityEngine.BoxCollider")), "isTrigger", true);
				Add(coin, host.Type("CoinPickupScript"));
				Call(host.Type("UnityEngine.Player"), "AddResource", "Coin", coin);
				// The collector (a kinematic body), the thrower at the origin and the game's session starter.
				var collector = NewObject(host, "Collector");
				var material = Activator.CreateInstance(host.Type("UnityEngine.Material"), Call(host.Type("UnityEngine.Shader"), "Find", "Diffuse"));
				Set(Add(collector, host.Type("UnityEngine.MeshRenderer")), "material", material);
				Add(collector, host.Type("UnityEngine.BoxCollider"));
				Set(Add(collector, host.Type("UnityEngine.Rigidbody")), "isKinematic", true);
				Add(collector, host.Type("ObjectCollector"));
				var thrower = Add(NewObject(host, "Thrower"), host.Type("ObjectThrower"));
				Set(thrower, "objectThrow", Get(coin, "transform"));
				Set(thrower, "objectCollector", Get(collector, "transform"));
				var game = NewObject(host, "MiniGame");
				Add(game, host.Type("MiniGame"));
				Add(game, host.Type("MiniGamePoints"));
				host.Send("wait 1s");

				Assert.NotNull(server.WaitForReceived(m => m.StartsWith("<o"), 3000));
				var links = (float[])host.Static("ServerData", "linkProperty");
				float Link(string name) => links[(int)Enum(host, "ServerData+LinkProperty", name)];
				// The collector's x follows the heart rate (0.225..0.6 over -0.1..5.1), its width the HRV.
				var transform = Get(collector, "transform");
				float hr = Math.Clamp((Link("HEART_RATE") - 0.225f) / 0.375f, 0, 1);
				Assert.InRange((float)Get(Get(transform, "position"), "x"), -0.1f + 5.2f * hr - 0.3f, -0.1f + 5.2f * hr + 0.3f);
				Assert.InRange((float)Get(Get(transform, "localScale"), "x"), Math.Clamp(Link("HRV"), 0, 1) * 1.6f + 0.15f - 0.1f, Math.Clamp(Link("HRV"), 0, 1) * 1.6f + 0.15f + 0.1f);

				// Coins come every 0.4 s in a pacer lane (x 0..5), one breath of fall above the collector.
				var coins = (Array)Call(go, "FindGameObjectsWithTag", "Coin");
				Assert.InRange(coins.Length, 1, 4);
				float lane = (float)Get(Get(Get(coins.GetValue(0), "transform"), "position"), "x");
				Assert.InRange(lane, 0f, 5f);

				// A coin that reaches the collector is picked: 100 points, and it is gone.
				Set(Get(coins.GetValue(0), "transform"), "position", Get(transform, "position"));
				host.Send("wait 2");
				Assert.Equal(100, (int)host.Static("MiniGamePoints", "points"));
				Assert.DoesNotContain(coins.GetValue(0), ((Array)Call(go, "FindGameObjectsWithTag", "Coin")).Cast<object>());
				host.Stop();
			}
		}
	
		[Fact]
		public void EffectsLibraryLaunchesANamedEffectOnItsTarget()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				host.Start();
				host.Send("wait 2s");
				// The effect prefab (an asset, so it does not run itself): the named effect "Fiery
				// Explosion" with a one-second light flash.
				var prefab = NewObject(host, "Fiery Explosion");
				var flash = NewObject(host, "Flash");
				Set(Get(flash, "transform"), "parent", Get(prefab, "transform"));
				Call(host.Type("UnityEngine.Player"), "AddResource", "Effects/Fiery Explosion", prefab);
				var explosion = Add(prefab, host.Type("FieryExplosion"));
				Set(explosion, "effectName", "Fiery Explosion");
				Set(Add(flash, host.Type("UnityEngine.Light")), "intensity", 2f);
				Add(flash, host.Type("LightRMFX"));
				Add(flash, host.Type("DurationTimingRMFX"));
				// A launcher aimed at a specified target, launched as the demo's button bar does.
				var target = NewObject(host, "Target Dummy");
				var launcher = Add(NewObject(host, "Launcher"), host.Type("DemoEffectLauncherRMFX"));
				Set(launcher, "launchThisEffect", explosion);
				Set(launcher, "effectSource", NewObject(host, "Caster"));
				Set(launcher, "effectTarget", target);
				Set(launcher, "sourceResponderRequired", false);
				Set(launcher, "targeting", Enum(host, "DemoEffectLauncherRMFX+TargetingMethod", "Use_Specified_Target"));
				host.Send("wait 1");
				Call(launcher, "Launch");
				host.Send("wait 10");

				float elapsed = 0;
				Assert.Equal("Launched <i>Fiery Explosion</i> targeting <i>Target Dummy</i>", Call(host.Type("RMFXCore"), "GetDisplayMessage", 0u, elapsed));
				var live = Call(host.Type("UnityEngine.Object"), "FindObjectOfType", host.Type("LightRMFX"));
				Assert.NotNull(live);
				Assert.Same(target, Get(Call(host.Type("UnityEngine.Object"), "FindObjectOfType", host.Type("FieryExplosion")), "effectTarget"));
				Assert.Equal(2f, (float)Get(Call(live, "GetComponent", host.Type("UnityEngine.Light")), "intensity"), 3);

				// After its one second the flash goes dark and the effect removes itself.
				host.Send("wait 1s");
				Assert.Null(Call(host.Type("UnityEngine.Object"), "FindObjectOfType", host.Type("FieryExplosion")));
				host.Stop();
			}
		}
	
		[Fact]
		public void CumulativeValueRisesAtItsSpeedFallsAtHalfAndHoldsInsideTheDeadBand()
		{
			var host = new ProgramHost();
			var time = host.Type("UnityEngine.Time");
			Set(time, "s_DeltaTime", 0.02f);
			var feedback = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(host.Type("Feedback"));
			float Increment(float cumulative, float live) => (float)Call(feedback, "Increment", 0f, 1f, cumulative, live, 0.5f);

			// Speed 0.5 at a 0.02 s step: up 0.01, down 0.005 a step.
			Assert.Equal(0.51f, Increment(0.5f, 0.9f), 5);
			Assert.Equal(0.495f, Increment(0.5f, 0.1f), 5);
			Assert.Equal(0.5f, Increment(0.5f, 0.505f), 5);
			Assert.Equal(0.5f, Increment(0.5f, 0.497f), 5);
			// A live value at the top always pushes up, clamped to the range.
			Assert.Equal(1f, Increment(0.995f, 1f), 5);
			Assert.Equal(0f, Increment(0.002f, 0f), 5);
			// Stopped time (a pausing alert) moves nothing.
			Set(time, "timeScale", 0f);
			Assert.Equal(0.5f, Increment(0.5f, 1f), 5);
		}

		[Fact]
		public void LinkWeightingRescalesTheFeedbackWindowThenShapesIt()
		{
			var host = new ProgramHost();
			var feedback = host.Type("Feedback");
			float Weighted(float value, string weighting, bool window, float low, float high) =>
				(float)Call(feedback, "GetWeightedLinkValue", value, Enum(host, "Feedback+LerpWeighting", weighting), window, low, high);

			Assert.Equal(0.5f, Weighted(0.5f, "None", true, 0.4f, 0.6f), 5);
			Assert.Equal(0f, Weighted(0.3f, "None", true, 0.4f, 0.6f), 5);
			Assert.Equal(1f, Weighted(0.7f, "None", true, 0.4f, 0.6f), 5);
			Assert.Equal(0.5625f, Weighted(0.55f, "Exponential", true, 0.4f, 0.6f), 5);
			Assert.Equal(0.0625f, Weighted(0.5f, "DoubleExponential", false, 0.4f, 0.6f), 5);
			Assert.Equal(0.7071f, Weighted(0.5f, "Logarithmic", false, 0f, 1f), 4);
			Assert.Equal(0.9170f, Weighted(0.5f, "TripleLogarithmic", false, 0f, 1f), 4);
		}

		[Fact]
		public void SessionClockRunsBackTwentyTimesFasterAfterTheFullDurationThenForwardAgain()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				host.Start();
				host.Send("wait 2s");
				var feedback = FeedbackObject(host);
				host.Send("wait 2");
				int duration = (int)Get(feedback, "SessionDurationInSec");
				// The way back lasts duration/20, at least 20 s.
				float multiplier = duration / Math.Max(duration / 20f, 20f);
				Assert.Equal(multiplier, (float)Call(feedback, "GetBackwardSpeedMultiplier"), 4);

				Call(feedback, "SetSessionProgress", 1f);
				host.Send("wait 2");
				Assert.False((bool)Get(feedback, "ProgressForward"));
				float start = (float)Call(feedback, "GetSessionTime");
				host.Send("wait 50");
				float back = start - (float)Call(feedback, "GetSessionTime");
				Assert.InRange(back, multiplier * 0.9f, multiplier * 1.1f);

				// Near the start the clock turns forward again at real speed.
				Call(feedback, "SetSessionProgress", 0.5f / duration);
				host.Send("wait 10");
				Assert.True((bool)Get(feedback, "ProgressForward"));
				start = (float)Call(feedback, "GetSessionTime");
				host.Send("wait 50");
				Assert.InRange((float)Call(feedback, "GetSessionTime") - start, 0.9f, 1.1f);
				host.Stop();
			}
		}
	
		[Fact]
		public void EnvironmentShowsOnlyTimedButtonlessSuggestionsAndAnswersEveryOne()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				host.Start();
				host.Send("wait 2s");
				Call(host.Type("LoadingScreen"), "LoadLevel", "Petals of Light");
				host.Send("wait 5");

				server.Send("<c G='DisplayText' E='Relax your shoulders' H='1' L='NoButtons'/>");
				string screen = host.Send("wait 25", "screen");
				Assert.Contains("Relax your shoulders", screen);
				// Its second over, the suggestion closes.
				Assert.DoesNotContain("Relax your shoulders", host.Send("wait 2s", "screen").Substring(screen.Length));

				// A suggestion with buttons is not shown in an environment; both are answered at once.
				server.Send("<c G='DisplayText' E='Shall we go on?' H='5' L='YesNo'/>");
				int shown = host.Output.ToString().Length;
				Assert.DoesNotContain("Shall we go on?", host.Send("wait 25", "screen").Substring(shown));
				Assert.Equal(2, server.Received.Count(m => m.Contains("SuggestionTextResponse")));
				host.Stop();
			}
		}
	
		[Fact]
		public void EnvironmentStopsTimeMutesAndZeroesFeedbackWhileTheSessionIsPaused()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				host.Start();
				host.Send("wait 2s");
				Call(host.Type("LoadingScreen"), "LoadLevel", "Petals of Light");
				host.Send("wait 10");
				var time = host.Type("UnityEngine.Time");
				var listener = host.Type("UnityEngine.AudioListener");

				server.Send("<c G='SessionPause' H='0'/>");
				string screen = host.Send("wait 10", "screen");
				Assert.Contains("Session Paused", screen);
				Assert.Equal(0f, (float)Get(time, "timeScale"));
				Assert.Equal(0f, (float)Get(listener, "volume"));
				var links = (float[])host.Static("Feedback", "linkValues");
				Assert.Equal(0f, links[1]);
				Assert.Equal(0f, links[2]);

				server.Send("<c G='SessionResume'/>");
				host.Send("wait 10");
				Assert.Equal(1f, (float)Get(time, "timeScale"));
				Assert.Equal(1f, (float)Get(listener, "volume"));
				Assert.NotEqual(0f, ((float[])host.Static("Feedback", "linkValues"))[1]);
				host.Stop();
			}
		}
	}
}
