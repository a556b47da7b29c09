using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;
using Xunit;

namespace AssemblyCSharp.Tests
{
	/// <summary>Sign-in, main menu, navigation bars, control panels, breath pacer and dialogs, from the program's start.</summary>
	public class MenuTests
	{
		const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

		/// <summary>Runs the script lines and returns only what the player printed while running them.</summary>
		static string Step(ProgramHost host, params string[] lines)
		{
			int start = host.Output.ToString().Length;
			return host.Send(lines).Substring(start);
		}

		/// <summary>Signs Alice (coach completed), or the user named, in with HRV active and waits for the main menu, its welcome box closed.</summary>
		internal static ProgramHost SignInAlice(string user = "Alice")
		{
			var host = new ProgramHost();
			host.Start();
			host.Send("wait 4s");
			host.ActivateFeedbackClass("HRV");
			host.Send("click \"" + user + "\"", "wait 5s", "click \"Show Next Time\"", "wait 5");
			return host;
		}

		/// <summary>Waits for a message the server receives from now on (not one it already has).</summary>
		static Func<Func<string, bool>, string> From(BiofeedbackServerStandIn.BiofeedbackServer server)
		{
			int seen = server.Received.Count;
			return condition => server.WaitForReceived(m => condition(m) && server.Received.ToList().LastIndexOf(m) >= seen, 2000);
		}

		/// <summary>Sets the feedback class active (behind its gate) as soon as the server's list has arrived.</summary>
		static void ActivateFeedbackClassWhenListed(ProgramHost host, string name)
		{
			object client = null;
			for (int i = 0; i < 400 && client == null; i++)
			{
				host.Send("wait 1");
				client = host.Static("SVClient", "instance");
				if (client != null && client.GetType().GetMethod("FindFeedbackClass", new[] { typeof(string) }).Invoke(client, new object[] { name }) == null)
					client = null;
			}
			host.ActivateFeedbackClass(name);
		}

		static string CurrentPage(ProgramHost host)
		{
			object nav = host.Static("MainMenuNav", "instance");
			return nav.GetType().GetMethod("GetCurrentPage").Invoke(nav, null).ToString();
		}

		static string CurrentSection(ProgramHost host)
		{
			object nav = host.Static("Nav", "instance");
			return nav.GetType().GetMethod("GetCurrentSection").Invoke(nav, null).ToString();
		}

		internal static void SetClinical(ProgramHost host)
		{
			object client = host.Static("SVClient", "instance");
			client.GetType().GetField("isClinicalVersion", Any).SetValue(client, true);
		}

		/// <summary>Behind the Pioneer gate (the flag is set in the program's own state; its welcome box is closed first): the custom breath pacer dialog.</summary>
		static void OpenCustomPacerDialogBehindThePioneerGate(ProgramHost host)
		{
			object client = host.Static("SVClient", "instance");
			client.GetType().GetField("isPioneerVersion", Any).SetValue(client, true);
			host.Send("wait 10", "click \"OK\"", "wait 5", "click \"control panels\"", "wait 10", "click \"Breath Pacer Options\"", "wait 10", "click \"Custom Breath Pacer: Off\"", "wait 10");
		}

		// ------------------------------------------------------------ jobs

		[Fact]
		public void ChooseUserAddsRenamesAndRemovesUsersOnTheServer()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				host.Start();
				host.Send("wait 4s", "click \"new user\"", "wait 5");
				Assert.Contains("\"type new user\"", Step(host, "screen"));

