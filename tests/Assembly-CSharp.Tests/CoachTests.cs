using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BiofeedbackServerStandIn;
using Xunit;

namespace AssemblyCSharp.Tests
{
	/// <summary>Coach lessons, tests, custom workshops and the mouse game, run from the program's start.</summary>
	public class CoachTests
	{
		/// <summary>
		/// Signs the user in from the user list. The server keeps the main menu locked until the coach is
		/// done, and the HRV feedback class is set active behind its licence gate (the stand-in registers none).
		/// </summary>
		internal static ProgramHost SignIn(BiofeedbackServer server, string user)
		{
			var host = new ProgramHost();
			host.Start();
			host.Send("wait 3s");
			server.Send("<c G='SetAlwaysUnlockMainMenu' L='0'/>");
			host.ActivateFeedbackClass("HRV");
			host.Send("click \"" + user + "\"", "wait 2s");
			return host;
		}

		/// <summary>Alice (coach completed) signed in, then the server directs her to a coach page.</summary>
		/// <summary>Signs Alice in as a user who has not answered yet (no age, no sex) and opens the psych test.</summary>
		static ProgramHost OpenPsychTestAsNewUser(BiofeedbackServer server)
		{
			var host = SignIn(server, "Alice");
			object user = host.Static("ActiveUser", "instance");
			user.GetType().GetField("age", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(user, -1);
			user.GetType().GetField("sex", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(user, '\0');
			server.Send("<c G='n' L='PsychTest'/>");
			host.Send("wait 2s");
			return host;
		}

		static ProgramHost DirectedTo(BiofeedbackServer server, string page)
		{
			var host = SignIn(server, "Alice");
			server.Send("<c G='n' L='" + page + "'/>");
			host.Send("wait 2s");
			return host;
		}

		static string[] CoachStatus(BiofeedbackServer server)
		{
			return server.Received.Where(m => m.StartsWith("<b B='n' L='")).Select(m => m.Split('\'')[3]).ToArray();
		}

		static string Received(BiofeedbackServer server, string part)
		{
			return server.WaitForReceived(m => m.Contains(part), 5000);
		}

		/// <summary>Opens a workshop as its section command does (behind the AlivePioneerPlus gate of the main-menu list).</summary>
		internal static void OpenWorkshop(ProgramHost host, string name)
		{
			Type singleton = host.Type("Singleton`1").MakeGenericType(host.Type("CustomWorkshops"));
			object workshops = singleton.GetProperty("Instance").GetValue(null);
			Assert.True((bool)workshops.GetType().GetMethod("OpenSection").Invoke(workshops, new object[] { "Custom Workshop - " + name }));
		}

		static void WriteWorkshop(BiofeedbackServer server, string name, string pages)
		{
			File.WriteAllText(Path.Combine(server.DataFolder, "workshops", name + ".xml"), "<Workshop>" + pages + "</Workshop>");
		}

		[Fact]
		public void NewUserTakesTheOrientationInOrderWhileTheBaselineIsRecorded()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = SignIn(server, "Bob");
				for (int i = 0; i < 9; i++)
					host.Send("click \"Next\"", "wait 1s");
				host.Send("click \"Prev\"", "wait 1s");
				// The server directs the last orientation page, which completes the coach.
				server.Send("<c G='n' L='BaselineAndPostMiniGame'/>");
				string screen = host.Send("wait 2s", "screen");
				host.Stop();
				Assert.NotNull(Received(server, "<N />"));
				Assert.Contains("\"Results\"", screen);

				var pages = CoachStatus(server).SkipWhile(p => p != "Level1IntroVideo").Where(p => p != "BreathingLoading").Distinct().ToArray();
				Assert.Equal(new[] { "Level1IntroVideo", "Level1Start", "WhatIsStress", "EffectsOfStressBody", "EffectsOfStressMind",
					"WhatCausesStress", "AmIStressed", "PsychTest", "IntroAverageHR", "IntroECG" }, pages.Take(10));
				var received = server.Received.ToList();
				int baseline = received.IndexOf("<o M='Limbus' Q='BaseLine' />");
				int averageHR = received.IndexOf("<b B='n' L='IntroAverageHR' />");
				Assert.InRange(baseline, 0, averageHR);
				Assert.Contains("<p />", received.Skip(averageHR));
				Assert.Equal("IntroAverageHR", CoachStatus(server).Reverse().Skip(1).First(p => p != "Unknown"));
			}
		}

