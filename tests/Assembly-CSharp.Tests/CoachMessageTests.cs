using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BiofeedbackServerStandIn;
using Xunit;

namespace AssemblyCSharp.Tests
{
	/// <summary>Coach encouragement and progress messages, the text-only technique pages and the mouse game, run from the program's start.</summary>
	public class CoachMessageTests
	{
		/// <summary>The text of a scene object's UI Text.</summary>
		static string Text(ProgramHost host, string name)
		{
			Type gameObject = host.Type("UnityEngine.GameObject");
			// If no object has this name, Find gives null and the GetComponent call below throws,
			// because it is an instance method invoked on null.
			object found = gameObject.GetMethod("Find").Invoke(null, new object[] { name });
			object text = gameObject.GetMethod("GetComponent", Type.EmptyTypes).MakeGenericMethod(host.Type("UnityEngine.UI.Text")).Invoke(found, null);
			return (string)text.GetType().GetProperty("text").GetValue(text);
		}

		[Fact]
		public void LessonBonusBringsTheServersProgressNoticeAndEncouragementToTheMainMenu()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = CoachTests.SignIn(server, "Alice");
				string signedIn = host.Send("screen");
				server.Send("<c G='n' L='TryingTooHard'/>");
				// Next on the server-directed page awards the lesson's bonus and asks the server where to go.
				string menu = host.Send("wait 2s", "click \"Next\"", "wait 3s", "screen");
				// Send returns all output so far. Cutting at the menu's length leaves only what
				// the click and wait produced.
				string notice = host.Send("click \"Show Next Time\"", "wait 1s", "screen").Substring(menu.Length);
				host.Stop();
				// The bonus message must name the lesson and carry 100 points.
				Assert.NotNull(server.WaitForReceived(m => m == "<c G='AwardBonus' f='Trying Too Hard' e='100' />", 5000));
				Assert.Contains("\"Alice\\n\\nLevel 1 (Novice) - 0 points\\n\\n0 sessions recorded. 30 more points to level 2.\"", signedIn);
				// The 100-point bonus takes Alice from 0 to 100 points and from level 1 to level
				// 4. It also counts as her one recorded session.
				Assert.Contains("\"Alice\\n\\nLevel 4 (Novice) - 100 points\\n\\n1 sessions recorded. 20 more points to level 5.\"", menu);
				// The notice waits until the welcome box is closed.
				Assert.Contains("\"Welcome to the Main Menu\"", menu);
				Assert.DoesNotContain("Great Job!", menu);
				Assert.Contains("\"Great Job!  Your stress control level is now 4.  Your rank is Novice.\"", notice);
			}
		}

		[Fact]
		public void TextOnlyTechniquePagesAreDrawnInTurnAndRecordTheirSessions()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = CoachTests.SignIn(server, "Alice");
				var titles = new[] { "Grounding and Melting", "Trying Too Hard to Relax", "Extended Mindfulness", "THE POWER OF MENTAL IMAGERY", "Remedial Clinic" };
				var screens = new string[titles.Length];
				string output = host.Send("screen");
				int i = 0;
				foreach (var page in new[] { "Grounding", "TryingTooHard", "ExtendedMindfulness", "MentalImagery", "RemedialClinic" })
				{
					server.Send("<c G='n' L='" + page + "'/>");
					string next = host.Send("wait 2s", "screen");
					// Keeps only the output since the previous page, so each entry holds one
					// page's screen.
					screens[i++] = next.Substring(output.Length);
					output = next;
				}
				host.Send("click \"Main Menu\"", "wait 2s");
				host.Stop();
				for (i = 0; i < titles.Length; i++)
				{
					// Each title must appear as the label at this fixed position. No other page's
					// title may appear among that page's lines.
					Assert.Contains("label 583 64 1337 145 \"" + titles[i] + "\"", screens[i]);
					for (int j = 0; j < titles.Length; j++)
						if (j != i)
							Assert.DoesNotContain("\"" + titles[j] + "\"", screens[i]);
				}
				Assert.Contains("\"Establish yourself in a sitting posture", screens[0]);
				Assert.Contains("\"Main Menu\"", screens[4]);
				// Field 5 of a quote-split "<o M='Limbus' Q='Techniques' R='x'" is x. Grounding
				// sends no such message, so there are four names for five pages.
				Assert.Equal(new[] { "Trying Too Hard", "Extended Mindfulness", "Mental Imagery", "Remedial Clinic" },
					server.Received.Where(m => m.StartsWith("<o M='Limbus' Q='Techniques'")).Select(m => m.Split('\'')[5]));
				// Field 3 of a quote-split "<b B='n' L='x'" is x. The last status must be the main
				// menu reached by the final click.
				Assert.Equal("MainMenu", server.Received.Last(m => m.StartsWith("<b B='n' L='")).Split('\'')[3]);
			}
		}

		[Fact]
		public void MouseGameCountsAHitWhenThePointerReachesTheSpriteAndStartsAgain()
		{
			using (var server = ProgramHost.StartServer())
			{
				File.WriteAllText(Path.Combine(server.DataFolder, "workshops", "Mouse.xml"), "<Workshop><CustomWorkshopPage><Name>Mouse</Name><Scene>Mouse Game</Scene></CustomWorkshopPage></Workshop>");
				var host = CoachTests.SignIn(server, "Alice");
				Type singleton = host.Type("Singleton`1").MakeGenericType(host.Type("CustomWorkshops"));
				object workshops = singleton.GetProperty("Instance").GetValue(null);
				Assert.True((bool)workshops.GetType().GetMethod("OpenSection").Invoke(workshops, new object[] { "Custom Workshop - Mouse" }));
				// The pointer away from the sprite (mid-screen), then onto it.
				host.Send("wait 3s", "click 1828 1050", "wait 4s", "click 200 200", "wait 1s");
				string missed = Text(host, "History Text");
				host.Send("click 960 540", "wait 10");
				string survived = Text(host, "Timer Text"), history = Text(host, "History Text");
				Type gameObject = host.Type("UnityEngine.GameObject");
				object sprite = gameObject.GetMethod("GetComponent", Type.EmptyTypes).MakeGenericMethod(host.Type("UnityEngine.SpriteRenderer"))
					.Invoke(gameObject.GetMethod("Find").Invoke(null, new object[] { "Avoider" }), null);
				PropertyInfo shown = sprite.GetType().GetProperty("enabled");
				bool hidden = !(bool)shown.GetValue(sprite);
				// A second touch while the sprite waits to come back is not counted.
				host.Send("click 200 200", "wait 10", "click 960 540", "wait 10", "click 200 200", "wait 3s");
				string again = Text(host, "Timer Text"), later = Text(host, "History Text");
				bool back = (bool)shown.GetValue(sprite);
				host.Stop();
				// No hit was counted while the pointer stayed off the sprite.
				Assert.Equal("", missed);
				Assert.Matches("^[0-9]+\\.[0-9]{2}$", survived);
				// Exactly one hit is recorded: a newline and then the time survived.
				Assert.Equal("\n" + survived, history);
				// History is unchanged, so the touch during the wait was not counted.
				Assert.Equal(history, later);
				Assert.True(hidden);
				Assert.True(back);
				// Under 2 seconds after the final 3-second wait: the timer was started again, not
				// kept running from the first run.
				Assert.True(float.Parse(again, System.Globalization.CultureInfo.InvariantCulture) < 2f, again);
			}
		}
	}
}