				// An empty name goes to the server, which refuses it: the list stays as it was.
				host.Send("click \"ok\"", "wait 1s");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("G='Add' I=''"), 3000));

				host.Send("click \"new user\"", "wait 5", "type \"Carol\"", "click \"ok\"", "wait 1s");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("G='Add' I='Carol'"), 3000));
				Assert.Contains("button 768 380 595 75 \"Carol\"", Step(host, "screen"));

				host.Send("click \"rename user\"", "wait 5", "click \"Carol\"", "wait 5", "type \"2\"", "click \"ok\"", "wait 1s");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("G='Rename' I='Carol' NewUserName='Carol2'"), 3000));

				host.Send("click \"delete user\"", "wait 5", "click \"Carol2\"", "wait 5", "click \"Yes\"", "wait 5");
				Assert.Contains("Repeat confirmation", Step(host, "screen"));
				Assert.Null(server.WaitForReceived(m => m.Contains("G='Remove'"), 300));
				host.Send("click \"Yes\"", "wait 1s");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("G='Remove' I='Carol2'"), 3000));
				Assert.DoesNotContain("\"Carol2\"", Step(host, "wait 5", "screen"));
				host.Stop();
			}
		}

		[Fact]
		public void ExportedUserIsImportedBackBehindTheClinicalGate()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				host.Start();
				host.Send("wait 4s", "click \"export user\"", "wait 5", "click \"Bob\"", "wait 1s");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("G='Export'") && m.Contains("I='Bob'"), 2000));
				Assert.Contains("User Bob was exported.", Step(host, "screen"));
				host.Send("click \"OK\"", "wait 5", "click \"back\"", "wait 5");
				Assert.DoesNotContain("\"import user\"", Step(host, "screen"));

				// Behind the licence gate: importing needs the clinical version. Bob still exists, so the
				// import asks before overwriting him.
				SetClinical(host);
				host.Send("wait 5", "click \"import user\"", "wait 10", "click \"Bob\"", "wait 5");
				Assert.Contains("You already have a user named Bob", Step(host, "screen"));
				Assert.Null(server.WaitForReceived(m => m.Contains("G='Import'"), 200));
				host.Send("click \"Yes\"", "wait 1s");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("G='Import'") && m.Contains("I='Bob'"), 2000));
				Assert.Contains("User Bob was imported.", Step(host, "screen"));
				host.Stop();
			}
		}

		[Fact]
		public void MainMenuNavigationBarOpensProgressReviewAndChangesUser()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = SignInAlice();
				host.Send("click \"progress review\"", "wait 10");
				Assert.Equal("MultiSession", CurrentPage(host));
				host.Send("click \"change user\"", "wait 10");
				Assert.Equal("ChooseUser", CurrentPage(host));
				Assert.NotNull(server.WaitForReceived(m => m.Contains("G='Logout'"), 2000));
				host.Stop();
			}
		}

		[Fact]
		public void Gp8DeviceAsksForTheMainsFrequencyBeforeTheUsers()
		{
			string catalog = Path.Combine(Path.GetTempPath(), "menus-gp8-" + Guid.NewGuid().ToString("N") + ".xml");
			File.WriteAllText(catalog, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.xml")).Replace("<a C=\"WD\"", "<a C=\"GP8\""));
			using (var server = new BiofeedbackServerStandIn.BiofeedbackServer(20204, Path.Combine(Path.GetTempPath(), "server-test-" + Guid.NewGuid().ToString("N")), TextWriter.Null, catalog))
			{
				server.Start();
				var host = new ProgramHost();
				host.Start();
				string screen = Step(host, "wait 4s", "screen");
				Assert.Equal("GP8Frequency", CurrentPage(host));
				Assert.Contains("\"50hz\"", screen);

				// 50 Hz also sets the temperature scale to Celsius; both go to the server, and the user list follows.
				var next = From(server);
				host.Send("click \"50hz\"", "wait 10");
				Assert.NotNull(next(m => m.Contains("G='SetDeviceConfigurationOption' A='FrequencyHz' L='50' C='GP8'")));
				Assert.NotNull(next(m => m.Contains("UseCelsiusScale")));
				Assert.Equal("ChooseUser", CurrentPage(host));
				Assert.Contains("\"Temperature in ºC\"", Step(host, "wait 10", "screen"));

				// The user page's frequency list shows its entries below its button; a click on one sends it.
				Assert.Contains("\"60hz (U.S.)\"", Step(host, "click \"50hz\"", "wait 10", "screen"));
				host.Send("click \"60hz (U.S.)\"", "wait 10");
				Assert.NotNull(next(m => m.Contains("G='SetDeviceConfigurationOption' A='FrequencyHz' L='60' C='GP8'")));
				host.Stop();
			}
		}

		[Fact]
		public void MainMenuListsTheServersCategoriesAndLaunchesAGameThroughTheServer()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = SignInAlice();
				Assert.Equal("MainMenu", CurrentPage(host));
				string games = Step(host, "click \"Alive Games\"", "wait 20", "screen");
				Assert.Contains("\"Dual Drive II (purchase)\"", games);
				Assert.Contains("\"HL2\"", games);

				// An unregistered game offers its purchase page, opened by the server.
				host.Send("click \"Dreamscapes (purchase)\"", "wait 10", "click \"Open Purchase Page\"", "wait 10");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("G='OpenUrl'") && m.Contains("Dreamscapes"), 3000));

				host.Send("click \"Alive Games\"", "wait 20", "click \"HL2\"", "wait 1s");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("HL2"), 3000));
				host.Stop();
			}
		}

		[Fact]
		public void MainMenuDifficultyGoesToTheServerItsSuggestionShowsAndACoachEntryOpensItsCoachPage()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = SignInAlice();
				var next = From(server);
				host.Send("click \"Smoothness Difficulty: Standard\"", "wait 10", "click \"Easy\"", "wait 10");
				Assert.NotNull(next(m => m.StartsWith("<U L='0'")));
				string shown = Step(host, "click \"Show suggestion\"", "wait 10", "screen");
				// The server's suggestion for a user with no sessions yet shows in the menu's box.
				Assert.Contains("Start with a short session", shown);
				host.Send("click \"OK\"", "wait 5");

				host.Send("click \"Alive Workshops\"", "wait 20", "click \"Paced Breathing\"", "wait 2s");
				Assert.Equal("Coach", CurrentSection(host));
				Assert.NotNull(server.WaitForReceived(m => m.Contains("<b B='n' L='PacedBreathing'"), 2000));
				host.Stop();
			}
		}

		[Fact]
		public void NavigationBarsSendActivationGuidesAndLinksToTheServer()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				host.Start();
				host.Send("wait 4s", "click \"register add-on games\"", "wait 5");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("G='OpenActivation' A='Register'"), 3000));
				host.Send("click \"user guide\"", "wait 5");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("G='OpenHelp'"), 3000));
				host.Send("click \"install half life 2\"", "wait 5");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("G='OpenUrl' L='http://www.vendor.example/installhalflife2'"), 3000));
				host.Send("click \"quit\"", "wait 1s");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("ConfirmShutdown"), 3000));
				host.Stop();
			}
		}

		[Fact]
		public void BreathPacerOptionsOpenTheSetPacerPageAndItsSliderSendsTheBreathTime()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = SignInAlice();
				host.Send("click \"control panels\"", "wait 10", "click \"Breath Pacer Options\"", "wait 10");
				Assert.Equal("SetPacer", CurrentPage(host));
				string screen = Step(host, "screen");
				var slider = System.Text.RegularExpressions.Regex.Match(screen, "hslider (\\S+) (\\S+) (\\S+) (\\S+)");
				float x = float.Parse(slider.Groups[1].Value), y = float.Parse(slider.Groups[2].Value), w = float.Parse(slider.Groups[3].Value), h = float.Parse(slider.Groups[4].Value);
				host.Send("click " + (x + w - 1) + " " + (y + h / 2), "wait 10");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("G='SetBreathTime' L='15' O='1'"), 2000));
				host.Send("click \"back\"", "wait 10");
				Assert.Equal("MainMenu", CurrentPage(host));
				host.Stop();
			}
		}

		[Fact]
		public void ControlPanelsAskTheServerForTheClinicalVersionAndOpenBehindTheGate()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = SignInAlice();
				host.Send("click \"control panels\"", "wait 10", "click \"Clinical Control Panel\"", "wait 5");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("V='AdvancedGraphing'") && m.Contains("L='0'"), 3000));
				Assert.DoesNotContain("Pacer Units", Step(host, "wait 1s", "screen"));

				// Behind the licence gate: the clinical version is set in the program's own state.
				SetClinical(host);
				string panel = Step(host, "click \"control panels\"", "wait 10", "click \"Clinical Control Panel\"", "wait 10", "screen");
				Assert.Contains("\"Pacer Units: seconds per breath\"", panel);
				host.Stop();
			}
		}

		[Fact]
		public void ServerUserSystemMessageShowsAnOkBoxThatCloses()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				host.Start();
				host.Send("wait 4s");
				server.Send("<b B='10' C='Import' D='User Carol imported'/>");
				string box = Step(host, "wait 10", "screen");
				Assert.Contains("window 766 445 388 190 \"Import\"", box);
				Assert.Contains("\"User Carol imported\"", box);
				Assert.DoesNotContain("User Carol imported", Step(host, "click \"OK\"", "wait 10", "screen"));
				host.Stop();
			}
		}

		/// <summary>The server stand-in with its catalog changed by the given edit (a test's own data).</summary>
		static BiofeedbackServerStandIn.BiofeedbackServer StartServer(Action<XElement> edit)
		{
			var catalog = XElement.Load(Path.Combine(AppContext.BaseDirectory, "catalog.xml"));
			edit(catalog);
			string file = Path.Combine(Path.GetTempPath(), "menus-catalog-" + Guid.NewGuid().ToString("N") + ".xml");
			catalog.Save(file);
			var server = new BiofeedbackServerStandIn.BiofeedbackServer(20204, Path.Combine(Path.GetTempPath(), "server-test-" + Guid.NewGuid().ToString("N")), TextWriter.Null, file);
			server.Start();
			return server;
		}

		static XElement Category(XElement catalog, string name)
		{
			return catalog.Elements("Q").First(q => (string)q.Attribute("A") == "r").Elements("Q").First(q => (string)q.Attribute("W") == name);
		}

		[Fact]
		public void ZalriraEditionSignsItsOwnUserInAndItsRelaxPageLaunchesAnEnvironment()
		{
			// The Relax page binds its thumbnails by item name to the server's environments.
			using (var server = StartServer(c => Category(c, "Environments").Add(
				new[] { "BreathSpirals", "Stream", "IncomingTide", "CloudColor", "TropicalOcean" }.Select(n =>
					new XElement("a", new XAttribute("A", "s"), new XAttribute("X", n), new XAttribute("E", n), new XAttribute("M", "Environments"), new XAttribute("Q", "Environments"), new XAttribute("R", n))))))
			{
				var host = new ProgramHost();
				host.Start("ZALRIRA");
				ActivateFeedbackClassWhenListed(host, "HRV");
				Assert.Contains("\"Performance Edge Environments\"", Step(host, "wait 5s", "screen"));
				Assert.NotNull(server.WaitForReceived(m => m.Contains("G='Add' I='Performance Edge User'"), 1000));
				host.Send("click \"Relax\"", "wait 10");
				Assert.Equal("Relax", CurrentPage(host));
				host.Send("click \"Stream\"", "wait 1s");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("X='Stream'"), 2000));
				host.Stop();
			}
		}

		[Fact]
		public void EaseEditionOpensTheEnvironmentAndMiniGameChoosersWhenTheServerSetsItsRunMode()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				host.Start("Ease");
				host.Send("wait 4s");
				host.ActivateFeedbackClass("HRV");
				host.Send("click \"Alice\"", "wait 3s");
				server.Send("<c G='SetProperty' A='RunMode' L='1'/>");
				string page = Step(host, "wait 1s", "screen");
				Assert.Equal("Environments", CurrentPage(host));
				Assert.Contains("\"Petals of Light\"", page);
				host.Send("click \"Petals of Light\"", "wait 1s");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("A='Program' W='Environments' X='PetalsOfLight'"), 2000));

				server.Send("<c G='SetProperty' A='RunMode' L='2'/>");
				host.Send("wait 1s", "click \"Breathing\"", "wait 1s");
				Assert.Equal("MiniGames", CurrentPage(host));
				Assert.NotNull(server.WaitForReceived(m => m.Contains("A='Program' W='MiniGames' X='Breathing'"), 2000));
				host.Stop();
			}
		}

		[Fact]
		public void EnvironmentsTileCountsEachPetalsOfLightSessionAndItsLastSessionsFigure()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				host.Start();
				host.Send("wait 4s");
				host.ActivateFeedbackClass("HRV");
				host.Send("click \"Alice\"");
				// Behind the edition gates, set before the menu lists its entries: the clinical version lists
				// Petals of Light, the Pioneer version the Pioneer Environments category beside it.
				SetClinical(host);
				object client = host.Static("SVClient", "instance");
				client.GetType().GetField("isPioneerVersion", Any).SetValue(client, true);
				host.Send("wait 5s", "click \"Show Next Time\"", "wait 5", "click \"OK\"", "wait 5");
				for (int i = 0; i < 2; i++)
					host.Send("click \"Alive Environments\"", "wait 20", "click \"Petals of Light\"", "wait 3s", "key Escape", "wait 3s", "click \"Show Next Time\"", "wait 5");
				string menu = Step(host, "screen");
				Assert.Contains("\"used 2 times for ", menu);
				Assert.Matches("\"[1-9][0-9]*% last 2 sessions\"", menu);
				host.Stop();
			}
		}

		[Fact]
		public void CustomPacerDialogSendsItsTimesBehindThePioneerGate()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = SignInAlice();
				OpenCustomPacerDialogBehindThePioneerGate(host);
				Assert.Contains("\"Custom Breath Pacer Dialog\"", Step(host, "screen"));
				host.Send("click \"Enable custom breath pacer\"", "wait 10");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("G='EnableCustomBehaviour'"), 2000));
				host.Send("click 956 536", "wait 10");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("A='BreathPacer'") && m.Contains("In") && m.Contains("L=2.") && !m.Contains("L=2.5 "), 2000));
				host.Stop();
			}
		}

		[Fact]
		public void InnerTubeAndParticleEditorPagesLaunchThroughTheServerFromTheirUnregisteredEntries()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = SignInAlice();
				host.Send("click \"Alive Games\"", "wait 20", "click \"Inner Tube (purchase)\"", "wait 10", "click \"Open Inner Tube\"", "wait 10");
				Assert.Equal("InnerTube", CurrentPage(host));
				host.Send("click \"Pack 1 - Space Station\"", "wait 1s");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("A='Program' M='InnerTube'") && m.Contains("pack1"), 2000));

				host.Send("click \"main menu\"", "wait 3s", "click \"Show Next Time\"", "wait 5", "click \"Alive Environments\"", "wait 20", "click \"Particle Editor (purchase)\"", "wait 10", "click \"Open Particle Editor\"", "wait 10");
				Assert.Equal("ParticleEditor", CurrentPage(host));
				host.Send("click \"Lotus\"", "wait 1s");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("A='Program' M='ParticleEditor'") && m.Contains("Lotus.par"), 2000));
				host.Stop();
			}
		}

		[Fact]
		public void PioneerEnvironmentsPageOpensBehindThePioneerGate()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				host.Start();
				host.Send("wait 4s");
				host.ActivateFeedbackClass("HRV");
				// Behind the licence gate: the Pioneer flag is set in the program's own state; its welcome boxes are closed.
				object client = host.Static("SVClient", "instance");
				client.GetType().GetField("isPioneerVersion", Any).SetValue(client, true);
				host.Send("wait 10", "click \"Show Next Time\"", "wait 5", "click \"Alice\"", "wait 7s", "click \"Show Next Time\"", "wait 10", "click \"OK\"", "wait 10", "click \"Show Next Time\"", "wait 10");
				Assert.Contains("\"Pioneer Environments\"", Step(host, "click \"Alive Environments\"", "wait 20", "screen"));
				string page = Step(host, "click \"Pioneer Environments\"", "wait 10", "screen");
				Assert.Equal("PioneerEnvironments", CurrentPage(host));
				Assert.Contains("Pioneer Environments are separated into the following categories", page);
				Assert.NotNull(server.WaitForReceived(m => m.Contains("E='FirstAlivePioneer' L='1'"), 1000));
				host.Stop();
			}
		}

		[Fact]
		public void UserSearchBehindTheClinicalGateFiltersTheListAndItsClearButtonRestoresIt()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				host.Start();
				string list = Step(host, "wait 4s", "screen");
				Assert.DoesNotContain("textfield", list);

				// Behind the licence gate: the search box is for the clinical version only.
				SetClinical(host);
				var field = System.Text.RegularExpressions.Regex.Match(Step(host, "click \"new user\"", "wait 5", "click \"cancel\"", "wait 5", "screen"), "textfield (\\S+) (\\S+)");
				Assert.True(field.Success);
				string found = Step(host, "click " + (float.Parse(field.Groups[1].Value) + 5) + " " + (float.Parse(field.Groups[2].Value) + 5), "wait 2", "type \"BO\"", "wait 5", "screen");
				Assert.Contains("\"Bob\"", found);
				Assert.DoesNotContain("\"Alice\"", found);
				var clear = System.Text.RegularExpressions.Regex.Match(found, "button (\\S+) (\\S+) \\S+ \\S+ \"\"");
				Assert.Contains("\"Alice\"", Step(host, "click " + (float.Parse(clear.Groups[1].Value) + 5) + " " + (float.Parse(clear.Groups[2].Value) + 5), "wait 5", "screen"));
				host.Stop();
			}
		}

		[Fact]
		public void PioneerControlPanelAsksForItsActivationAndBehindTheGateSetsTheIgnoredSeconds()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = SignInAlice();
				SetClinical(host);
				host.Send("click \"control panels\"", "wait 10", "click \"Pioneer Control Panel\"", "wait 10");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("V='AlivePioneer'") && m.Contains("L='0'"), 3000));
				Assert.DoesNotContain("\"Pioneer Control Panel\"", Step(host, "wait 10", "screen"));

				// Behind the licence gate: the Pioneer flag is set in the program's own state; its welcome box is closed first.
				object client = host.Static("SVClient", "instance");
				client.GetType().GetField("isPioneerVersion", Any).SetValue(client, true);
				host.Send("wait 10", "click \"OK\"", "wait 5", "click \"control panels\"", "wait 10", "click \"Pioneer Control Panel\"", "wait 10");
				// A list opens while the pointer is over its button: the pointer first leaves them all.
				string list = Step(host, "click 748 700", "wait 5", "click \"Ignore First 30 Seconds of Session: Off\"", "wait 10", "screen");
				Assert.Contains("\"Pioneer Control Panel\"", list);
				Assert.Contains("\"Set Custom Breath Pacer (Currently Off)\"", list);
				Assert.Contains("\"Ignore First 30 Seconds of Session: On\"", Step(host, "click \"On\"", "wait 10", "screen"));
				Assert.NotNull(server.WaitForReceived(m => m.Contains("G='SetNumFirstSecondsOfSessionToIgnore' L=30"), 2000));
				host.Stop();
			}
		}

		/// <summary>The server stand-in with a GP8 amplifier as its device.</summary>
		static BiofeedbackServerStandIn.BiofeedbackServer StartGp8Server()
		{
			return StartServer(c => c.Elements("Q").First(q => (string)q.Attribute("A") == "E").Element("a").SetAttributeValue("C", "GP8"));
		}

		/// <summary>
		/// Picks 50 Hz and signs Alice in with a GP8. The main menu sets the second user's heart-rate source, on which
		/// the server sends its classes again (all refused): HRV is set active again behind its gate once they are in.
		/// </summary>
		static ProgramHost SignInAliceWithGp8(BiofeedbackServerStandIn.BiofeedbackServer server)
		{
			var host = new ProgramHost();
			host.Start();
			host.Send("wait 4s");
			host.ActivateFeedbackClass("HRV");
			host.Send("click \"50hz\"", "wait 10", "click \"Alice\"", "wait 1s");
			Assert.NotNull(server.WaitForReceived(m => m.Contains("A='HRSourceUser2'"), 3000));
			host.Send("wait 1s");
			host.ActivateFeedbackClass("HRV");
			host.Send("wait 2s", "click \"Show Next Time\"", "wait 5");
			return host;
		}

		[Fact]
		public void Gp8AmpControlPanelSetsTheRespirationBeltBehindTheClinicalGate()
		{
			using (var server = StartGp8Server())
			{
				var host = SignInAliceWithGp8(server);
				Assert.DoesNotContain("GP8 Amp Control Panel", Step(host, "click \"control panels\"", "wait 10", "screen"));

				// Behind the licence gate: the clinical version is set in the program's own state.
				SetClinical(host);
				host.Send("click \"Close\"", "wait 5", "click \"control panels\"", "wait 10", "click \"GP8 Amp Control Panel\"", "wait 10");
				// A list opens while the pointer is over its button: the pointer first leaves them all.
				Assert.Contains("\"No Belts\"", Step(host, "click 10 500", "wait 5", "click \"Respiration Belt: Automatically Detect\"", "wait 10", "screen"));
				Assert.Contains("\"Respiration Belt: No Belts\"", Step(host, "click \"No Belts\"", "wait 10", "screen"));
				Assert.NotNull(server.WaitForReceived(m => m.Contains("G='SetDeviceConfigurationOption' A='RespirationBeltDetection' L='None' C='GP8'"), 2000));
				host.Stop();
			}
		}

		[Fact]
		public void HeartRateSourceDropdownSendsTheGp8SourceAndTheMenuWaitsForTheClassesAgain()
		{
			using (var server = StartGp8Server())
			{
				var host = SignInAliceWithGp8(server);
				Assert.Contains("\"User 2: None\"", Step(host, "screen"));
				Assert.Contains("\"ECG - GP8 Electrodes\"", Step(host, "click \"Heart Rate Source: \"", "wait 5", "screen"));
				var next = From(server);
				host.Send("click \"ECG - GP8 Electrodes\"", "wait 10");
				Assert.NotNull(next(m => m.Contains("G='SetDeviceConfigurationOption' A='HRSource' L='GP8ECG' C='GP8'")));
				// The classes come again, refused as ever: the rebuilt menu waits behind the licence gate.
				Assert.Contains("\"loading, please wait...\"", Step(host, "wait 1s", "screen"));
				host.Stop();
			}
		}

		[Fact]
		public void BioSignalsControlPanelOpensBehindTheClinicalGateForABioSignalsOne()
		{
			using (var server = StartServer(c => c.Elements("Q").First(q => (string)q.Attribute("A") == "E").Element("a").ReplaceWith(
				new XElement("a", new XAttribute("C", "BioSignals"), new XAttribute("D", "BioSignals One"), new XAttribute("E", "USB1"), new XAttribute("FWVersion", "2")))))
			{
				var host = SignInAlice();
				Assert.DoesNotContain("BioSignals Control Panel", Step(host, "click \"control panels\"", "wait 10", "screen"));

				// Behind the licence gate: the clinical version is set in the program's own state.
				SetClinical(host);
				string panel = Step(host, "click \"Close\"", "wait 5", "click \"control panels\"", "wait 10", "click \"BioSignals Control Panel\"", "wait 10", "screen");
				Assert.Contains("window 817 422 286 237 \"BioSignals Control Panel\"", panel);
				Assert.Contains("\"Bluetooth Signal Strength\"", panel);
				host.Stop();
			}
		}

		/// <summary>The server stand-in with the given items added to a category (as a server offering them would list them).</summary>
		static BiofeedbackServerStandIn.BiofeedbackServer StartServerWithItems(string category, params string[] items)
		{
			return StartServer(c => Category(c, category).Add(items.Select(n =>
				new XElement("a", new XAttribute("A", "s"), new XAttribute("X", n), new XAttribute("E", n), new XAttribute("M", category), new XAttribute("Q", "Games"), new XAttribute("R", n)))));
		}

		/// <summary>Starts the ZALRIRA edition (its user signs in by itself) with HRV set active behind its gate, and opens one of its menu's pages.</summary>
		static ProgramHost OpenZalriraPage(string page)
		{
			var host = new ProgramHost();
			host.Start("ZALRIRA");
			ActivateFeedbackClassWhenListed(host, "HRV");
			host.Send("wait 5s", "click \"" + page + "\"", "wait 10");
			Assert.Equal(page, CurrentPage(host));
			return host;
		}

		[Fact]
		public void ZalriraResiliencePageLaunchesItsExercisesThroughTheServer()
		{
			using (var server = StartServerWithItems("MiniGames", "NightFlight", "DreamHouse", "FourSeasons"))
			{
				var host = OpenZalriraPage("Resilience");
				string page = Step(host, "screen");
				Assert.Contains("\"Select an Environment to Discover\"", page);
				Assert.Contains("\"DreamHouse\"", page);
				host.Send("click \"FourSeasons\"", "wait 1s");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("X='FourSeasons'"), 2000));
				host.Stop();
			}
		}

		[Fact]
		public void ZalriraPerformPageLaunchesDualDriveThroughTheServer()
		{
			using (var server = StartServerWithItems("Games", "DualDriveAuto", "DualDriveManual"))
			{
				var host = OpenZalriraPage("Perform");
				Assert.Contains("\"Play DualDriveAuto\"", Step(host, "screen"));
				host.Send("click \"Play DualDriveManual\"", "wait 1s");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("X='DualDriveManual'"), 2000));
				host.Stop();
			}
		}

		[Fact]
		public void CustomWorkshopFromTheMainMenuOpensItsSettingsAndStartsBehindThePioneerGate()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = SignInAlice();
				Assert.DoesNotContain("\"Custom Workshops\"", Step(host, "click \"Alive Workshops\"", "wait 20", "screen"));

				// Behind the licence gate: the Pioneer flag is set in the program's own state; the menu is built again at the next sign-in.
				object client = host.Static("SVClient", "instance");
				client.GetType().GetField("isPioneerVersion", Any).SetValue(client, true);
				host.Send("click \"Alive Workshops\"", "wait 5", "click \"change user\"", "wait 10", "click \"Alice\"", "wait 5s", "click \"OK\"", "wait 10", "click \"Show Next Time\"", "wait 10");
				Assert.Contains("\"Quiet Breathing\"", Step(host, "click \"Alive Workshops\"", "wait 20", "click \"Custom Workshops\"", "wait 20", "screen"));

				// The entry launches through the server; its settings page lists the workshop's sections until Start.
				string settings = Step(host, "click \"Quiet Breathing\"", "wait 3s", "screen");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("A='Program' W='CustomWorkshops' X='Quiet Breathing'"), 2000));
				Assert.Equal("Coach", CurrentSection(host));
				Assert.Contains("\"Follow the pacer\"", settings);
				Assert.Contains("\"Sit comfortably and let your shoulders drop.\"", Step(host, "click \"Start\"", "wait 3s", "screen"));
				Assert.NotNull(server.WaitForReceived(m => m.Contains("<CustomWorkshopAdvance"), 2000));
				host.Stop();
			}
		}

		[Fact]
		public void WorkshopMadeWithTheYouTubeCreatorIsListedAndOpensBehindThePioneerGates()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = SignInAlice();
				// Behind the licence gates: the Pioneer flag and the creator's AlivePioneerPlus feature are set in the program's own state; the menu is built again at the next sign-in.
				object client = host.Static("SVClient", "instance");
				client.GetType().GetField("isPioneerVersion", Any).SetValue(client, true);
				var features = (System.Collections.IDictionary)host.Type("MMPageMainMenu+GameEntries+CustomWorkshop").GetField("ProductFeatureStatuses").GetValue(null);
				features["AlivePioneerPlus"] = Enum.Parse(host.Type("TeldeTix.Activation.ProductStatus"), "Registered");
				host.Send("click \"Alive Workshops\"", "wait 5", "click \"change user\"", "wait 10", "click \"Alice\"", "wait 5s", "click \"OK\"", "wait 10", "click \"Show Next Time\"", "wait 10");
				// The creator's dialog: title, YouTube link and introduction, then Create and the confirmation's OK.
				host.Send("click \"Alive Workshops\"", "wait 20", "click \"Custom Workshops\"", "wait 20", "click \"Create Workshop\"", "wait 20", "click 1000 339", "type \"Calm Lake\"",
					"click 1000 377", "type \"https://youtu.be/B3mVZHUU-Cc\"", "click 900 500", "type \"Watch the lake.\"", "wait 5", "click \"Create\"", "wait 10", "click \"OK\"", "wait 10");
				string list = Step(host, "click \"Alive Workshops\"", "wait 20", "click \"Custom Workshops\"", "wait 20", "screen");
				host.Send("click \"Calm Lake\"", "wait 3s", "click \"Start\"", "wait 3s");
				object workshops = host.Type("Singleton`1").MakeGenericType(host.Type("CustomWorkshops")).GetProperty("Instance").GetValue(null);
				object page = workshops.GetType().GetMethod("GetCurrentPage").Invoke(workshops, null);
				var attributes = (System.Collections.Generic.IDictionary<string, string>)workshops.GetType().GetProperty("WorkshopAttributes").GetValue(workshops);
				host.Stop();
				Assert.Contains("\"Calm Lake\"", list);
				Assert.NotNull(server.WaitForReceived(m => m.Contains("A='Program' W='CustomWorkshops' X='Calm Lake'"), 2000));
				Assert.Equal("Watch the lake.", attributes["IntroText"]);
				Assert.Equal("https://www.youtube.com/embed/B3mVZHUU-Cc", page.GetType().GetField("WebPagePath").GetValue(page));
			}
		}

		[Fact]
		public void FeedbackSelectorNeedsTwoActiveClassesAndSendsTheChosenOne()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = SignInAlice();
				Assert.DoesNotContain("\"Heart Rhythm Smoothness\"", Step(host, "screen"));

				// Behind the licence gate: two more classes are set active in the program's own state, so that the list
				// holds three entries and a separator below its button; the menu is built again on return.
				host.ActivateFeedbackClass("SCL");
				host.ActivateFeedbackClass("HRRange");
				host.Send("click \"progress review\"", "wait 10", "click \"main menu\"", "wait 2s", "click \"Show Next Time\"", "wait 5");
				Assert.Contains("\"Skin Conductance\"", Step(host, "click \"Heart Rhythm Smoothness\"", "wait 10", "screen"));
				var next = From(server);
				string changed = Step(host, "click \"Skin Conductance\"", "wait 2s", "screen");
				Assert.NotNull(next(m => m.StartsWith("<h O='SCL' PrimaryFeedbackChannel='0'")));
				Assert.Contains("You have changed Alive's primary feedback.", changed);
				host.Stop();
			}
		}

		// ------------------------------------------------------------ rules

		[Fact]
		public void MoreThanSevenUsersNeedTheClinicalVersion()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				host.Start();
				host.Send("wait 4s");
				server.Send("<n><a I='U1'/><a I='U2'/><a I='U3'/><a I='U4'/><a I='U5'/><a I='U6'/><a I='U7'/></n>");
				string refused = Step(host, "wait 10", "click \"new user\"", "wait 10", "screen");
				Assert.Contains("Clinical Version Required", refused);
				Assert.DoesNotContain("\"type new user\"", refused);

				SetClinical(host);
				Assert.Contains("\"type new user\"", Step(host, "click \"OK\"", "wait 5", "click \"new user\"", "wait 10", "screen"));
				host.Stop();
			}
		}

		[Fact]
		public void CoachNotCompletedGoesToTheCoachWhenTheServerLocksTheMainMenu()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				host.Start();
				host.Send("wait 4s");
				host.ActivateFeedbackClass("HRV");
				server.Send("<c G='SetAlwaysUnlockMainMenu' L='0'/>");
				host.Send("wait 5", "click \"Bob\"", "wait 3s");
				Assert.Equal("Coach", CurrentSection(host));
				Assert.Null(server.WaitForReceived(m => m.Contains("CoachCompleted") || m.Contains("F='e'"), 200));
				host.Stop();
			}
		}

		[Fact]
		public void EmotionDetectionTakesTheSignedInUserToTheEmotionSection()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				host.Start();
				host.Send("wait 4s");
				host.ActivateFeedbackClass("HRV");
				server.Send("<c G='EmotionDetection'/>");
				host.Send("wait 5", "click \"Alice\"", "wait 2s");
				Assert.Equal("EmotionDetection", CurrentSection(host));
				host.Stop();
			}
		}

		[Fact]
		public void MainMenuEntriesKeepTheProgramsOrderWhateverTheServersOrder()
		{
			using (var server = StartServer(c =>
			{
				var categories = c.Elements("Q").First(q => (string)q.Attribute("A") == "r");
				var reversed = categories.Elements("Q").Reverse().ToList();
				categories.Elements("Q").Remove();
				categories.Add(reversed);
			}))
			{
				var host = SignInAlice();
				string games = Step(host, "click \"Alive Games\"", "wait 20", "screen");
				string[] order = { "\"Dreamscapes", "\"Arcade", "\"Dual Drive II", "\"Spoon Bending", "\"Jet Ski", "\"MiriZa" };
				for (int i = 1; i < order.Length; i++)
					Assert.True(games.IndexOf(order[i - 1]) >= 0 && games.IndexOf(order[i - 1]) < games.IndexOf(order[i]), order[i - 1] + " before " + order[i]);
				host.Stop();
			}
		}

		[Fact]
		public void PacerSliderStopsAtSevenAndAHalfSecondsUnlessClinical()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = SignInAlice();
				string page = Step(host, "click \"control panels\"", "wait 10", "click \"Breath Pacer Options\"", "wait 10", "screen");
				var slider = System.Text.RegularExpressions.Regex.Match(page, "hslider (\\S+) (\\S+) (\\S+) (\\S+)");
				float x = float.Parse(slider.Groups[1].Value), y = float.Parse(slider.Groups[2].Value), w = float.Parse(slider.Groups[3].Value), h = float.Parse(slider.Groups[4].Value);
				host.Send("click " + (x + w - 1) + " " + (y + h / 2), "wait 10");
				var next = From(server);
				Step(host, "click " + (x + 1) + " " + (y + h / 2), "wait 10");
				Assert.Contains("G='SetBreathTime' L='7.5' O='1'", next(m => m.Contains("SetBreathTime") && m.Contains("O='1'")) ?? "");

				SetClinical(host);
				next = From(server);
				host.Send("click \"back\"", "wait 3s", "click \"Show Next Time\"", "wait 5", "click \"control panels\"", "wait 10", "click \"Breath Pacer Options\"", "wait 10", "click " + (x + 1) + " " + (y + h / 2), "wait 10");
				Assert.Contains("G='SetBreathTime' L='4.5' O='1'", next(m => m.Contains("SetBreathTime") && m.Contains("O='1'")) ?? "");
				host.Stop();
			}
		}

		[Fact]
		public void ChangingUserSendsTheResetCustomPacerTimesNotThePreviousUsers()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = SignInAlice();
				// Alice's custom pacer is on (a saved flag) and her in-time is no longer 2.5.
				OpenCustomPacerDialogBehindThePioneerGate(host);
				host.Send("click \"Enable custom breath pacer\"", "wait 10", "click 956 536", "wait 10");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("A='BreathPacer'") && m.Contains("In") && m.Contains("L=2.") && !m.Contains("L=2.5 "), 2000));
				var next = From(server);
				host.Send("click \"Close\"", "wait 10", "click \"change user\"", "wait 1s", "click \"Show Next Time\"", "wait 5", "click \"Bob\"", "wait 2s");
				Assert.Contains("L=2.5 ", next(m => m.Contains("A='BreathPacer'") && m.Contains("SetBreathPacerIn")) ?? "");
				host.Stop();
			}
		}
	}
}