		[Fact]
		public void BreathingAndPacerLessonsRecordTheirSessionsAndStepThePacer()
		{
			using (var server = ProgramHost.StartServer())
			{
				WriteWorkshop(server, "Assessment", "<CustomWorkshopPage><Name>Assessment</Name><Scene>Paced Breathing</Scene><BreathRate><BPM>6</BPM><BPM>5</BPM></BreathRate><Timer>4</Timer></CustomWorkshopPage>");
				var host = DirectedTo(server, "Breathing");
				string screen = host.Send("screen");
				foreach (var page in new[] { "Pacer", "SlowBreathing", "PacedBreathing", "OptimalBreathRate" })
				{
					server.Send("<c G='n' L='" + page + "'/>");
					host.Send("wait 2s");
				}
				OpenWorkshop(host, "Assessment");
				host.Send("wait 3s", "click 1828 1050", "wait 5s");
				host.Stop();
				Assert.NotNull(Received(server, "<o M='Limbus' Q='Techniques' R='Breathing' />"));
				Assert.Contains("\"Next\"", screen);
				Assert.NotNull(Received(server, "<o M='Limbus' Q='Techniques' R='OptimalBreathing' />"));
				Assert.NotNull(Received(server, "<c A='BreathPacer' G='SetBreathTime' L='6' O='0' />"));
				Assert.NotNull(Received(server, "<o M='Limbus' Q='Techniques' R='Paced Breathing' />"));
				Assert.NotNull(Received(server, "<d F='p' T='7.5;8.5;"));
				// The assessment page steps the pacer through its breath rates (6 and 5 per minute), a segment each.
				var received = server.Received.ToList();
				int ten = received.IndexOf("<c A='BreathPacer' G='SetBreathTime' L='10' O='0' />");
				Assert.True(ten >= 0);
				Assert.InRange(received.IndexOf("<c A='BreathPacer' G='SetBreathTime' L='12' O='0' />"), ten + 1, int.MaxValue);
				Assert.Contains("AssessmentPacedBreathing", CoachStatus(server));
			}
		}

		[Fact]
		public void ClinicalOptimalBreathRatePushesAndSavesTheRatePickedFromTheRecordedSeries()
		{
			using (var server = ProgramHost.StartServer())
			{
				// Alice trained at 10 and 12 s a breath; her HR Max-Min is much greater at 12 s.
				string sessions = Path.Combine(server.DataFolder, "users", "Alice", "sessions");
				foreach (var (seconds, range) in new[] { (10.0, 10.0), (12.0, 20.0) })
				{
					var r = new Recording { User = "Alice", SessionType = "Techniques", SessionSubType = "OptimalBreathing" };
					for (int i = 0; i < 3; i++, r.ActiveTime += 1)
						r.AddSample(new System.Collections.Generic.Dictionary<string, double> { { "WDZ00SECONDSPERBREATH", seconds }, { "WDHRR", range }, { "WDHRVLFP", range / 40 }, { "WDHRVLFPABS", range / 10 } });
					SessionFiles.Save(r, sessions);
				}
				var host = SignIn(server, "Alice");
				MenuTests.SetClinical(host);
				server.Send("<c G='n' L='OptimalBreathRate'/>");
				string screen = host.Send("wait 3s", "screen");
				host.Stop();
				Assert.Contains("The breath pacer will now use 12.0 seconds", screen);
				Assert.NotNull(Received(server, "<c A='BreathPacer' G='SetBreathTime' L='12' O='1' />"));
			}
		}

		[Fact]
		public void NarratedTechniqueLoadsTheChosenVoiceFromItsBundle()
		{
			using (var server = ProgramHost.StartServer())
			{
				string audio = Path.Combine(server.DataFolder, "LimbusStandalone", "Asset Bundles", "Audio");
				Directory.CreateDirectory(audio);
				File.WriteAllText(Path.Combine(audio, "body_scan"), "placeholder bundle");
				var host = DirectedTo(server, "BodyScan");
				string screen = host.Send("screen");
				host.Send("click \"Female voice\"", "wait 1s");
				string voice = (string)host.Type("UnityEngine.PlayerPrefs").GetMethod("GetString", new[] { typeof(string) })
					.Invoke(null, new object[] { "CoachAudioPlaylist.Item.BodyScan_VoiceOption" });
				host.Stop();
				Assert.NotNull(Received(server, "<o M='Limbus' Q='Techniques' R='Body Scan' />"));
				Assert.Contains("/ 00:10\"", screen);
				Assert.Equal("Female", voice);
			}
		}

		[Fact]
		public void IntroVideoPlaysFromItsBundle()
		{
			using (var server = ProgramHost.StartServer())
			{
				string video = Path.Combine(server.DataFolder, "LimbusStandalone", "Asset Bundles", "Video");
				Directory.CreateDirectory(video);
				File.WriteAllText(Path.Combine(video, "AliveIntro_SM"), "placeholder bundle");
				var host = SignIn(server, "Bob");
				string screen = host.Send("wait 2s", "screen");
				object player = PageField(host, "videoPlayer");
				bool playing = (bool)player.GetType().GetProperty("isPlaying").GetValue(player);
				host.Stop();
				Assert.Equal("Level1IntroVideo", CoachStatus(server).Last());
				Assert.DoesNotContain("Loading video, please wait...", screen);
				Assert.True(playing);
			}
		}

		[Fact]
		public void PsychSelfAssessmentSendsTheAnswersAndScores()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = OpenPsychTestAsNewUser(server);
				string answers = "ABCDABCDABCD";
				for (int i = 0; i < 12; i++)
					host.Send("click 660 " + (270 + 34 * i), "type \"" + answers[i] + "\"");
				host.Send("click 715 680", "type \"41\"", "click 715 714", "type \"m\"", "wait 2", "click \"Next\"", "wait 1s");
				host.Stop();
				string results = Received(server, "Q1='4'");
				Assert.NotNull(results);
				Assert.Contains("Q2='3' Q3='2' Q4='1'", results);
				// Questions 1, 3, 5... (thoughts) sum into Cognitive, 2, 4, 6... (the body) into Somatic.
				Assert.Contains("Cognitive='18' Somatic='12'", results);
				Assert.Contains("b='41' c='M'", results);
			}
		}

		[Fact]
		public void SpoonBendingSessionAwardsTheBonusWhenTheSpoonIsBent()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = DirectedTo(server, "SpoonBending");
				host.Send("wait 4s");
				host.Stop();
				Assert.NotNull(Received(server, "<o M='Limbus' Q='SpoonBending' />"));
				Assert.NotNull(Received(server, "G='AwardBonus'"));
			}
		}

		[Fact]
		public void ServerSuggestionAsksYesNoAndSendsTheAnswer()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = DirectedTo(server, "IntroRelax");
				server.Send("<c G='DisplayText' E='Shall we go on?' H='0' L='YesNo'/>");
				string screen = host.Send("wait 1s", "screen");
				Assert.Contains("Shall we go on?", screen);
				host.Send("click \"Yes\"", "wait 1s");
				server.Send("<c G='DisplayText' E='Breathe a little faster.' H='0' L='BreathFaster'/>");
				host.Send("wait 1s", "click \"OK\"", "wait 1s");
				server.Send("<c G='DisplayText' E='Keep going.' H='1' L='NoButtons'/>");
				string timed = host.Send("wait 10", "screen");
				string gone = host.Send("wait 2s", "screen");
				host.Stop();
				// Answers go back as codes: Yes 1, No 2, OK 3; the session is paused while a box with buttons is up.
				var answers = server.Received.Where(m => m.Contains("G='SuggestionTextResponse'")).ToArray();
				Assert.Equal(2, answers.Length);
				Assert.Contains("L='1'", answers[0]);
				Assert.Contains("L='3'", answers[1]);
				Assert.Contains("Keep going.", timed.Substring(screen.Length));
				Assert.DoesNotContain("Keep going.", gone.Substring(timed.Length));
			}
		}

		[Fact]
		public void CustomWorkshopShowsTheServersPagesAndAdvances()
		{
			using (var server = ProgramHost.StartServer())
			{
				WriteWorkshop(server, "Quiet Breathing", "<CustomWorkshopPage><Name>Settle in</Name><Text>Sit comfortably and let your shoulders drop.</Text></CustomWorkshopPage>"
					+ "<CustomWorkshopPage><Name>Follow the pacer</Name><Text>Breathe in as the pacer rises and out as it falls.</Text><Timer>60</Timer><BackButton>true</BackButton></CustomWorkshopPage>");
				var host = SignIn(server, "Alice");
				OpenWorkshop(host, "Quiet Breathing");
				string settings = host.Send("wait 3s", "screen");
				host.Send("click 1828 1050", "wait 2s");
				string first = host.Send("screen");
				host.Send("click \"Next\"", "wait 2s");
				string screen = host.Send("screen");
				string back = host.Send("click \"Prev\"", "wait 2s", "screen").Substring(screen.Length);
				host.Stop();
				Assert.NotNull(Received(server, "A='Program' W='CustomWorkshops' X='Quiet Breathing'"));
				Assert.NotNull(Received(server, "<CustomWorkshopJumpToPage Number='1' />"));
				Assert.Contains("Sit comfortably and let your shoulders drop.", back);
				Assert.Contains("\"Follow the pacer\"", settings);
				Assert.Contains("Sit comfortably and let your shoulders drop.", first.Substring(settings.Length));
				Assert.Contains("Breathe in as the pacer rises", screen.Substring(screen.LastIndexOf("-- end screen", screen.Length - 15) + 1));
			}
		}

		[Fact]
		public void WorkshopSectionSwitchedOffOnTheSettingsPageIsSkipped()
		{
			using (var server = ProgramHost.StartServer())
			{
				WriteWorkshop(server, "Quiet Breathing", "<CustomWorkshopPage><Name>Settle in</Name><Text>Sit comfortably.</Text></CustomWorkshopPage>"
					+ "<CustomWorkshopPage><Name>Follow the pacer</Name><Text>Breathe with the pacer.</Text></CustomWorkshopPage>"
					+ "<CustomWorkshopPage><Name>Notice</Name><Text>Notice your heart.</Text></CustomWorkshopPage>");
				var host = SignIn(server, "Alice");
				OpenWorkshop(host, "Quiet Breathing");
				string next = host.Send("wait 3s", "click \"Follow the pacer\"", "wait 5", "click \"Start\"", "wait 2s", "click \"Next\"", "wait 2s");
				string output = host.Send("screen");
				host.Stop();
				Assert.Contains("Notice your heart.", output.Substring(next.Length));
				Assert.DoesNotContain("Breathe with the pacer.", output);
			}
		}

		[Fact]
		public void WorkshopSectionEndsAfterTheTimeSetOnTheSettingsPage()
		{
			using (var server = ProgramHost.StartServer())
			{
				WriteWorkshop(server, "Timed", "<CustomWorkshopPage><Name>Follow the pacer</Name><Text>Breathe with the pacer.</Text><Timer>30</Timer></CustomWorkshopPage>"
					+ "<CustomWorkshopPage><Name>Notice</Name><Text>Notice your heart.</Text></CustomWorkshopPage>");
				var host = SignIn(server, "Alice");
				OpenWorkshop(host, "Timed");
				// The section's 30 seconds are made 3 on the settings page; nothing is clicked after Start.
				string started = host.Send("wait 3s", "click \"30\"", "key Backspace", "wait 5", "click \"Start\"", "wait 1s", "screen");
				string later = host.Send("wait 4s", "screen").Substring(started.Length);
				host.Stop();
				Assert.Contains("Breathe with the pacer.", started);
				Assert.DoesNotContain("Notice your heart.", started);
				Assert.Contains("Notice your heart.", later);
			}
		}

		[Fact]
		public void StroopTestOpensFromAWorkshopPageAndShowsItsColourWords()
		{
			using (var server = ProgramHost.StartServer())
			{
				WriteWorkshop(server, "Tests", "<CustomWorkshopPage><Name>Stroop</Name><Scene>StroopTest</Scene></CustomWorkshopPage>");
				var host = SignIn(server, "Alice");
				OpenWorkshop(host, "Tests");
				host.Send("wait 3s", "click 1828 1050", "wait 2s");
				string screen = host.Send("screen");
				string next = host.Send("wait 2s", "screen").Substring(screen.Length);
				host.Stop();
				Assert.Contains("Changing section from Coach to StroopTest", host.Output.ToString());
				Assert.Contains("For each word, name the color the word is written in.", next);
				Assert.Contains("textfield", next.Split('\n').First(l => l.Contains("1.1")));
			}
		}

		[Fact]
		public void MouseGameOpensFromAWorkshopPageAndCountsTheTime()
		{
			using (var server = ProgramHost.StartServer())
			{
				WriteWorkshop(server, "Mouse", "<CustomWorkshopPage><Name>Mouse</Name><Scene>Mouse Game</Scene></CustomWorkshopPage>");
				var host = SignIn(server, "Alice");
				OpenWorkshop(host, "Mouse");
				host.Send("wait 3s", "click 1828 1050", "wait 4s", "click 900 500", "wait 1s");
				Type gameObject = host.Type("UnityEngine.GameObject");
				object timer = gameObject.GetMethod("Find").Invoke(null, new object[] { "Timer Text" });
				object text = gameObject.GetMethod("GetComponent", Type.EmptyTypes).MakeGenericMethod(host.Type("UnityEngine.UI.Text")).Invoke(timer, null);
				string time = (string)text.GetType().GetProperty("text").GetValue(text);
				host.Stop();
				Assert.Contains("Changing section from Coach to MouseGame", host.Output.ToString());
				Assert.Matches("^[0-9]+\\.[0-9]{2}$", time);
			}
		}

		[Fact]
		public void GoNogoTestWaitsAtItsLicenceGateAndRunsBehindIt()
		{
			using (var server = ProgramHost.StartServer())
			{
				WriteWorkshop(server, "GoNogo", "<CustomWorkshopPage><Name>Go No-go</Name><Scene>GoNogoTest</Scene></CustomWorkshopPage>");
				var host = SignIn(server, "Alice");
				OpenWorkshop(host, "GoNogo");
				string gated = host.Send("wait 3s", "click 1828 1050", "wait 3s", "screen");
				// Behind the gate: the AlivePioneerPlus product registered in the program's own state.
				object client = host.Static("SVClient", "instance");
				object product = client.GetType().GetMethod("GetProduct").Invoke(client, new object[] { "AlivePioneerPlus" });
				PropertyInfo status = product.GetType().GetProperty("Status");
				status.SetValue(product, Enum.Parse(status.PropertyType, "Registered"));
				OpenWorkshop(host, "GoNogo");
				string open = host.Send("wait 3s", "click 1828 1050", "wait 3s", "screen");
				// The analysis at the end of the test run: 36 GO answered in 400 ms, 4 GO missed (2000 ms),
				// 9 NOGO left alone and 1 NOGO answered.
				const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
				object layout = host.Static("GraphLayout", "instance");
				object nav = layout.GetType().GetField("pageNav", all).GetValue(layout);
				object page = nav.GetType().GetField("currentPageObject", all).GetValue(nav);
				FieldInfo state = page.GetType().GetField("currentState", all);
				state.SetValue(page, Enum.Parse(state.FieldType, "Test"));
				var elements = (Array)page.GetType().GetField("testElements", all).GetValue(page);
				int go = 0, nogo = 0;
				foreach (object element in elements)
				{
					bool isGo = element.GetType().GetField("Type").GetValue(element).ToString() == "Go";
					bool react = isGo ? go++ < 36 : nogo++ == 0;
					if (react)
						element.GetType().GetMethod("React").Invoke(element, new object[] { 0.4f });
					else
						element.GetType().GetMethod("Timeout").Invoke(element, null);
				}
				page.GetType().GetField("currentElementIndex", all).SetValue(page, elements.Length - 1);
				page.GetType().GetMethod("SelectNextElement", all).Invoke(page, null);
				host.Send("wait 1s");
				host.Stop();
				string session = Received(server, "G='AddGoNogoSession'");
				Assert.Contains("ReactionTime='560' Variance='486' MissedGO='0.1000' MissedNOGO='0.1000'", session);
				Assert.Contains("GoNogoTest", CoachStatus(server));
				Assert.Contains("loading, please wait...", gated);
				Assert.DoesNotContain("short practice", gated);
				Assert.Contains("First we will do a short practice that is not analyzed.", open.Substring(gated.Length));
			}
		}

		[Theory]
		[InlineData("https://youtu.be/B3mVZHUU-Cc", "https://www.youtube.com/embed/B3mVZHUU-Cc")]
		[InlineData("https://www.youtube.com/watch?v=ZDkEmITVa9c&t=1s", "https://www.youtube.com/embed/ZDkEmITVa9c?start=1s&autoplay=1")]
		[InlineData("https://youtube.com/shorts/B3mVZHUU-Cc?t=2&si=9qrw2N074x7y2qca", "https://www.youtube.com/embed/B3mVZHUU-Cc?start=2&autoplay=1")]
		[InlineData("https://www.youtube.com/watch?t=5", null)]
		[InlineData("https://example.com/watch?v=ZDkEmITVa9c", null)]
		public void YouTubeLinkIsNormalisedToItsEmbedAddress(string link, string expected)
		{
			var host = new ProgramHost();
			Type dialogType = host.Type("YouTubeWorkshopCreatorDialog");
			object dialog = Activator.CreateInstance(dialogType);
			object impl = dialogType.GetField("implDelegate", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
			object videoLink = impl.GetType().GetField("videoLink").GetValue(impl);
			object content = videoLink.GetType().GetField("textFieldValue").GetValue(videoLink);
			content.GetType().GetField("text").SetValue(content, link);
			object embed = dialogType.GetMethod("ValidateYouTubeVideoLink", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, new object[] { false });
			Assert.Equal(expected, embed);
		}

		[Fact]
		public void PsychSelfAssessmentKeepsThePageOnAnAnswerOutsideAToD()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = OpenPsychTestAsNewUser(server);
				for (int i = 0; i < 12; i++)
					host.Send("click 660 " + (270 + 34 * i), "type \"" + (i == 5 ? 'E' : 'A') + "\"");
				host.Send("click 715 680", "type \"41\"", "click 715 714", "type \"m\"", "wait 2", "click \"Next\"", "wait 1s");
				host.Stop();
				Assert.DoesNotContain(server.Received, m => m.StartsWith("<J "));
				Assert.Equal("PsychTest", CoachStatus(server).Last());
			}
		}

		/// <summary>A field of the coach page on screen.</summary>
		static object PageField(ProgramHost host, string name)
		{
			const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
			object layout = host.Static("GraphLayout", "instance");
			object nav = layout.GetType().GetField("pageNav", all).GetValue(layout);
			object page = nav.GetType().GetField("currentPageObject", all).GetValue(nav);
			Type type = page.GetType();
			while (type.GetField(name, all) == null)
				type = type.BaseType;
			return type.GetField(name, all).GetValue(page);
		}

		/// <summary>Whether the first Meditation Bell rule's sound is playing, read from the workshop page.</summary>
		static bool BellPlaying(ProgramHost host)
		{
			const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
			object layout = host.Static("GraphLayout", "instance");
			object nav = layout.GetType().GetField("pageNav", all).GetValue(layout);
			object page = nav.GetType().GetField("currentPageObject", all).GetValue(nav);
			object bell = page.GetType().GetField("meditationBell", all).GetValue(page);
			object sentence = ((Array)bell.GetType().GetField("sentences", all).GetValue(bell)).GetValue(0);
			object audio = sentence.GetType().GetField("audioSource").GetValue(sentence);
			return (bool)audio.GetType().GetProperty("isPlaying").GetValue(audio);
		}

		[Fact]
		public void MeditationBellRingsWhenItsMeasureStaysAboveTheThresholdForTheTimeSet()
		{
			using (var server = ProgramHost.StartServer())
			{
				WriteWorkshop(server, "Bell", "<CustomWorkshopPage><Name>Bell</Name><Text>Sit.</Text><Scene>MeditationBell</Scene></CustomWorkshopPage>");
				var host = SignIn(server, "Alice");
				OpenWorkshop(host, "Bell");
				// "Sound 5 plays if Heart Rhythm Smoothness is above <its first reading> for 2 seconds"
				string rule = host.Send("wait 3s", "click 1828 1050", "wait 3s", "click 990 491", "type \"2\"",
					"click 734 491", "wait 10", "click 775 580", "wait 10", "screen");
				bool early = BellPlaying(host);
				bool later = false;
				for (int i = 0; i < 8 && !later; i++)
				{
					host.Send("wait 1s");
					later = BellPlaying(host);
				}
				host.Stop();
				Assert.Contains("\"Heart Rhythm Smoothness\"", rule);
				Assert.Contains("textfield 1206 475 55 22 \"2.0\"", rule);
				Assert.False(early);
				Assert.True(later);
			}
		}

		/// <summary>Whether the first Meditation Bell rule rings within the given seconds.</summary>
		static bool BellRingsWithin(ProgramHost host, int seconds)
		{
			for (int i = 0; i < seconds; i++)
			{
				host.Send("wait 1s");
				if (BellPlaying(host))
					return true;
			}
			return false;
		}

		[Fact]
		public void MeditationBellTakesTheTypedThresholdAndRingsOnlyOnTheSideOfItsCondition()
		{
			using (var server = ProgramHost.StartServer())
			{
				WriteWorkshop(server, "Bell", "<CustomWorkshopPage><Name>Bell</Name><Text>Sit.</Text><Scene>MeditationBell</Scene></CustomWorkshopPage>");
				var host = SignIn(server, "Alice");
				OpenWorkshop(host, "Bell");
				// "Sound 5 plays if Heart Rhythm Smoothness is below, then above, 0.30 for 1 second": the threshold the
				// first reading filled in (5.xx) is edited in its two-decimal field (-> 5.30 -> 0.30).
				string rule = host.Send("wait 3s", "click 1828 1050", "wait 3s", "click 990 491", "type \"1\"", "click 734 491", "wait 10", "click 775 580", "wait 10",
					"click 1040 486", "key LeftArrow", "key LeftArrow", "key Delete", "key Delete", "type \"3\"", "key Home", "key Delete",
					"click 976 486", "wait 5", "click \"below\"", "wait 10", "screen");
				bool below = BellRingsWithin(host, 3);
				host.Send("click 976 486", "wait 5", "click \"above\"", "wait 5");
				bool above = BellRingsWithin(host, 4);
				host.Stop();
				Assert.Contains("textfield 1018 475 63 22 \"0.30\"", rule);
				Assert.False(below);
				Assert.True(above);
			}
		}

		/// <summary>What the page script of the workshop's web view posts to the program (the web view stand-in runs no scripts).</summary>
		static void PostFromWebPage(ProgramHost host, string type, string value)
		{
			object prefab = PageField(host, "webView");
			object view = prefab.GetType().GetProperty("WebView").GetValue(prefab);
			var handlers = (Delegate)view.GetType().GetField("MessageEmitted", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);
			Type args = view.GetType().Assembly.GetType("Vuplex.WebView.EventArgs`1").MakeGenericType(typeof(string));
			handlers.DynamicInvoke(view, Activator.CreateInstance(args, "{\"type\":\"" + type + "\",\"value\":\"" + value + "\"}"));
		}

		[Fact]
		public void WorkshopReplacesTheNameAWebPageSetInTheLaterPagesMessageAudioAndAddress()
		{
			using (var server = ProgramHost.StartServer())
			{
				WriteWorkshop(server, "Names", "<CustomWorkshopPage><Name>Your name</Name><LocalWebPage>/workshops/name.html</LocalWebPage></CustomWorkshopPage>"
					+ "<CustomWorkshopPage><Name>Welcome</Name><LocalWebPage>/workshops/welcome.html</LocalWebPage><CustomizableAudio>hello___name__</CustomizableAudio>"
					+ "<FeedbackLowMessage>Slow down a little, __name__.</FeedbackLowMessage><FeedbackLowThreshold>1</FeedbackLowThreshold><FeedbackLowTime>1</FeedbackLowTime></CustomWorkshopPage>");
				var host = SignIn(server, "Alice");
				OpenWorkshop(host, "Names");
				host.Send("wait 3s", "click 1828 1050", "wait 2s");
				PostFromWebPage(host, "setStringReplacement", "__name__|Dana");
				string screen = host.Send("click \"Next\"", "wait 3s", "screen");
				object prefab = PageField(host, "webView");
				object view = prefab.GetType().GetProperty("WebView").GetValue(prefab);
				string url = (string)view.GetType().GetProperty("Url").GetValue(view);
				host.Stop();
				Assert.NotNull(Received(server, "<CustomWorkshopPage PlayAudio='hello_dana' />"));
				Assert.True(Shown(screen, "Slow down a little, Dana."));
				Assert.Equal("/workshops/welcome.html?__hebrew__=languageHidden&__name__=Dana", url);
			}
		}

		[Fact]
		public void WorkshopMediaAndMusicVolumesFollowTheStreamedReward()
		{
			using (var server = ProgramHost.StartServer())
			{
				string video = Path.Combine(server.DataFolder, "lake.mp4");
				File.WriteAllText(video, "placeholder media");
				WriteWorkshop(server, "Lake", "<CustomWorkshopPage><Name>Lake</Name><Media>" + video + "</Media><MediaFeedbackLow>0.2</MediaFeedbackLow><MediaFeedbackHigh>0.8</MediaFeedbackHigh>"
					+ "<Music>calm</Music><MusicFeedbackLow>0.5</MusicFeedbackLow><MusicFeedbackHigh>0</MusicFeedbackHigh></CustomWorkshopPage>"
					+ "<CustomWorkshopPage><Name>Quiet</Name><Text>No music here.</Text></CustomWorkshopPage>");
				var host = SignIn(server, "Alice");
				OpenWorkshop(host, "Lake");
				host.Send("wait 3s", "click 1828 1050");
				object client = host.Static("SVClient", "instance");
				Type linkProperty = host.Type("TeldeTix.Links.Enumeration.FeedbackLinkProperty");
				var rewards = new System.Collections.Generic.List<float>();
				for (int i = 0; i < 3; i++)
				{
					host.Send("wait 2s");
					object link = client.GetType().GetMethod("FindLinkProperty", new[] { linkProperty }).Invoke(client, new[] { Enum.Parse(linkProperty, "Reward") });
					float reward = (float)(link.GetType().GetProperty("RangedResult").GetValue(link) ?? 0f);
					object player = PageField(host, "mediaPlayer");
					object music = PageField(host, "musicAudioSource");
					Assert.Equal(0.2f + 0.6f * reward, (float)player.GetType().GetProperty("AudioVolume").GetValue(player), 3);
					Assert.Equal(0.5f - 0.5f * reward, (float)music.GetType().GetProperty("volume").GetValue(music), 3);
					Assert.True(IsActive(music));
					rewards.Add(reward);
				}
				host.Send("click \"Next\"", "wait 2s");
				bool musicAfter = IsActive(PageField(host, "musicAudioSource"));
				host.Stop();
				Assert.True(rewards.Distinct().Count() > 1);
				Assert.False(musicAfter);
			}
		}

		[Fact]
		public void WorkshopPageWhoseImageFileIsMissingShowsItsVideoInstead()
		{
			using (var server = ProgramHost.StartServer())
			{
				string video = Path.Combine(server.DataFolder, "lake.mp4");
				File.WriteAllText(video, "placeholder media");
				WriteWorkshop(server, "Lake", "<CustomWorkshopPage><Name>Lake</Name><Image>" + Path.Combine(server.DataFolder, "lake.png") + "</Image><Media>" + video + "</Media></CustomWorkshopPage>");
				var host = SignIn(server, "Alice");
				OpenWorkshop(host, "Lake");
				host.Send("wait 3s", "click 1828 1050", "wait 2s");
				object player = PageField(host, "mediaPlayer");
				object mediaPath = player == null ? null : player.GetType().GetProperty("MediaPath").GetValue(player);
				host.Stop();
				Assert.NotNull(Received(server, "PageNumber='1' />"));
				Assert.Equal(video, (string)mediaPath?.GetType().GetProperty("Path").GetValue(mediaPath));
			}
		}

		/// <summary>Whether a label on the screens printed in the output shows the text.</summary>
		static bool Shown(string output, string text)
		{
			return output.Split('\n').Any(l => l.StartsWith("label ") && l.Contains(text));
		}

		static bool IsActive(object component)
		{
			object gameObject = component.GetType().GetProperty("gameObject").GetValue(component);
			return (bool)gameObject.GetType().GetProperty("activeInHierarchy").GetValue(gameObject);
		}

		[Fact]
		public void LowFeedbackAsksAndJumpsToThePageTheWorkshopNames()
		{
			using (var server = ProgramHost.StartServer())
			{
				WriteWorkshop(server, "Focus", "<CustomWorkshopPage><Name>Focus</Name><Text>Keep your attention on the breath.</Text>"
					+ "<FeedbackLowMessage>Your feedback has stayed low. Try the breathing page?</FeedbackLowMessage><FeedbackLowThreshold>1</FeedbackLowThreshold>"
					+ "<FeedbackLowTime>2</FeedbackLowTime><FeedbackLowJumpToPage>breathing</FeedbackLowJumpToPage></CustomWorkshopPage>"
					+ "<CustomWorkshopPage><Name>Next steps</Name><Text>Well done.</Text></CustomWorkshopPage>"
					+ "<CustomWorkshopPage><ID>breathing</ID><Name>Breathing</Name><Text>Breathe in for five, out for five.</Text></CustomWorkshopPage>");
				var host = SignIn(server, "Alice");
				OpenWorkshop(host, "Focus");
				string early = host.Send("wait 3s", "click 1828 1050", "wait 1s", "screen");
				string prompt = host.Send("wait 2s", "screen").Substring(early.Length);
				string jumped = host.Send("click \"Yes\"", "wait 2s", "screen").Substring(early.Length + prompt.Length);
				host.Stop();
				Assert.False(Shown(early, "Try the breathing page?"));
				Assert.True(Shown(prompt, "Try the breathing page?"));
				Assert.NotNull(Received(server, "<CustomWorkshopJumpToPage ID='breathing' />"));
				Assert.True(Shown(jumped, "Breathe in for five, out for five."));
			}
		}

		[Fact]
		public void SingleLevelSpoonBendingWaitsForItsTrialSeedAndReportsTheLevelBehindIt()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = SignIn(server, "Alice");
				server.Send("<c G='LoadLevel' L='SpoonBending'/>");
				host.Send("wait 2s");
				Assert.DoesNotContain("to SingleLevelCoach", host.Output.ToString());
				// Behind the gate (single-level mode comes only with the trial seed, while Connect is loaded):
				// the mode set and the section opened as TryOpenSingleLevel does.
				object client = host.Static("SVClient", "instance");
				FieldInfo mode = client.GetType().GetField("runMode", BindingFlags.NonPublic | BindingFlags.Instance);
				mode.SetValue(client, Enum.Parse(mode.FieldType, "SingleLevel"));
				object user = host.Static("ActiveUser", "instance");
				user.GetType().GetMethod("SetCoachPage", new[] { typeof(int) }).Invoke(user, new object[] { 23 });
				user.GetType().GetMethod("SetDirectedFromMMenu").Invoke(user, new object[] { true });
				Type nav = host.Type("Nav");
				nav.GetMethod("OpenSection", new[] { host.Type("Nav+Section") }).Invoke(host.Static("Nav", "instance"), new[] { Enum.Parse(host.Type("Nav+Section"), "SingleLevelCoach") });
				host.Send("wait 5s");
				host.Stop();
				Assert.Contains(" to SingleLevelCoach", host.Output.ToString());
				Assert.NotNull(Received(server, "<o M='Limbus' Q='SpoonBending' />"));
				Assert.NotNull(Received(server, "<b B='D' L='SpoonBending' />"));
			}
		}

		[Fact]
		public void SpoonBendingGameFromTheMainMenuBendsTheSpoonAndAwardsTheBonus()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = SignIn(server, "Alice");
				string game = host.Send("wait 3s", "click 1294 751", "wait 1s", "click \"Alive Games\"", "wait 2s", "click \"Spoon Bending\"", "wait 4s", "screen");
				host.Send("click \"OK\"", "wait 5s");
				host.Stop();
				Assert.Contains("Spoon bending test", game);
				Assert.Equal("SpoonBendingGame", CoachStatus(server).Last(p => p != "BreathingLoading" && p != "MainMenu"));
				Assert.NotNull(Received(server, "<o M='Limbus' Q='SpoonBending' />"));
				Assert.NotNull(Received(server, "<c G='AwardBonus' f='Spoon Bending' e='100' />"));
			}
		}

		[Fact]
		public void WorkshopWebPageWaitsForItsLicenceAndLoadsBehindItThenTheVideoPageOpensItsMedia()
		{
			using (var server = ProgramHost.StartServer())
			{
				string video = Path.Combine(server.DataFolder, "lake.mp4");
				File.WriteAllText(video, "placeholder media");
				WriteWorkshop(server, "Web", "<CustomWorkshopPage><Name>Web</Name><WebPage>https://example.com/calm</WebPage></CustomWorkshopPage>"
					+ "<CustomWorkshopPage><Name>Video</Name><Media>" + video + "</Media></CustomWorkshopPage>");
				var host = SignIn(server, "Alice");
				OpenWorkshop(host, "Web");
				string gated = host.Send("wait 3s", "click 1828 1050", "wait 3s", "screen");
				host.Send("click \"Main Menu\"", "wait 2s");
				object client = host.Static("SVClient", "instance");
				object product = client.GetType().GetMethod("GetProduct").Invoke(client, new object[] { "AlivePioneerPlus" });
				PropertyInfo status = product.GetType().GetProperty("Status");
				status.SetValue(product, Enum.Parse(status.PropertyType, "Registered"));
				OpenWorkshop(host, "Web");
				host.Send("wait 3s", "click 1828 1050", "wait 3s");
				// The server refuses the page's AlivePioneerPlus subscription scope too: cleared in the test's own call.
				host.Type("StatusAlert").GetMethod("SetLicenseStatus").Invoke(null, new object[] { 1, "AlivePioneerPlus", "" });
				object view = PageField(host, "webView");
				string url = (string)view.GetType().GetField("InitialUrl").GetValue(view);
				host.Send("click \"Next\"", "wait 3s");
				object player = PageField(host, "mediaPlayer");
				object mediaPath = player.GetType().GetProperty("MediaPath").GetValue(player);
				string path = (string)mediaPath.GetType().GetProperty("Path").GetValue(mediaPath);
				host.Stop();
				Assert.Contains("loading, please wait...", gated);
				Assert.StartsWith("https://example.com/calm", url);
				Assert.Equal(video, path);
			}
		}
	}
}
