using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace AssemblyCSharp.Tests
{
	/// <summary>Graph training, its pages, bottom strip, status alerts, replay and the Sense of Safety screen.</summary>
	public class GraphTests
	{
		const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

		/// <summary>Signs in as Alice from the user list; returns once the navigation bar shows.</summary>
		static ProgramHost SignedIn()
		{
			var host = new ProgramHost();
			host.Start();
			WaitFor(host, "\"Alice\"");
			host.Send("click \"Alice\"");
			WaitFor(host, "\"graph training\"");
			return host;
		}

		/// <summary>Sets the user's next action (what a game start goes on to) and returns whether it has run.</summary>
		static Func<bool> NextActionRuns(ProgramHost host)
		{
			bool ran = false;
			var next = Activator.CreateInstance(host.Type("ActiveUser+Action"));
			Set(next, "ToExecute", (Action)(() => ran = true));
			Set(host.Static("ActiveUser", "instance"), "NextAction", next);
			return () => ran;
		}

		/// <summary>Signs in as Alice and opens graph training from the navigation bar, past the welcome dialog.</summary>
		static ProgramHost OpenGraphTraining()
		{
			var host = SignedIn();
			host.Send("click \"graph training\"");
			WaitFor(host, "Don't Show Next Time");
			host.Send("click \"Don't Show Next Time\"", "wait 2");
			return host;
		}

		/// <summary>Runs frames until the last drawn screen holds the text; returns that screen.</summary>
		static string WaitFor(ProgramHost host, string text, int seconds = 10)
		{
			string screen = "";
			for (int i = 0; i < seconds * 5 && !screen.Contains(text); i++)
				screen = Screen(host, "wait 10");
			Assert.Contains(text, screen);
			return screen;
		}

		/// <summary>Sends the lines, then returns the screen dump that follows them.</summary>
		static string Screen(ProgramHost host, params string[] lines)
		{
			host.Send(lines);
			int start = host.Output.ToString().Length;
			string output = host.Send("screen");
			int end = output.IndexOf("-- end screen", start, StringComparison.Ordinal);
			if (end < 0) return "";
			// Only the screen's lines (kind, rect, text), not what the program logged meanwhile.
			return string.Join("\n", output.Substring(start, end - start).Split('\n')
				.Where(l => System.Text.RegularExpressions.Regex.IsMatch(l, "^[a-z]+ -?\\d+ -?\\d+ -?\\d+ -?\\d+ ")));
		}

		static object Layout(ProgramHost host) => host.Static("GraphTrainingLayout", "instance");

		// The test's own data: the server reports a BioSignals device with two users' sensors.
		static BiofeedbackServerStandIn.BiofeedbackServer StartTwoUserBioSignalsServer()
		{
			var catalog = System.Xml.Linq.XElement.Load(Path.Combine(AppContext.BaseDirectory, "catalog.xml"));
			catalog.Elements("Q").First(q => (string)q.Attribute("A") == "E").Element("a").SetAttributeValue("C", "BioSignals");
			catalog.Elements("Q").First(q => (string)q.Attribute("A") == "z").Elements("a").First(a => (string)a.Attribute("L") == "HRV").SetAttributeValue("ChannelNumbers", "1,2");
			string catalogFile = Path.Combine(Path.GetTempPath(), "graphs-catalog-" + Guid.NewGuid().ToString("N") + ".xml");
			catalog.Save(catalogFile);
			var server = new BiofeedbackServerStandIn.BiofeedbackServer(20204, Path.Combine(Path.GetTempPath(), "server-test-" + Guid.NewGuid().ToString("N")), TextWriter.Null, catalogFile);
			server.Start();
			return server;
		}

		// Behind the gate: the test's own call makes the feedback classes and the given page features registered.
		static void RegisterFeedbackClassesAndFeatures(ProgramHost host, params string[] features)
		{
			var sv = host.Static("SVClient", "instance");
			var registered = Enum.Parse(host.Type("TeldeTix.Activation.ProductStatus"), "Registered");
			foreach (var c in (System.Collections.IEnumerable)Get(sv, "feedbackList"))
				Set(c, "ProductStatus", registered);
			foreach (string feature in features)
				Call(sv, "RequestProductInformation", feature);
			foreach (System.Collections.DictionaryEntry p in (System.Collections.IDictionary)Get(sv, "products"))
				Set(p.Value, "Status", registered);
		}

		static object Get(object target, string member)
		{
			var t = target.GetType();
			for (; t != null; t = t.BaseType)
			{
				var f = t.GetField(member, All);
				if (f != null) return f.GetValue(target);
				var p = t.GetProperty(member, All);
				if (p != null) return p.GetValue(target);
			}
			throw new MissingMemberException(target.GetType().Name, member);
		}

		static void Set(object target, string member, object value)
		{
			for (var t = target.GetType(); t != null; t = t.BaseType)
			{
				var f = t.GetField(member, All);
				if (f != null) { f.SetValue(target, value); return; }
				var p = t.GetProperty(member, All);
				if (p != null) { p.SetValue(target, value); return; }
			}
			throw new MissingMemberException(target.GetType().Name, member);
		}

		/// <summary>The y values of the page's graph line of the measurement (lines found through the page's fields).</summary>
		static float[] LineValues(object page, Type graphType, string measurement)
		{
			var seen = new System.Collections.Generic.HashSet<object>(System.Collections.Generic.ReferenceEqualityComparer.Instance);
			var pending = new System.Collections.Generic.Queue<(object, int)>(new[] { (page, 0) });
			while (pending.Count > 0)
			{
				var (o, depth) = pending.Dequeue();
				if (o == null || depth > 5 || o is string || o is Type || o.GetType().IsPrimitive || !seen.Add(o) || (o.GetType().Namespace ?? "").StartsWith("System") && !(o is System.Collections.IEnumerable))
					continue;
				if (graphType.IsInstanceOfType(o))
					foreach (var line in (System.Collections.IEnumerable)Get(o, "graphLines"))
						if ((string)Get(line, "MeasurementID") == measurement)
							return ((System.Collections.IEnumerable)Get(line, "data")).Cast<object>().Select(d => (float)((dynamic)Get(d, "originalValue")).y).ToArray();
				if (o is System.Collections.IEnumerable items)
					foreach (var item in items.Cast<object>().Take(50))
						pending.Enqueue((item, depth + 1));
				else if (!(o.GetType().Namespace ?? "").StartsWith("UnityEngine"))
					for (var t = o.GetType(); t != null; t = t.BaseType)
						foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
							if (!f.FieldType.IsPrimitive && !f.FieldType.IsEnum)
								pending.Enqueue((f.GetValue(o), depth + 1));
			}
			return new float[0];
		}

		static object Call(object target, string method, params object[] args)
		{
			var t = target as Type ?? target.GetType();
			var m = t.GetMethods(All).First(x => x.Name == method && x.GetParameters().Length == args.Length);
			return m.Invoke(target is Type ? null : target, args);
		}

		// ---------------------------------------------------------------- jobs, from the start

		[Fact]
		public void RecordingAGraphTrainingSessionSendsItsCommandsAndTheServerRecordsIt()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = OpenGraphTraining();
				string screen = Screen(host, "click \"play\"", "wait 1s");
				Assert.Contains("\"Add comment:\"", screen);
				Assert.NotNull(server.WaitForReceived(m => m.Contains("<o M='Limbus' Q='Techniques' R='Graph Training'"), 3000));

				host.Send("click 1500 50", "type \"deep breath\"", "click 1860 50", "wait 2");
				Assert.NotNull(server.WaitForReceived(m => m.StartsWith("<t E='deep breath'"), 3000));

				host.Send("click \"pause\"", "wait 5");
				Assert.NotNull(server.WaitForReceived(m => m.StartsWith("<q A='UserInitiated'"), 3000));
				Assert.True((bool)Get(Layout(host), "paused"));
				host.Send("click \"play\"", "wait 1s", "click \"stop\"", "wait 10");
				Assert.NotNull(server.WaitForReceived(m => m.StartsWith("<p"), 3000));
				Assert.False((bool)Get(Layout(host), "recording"));
				host.Stop();

				string sessions = Path.Combine(server.DataFolder, "users", "Alice", "sessions");
				string recorded = Directory.GetFiles(sessions, "*Graph Training.xml").Single();
				Assert.Contains("deep breath", File.ReadAllText(recorded));
			}
		}

		[Fact]
		public void ChoosingAGraphPageOffersTheUngatedPagesAndDrawsThePacerPage()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = OpenGraphTraining();
				string list = Screen(host, "click \"choose graphs\"", "wait 5");
				Assert.Contains("\"Animated Breath Pacer\"", list);
				// The feedback pages need an active feedback class.
				Assert.Contains("\"Smoothness Spectrum Graphs (register)\"", list);

				// A page of an inactive feedback class is asked for and stays unloaded.
				host.Send("click \"Smoothness Graph\"", "wait 5");
				Assert.NotNull(server.WaitForReceived(m => m == "<S L='PageSmoothness' />", 3000));
				Assert.Null(Get(Layout(host), "currentPageObject"));

				string screen = Screen(host, "click \"choose graphs\"", "wait 5", "click \"Animated Breath Pacer\"", "wait 1s");
				Assert.NotNull(server.WaitForReceived(m => m == "<S L='PagePacer' />", 3000));
				Assert.Contains("\"Pacer\"", screen);
				Assert.Equal("GraphTrainingPagePacer", Get(Layout(host), "currentPageObject").GetType().Name);

				// Further down the list: the facial-expression page needs its product.
				Assert.Contains("\"Webcam Facial Expressions (register)\"", Screen(host, "click \"choose graphs\"", "wait 5"));
				host.Stop();
			}
		}

		[Fact]
		public void TrainingPagesBehindTheirGateAreCreatedAndRunOnTheLiveDevice()
		{
			// Group training needs the two users' sensors.
			using (var server = StartTwoUserBioSignalsServer())
			{
				var host = OpenGraphTraining();
				RegisterFeedbackClassesAndFeatures(host, "AdvancedGraphing", "AlivePioneer");
				var layout = Layout(host);
				host.Send("click \"play\"", "wait 5");

				var pageEnum = host.Type("GraphTrainingLayout+PageEnum");
				// Each page with the measurement of its main line, which must follow the stream.
				foreach (var (page, type, line) in new[] {
					("PageBVPRange", "GraphTrainingPageBVPRange", "WDZ17"), ("PageRawSmoothness", "GraphTrainingPageRawSmoothness", "WDHRVLFHFRATIO"),
					("PageHFOverOther", "GraphTrainingPageHFOverOther", "HR_HF_TO_OTHER_RATIO"), ("PageSCLStability", "GraphTrainingPageSCLStability", "WDSCLST"),
					("PageEMG2Channel", "GraphTrainingPage2ChannelEMG", "GP8EMGS_CH2"), ("PageEMGSum", "GraphTrainingPageEMGSum", "GP8EMG2CHSUM"),
					("PageEMGDiff", "GraphTrainingPageEMGDiff", "GP8EMG2CHDIFF"), ("PageGroupTraining", "GraphTrainingPageGroupTraining", "WDHRS_D2"),
					("PageMoodMe", "GraphTrainingPageMoodMe", "WDHRVLFP_D2"), ("PageHRAverage", "GraphTrainingPageHRAverage", "WDHRA") }.Concat(new[] {
					("PageAbsoluteHeartRate", "GraphTrainingPageHRAbsolute"), ("PageSmoothness", "GraphTrainingPageSmoothness"),
					("PageAccumulatedScore", "GraphTrainingPageAccumulatedScore"), ("PageFFT", "GraphTrainingPageFFT"),
					("PageRawBVPTrace", "GraphTrainingPageRawBVPTrace"), ("PageSkinConductance", "GraphTrainingPageSkinConductance"),
					("PageHRRange", "GraphTrainingPageHRRange"),
					("PageTemperature", "GraphTrainingPageTemperature"), ("PageEMG", "GraphTrainingPageEMG"),
					("PageEmotionQuadrants", "GraphTrainingPageEmotionQuadrants"), ("PageCustom", "GraphTrainingPageCustom"),
					("PageSimpleAutomaticFeedback", "GraphTrainingPageSimpleAutomaticFeedback"),
					("PageRespirationSimple", "GraphTrainingPageRespirationBeltSimple"), ("PageRespirationFull", "GraphTrainingPageRespirationBeltFull"),
					("PageFullMonitoringRelativeChange", "GraphTrainingPageFullMonitoringRelativeChange") }.Select(p => (p.Item1, p.Item2, (string)null))))
				{
					int before = host.Output.ToString().Length;
					Call(layout, "SelectPage", Enum.Parse(pageEnum, page), false);
					Call(host.Type("UnityEngine.Runtime"), "ProcessDestroys"); // as a click's page change: its Destroy calls land at that frame's end
					host.Send(line == null ? "wait 10" : "wait 1s");
					Assert.Equal(type, Get(layout, "currentPageObject").GetType().Name);
					string log = host.Output.ToString().Substring(before);
					Assert.False(log.Contains("Exception"), page + ": " + log);
					if (line == null)
						continue;
					if (page == "PageHFOverOther" || page == "PageMoodMe")
					{
						// Behind the AlivePioneerPlus subscription, which the server refuses; the test's own call clears that status.
						Assert.Contains("\"Not subscribed\"", WaitFor(host, "Not subscribed", 3));
						Call(host.Type("StatusAlert"), "SetLicenseStatus", 1, "AlivePioneerPlus", "");
						host.Send("wait 1s");
					}
					// The line fills as the stream goes on: a busy machine may take a few seconds more.
					var values = LineValues(Get(layout, "currentPageObject"), host.Type("LineGraphTraining"), line);
					for (int i = 0; i < 5 && !(values.Length > 10 && values.Distinct().Count() > 3); i++)
					{
						host.Send("wait 1s");
						values = LineValues(Get(layout, "currentPageObject"), host.Type("LineGraphTraining"), line);
					}
					Assert.True(values.Length > 10 && values.Distinct().Count() > 3, page + ": the " + line + " line should follow the stream");
					if (page != "PageMoodMe")
						continue;
					// The facial-expression page: its webcam image toggle, and sensor alerts set aside while it is open.
					Assert.Contains("\"Hide Facial Image\"", Screen(host, "wait 2"));
					Assert.True((bool)Get(layout, "IgnoreStatusAlerts"));
					Assert.NotNull(server.WaitForReceived(m => m.Contains("A='SensorErrorsEnabled' L='No'"), 3000));
				}
				Assert.False((bool)Get(layout, "IgnoreStatusAlerts"));
				host.Stop();
			}
		}

		[Fact]
		public void BottomStripFollowsTheStreamedHeartRateAndAdjustsThePacer()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = OpenGraphTraining();
				string screen = Screen(host, "click \"play\"", "wait 2s");
				var layout = Layout(host);
				var hrLine = Get(layout, "bottomGraphHR");
				int count = (int)Get(hrLine, "dataIndex");
				var samples = ((Array)Get(hrLine, "data")).Cast<object>().Take(count)
					.Select(d => ((dynamic)Get(d, "originalValue")).y).Cast<float>().ToList();
				Assert.True(count > 10, "the heart-rate line should hold the streamed samples");
				Assert.True(samples.Distinct().Count() > 3, "the heart-rate line should follow the changing stream");
				var linkProperty = (float[])host.Static("ServerData", "linkProperty");
				Assert.Contains("\"" + (int)linkProperty[1] + "\"", screen); // ABS_HEART_RATE as the number
				Assert.Matches("label .* \"0:0\\d\"", screen);             // session time under the HRV slider

				// The step buttons belong to the adaptive pacer, which the server reports as in use.
				server.Send("<c G='SetCanUseAdaptivePacer' L='1' />");
				WaitFor(host, "\"+\"", 3);
				host.Send("click \"+\"", "wait 2");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("G='IncBreathTime'"), 3000));
				host.Stop();
			}
		}

		[Fact]
		public void DeviceErrorPausesGraphingWithAnAlertAndItsRecoveryResumes()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = OpenGraphTraining();
				host.Send("click \"play\"", "wait 1s");
				server.Send("<b B='-1' C='MiriZa' D='No pulse signal' />");
				string screen = WaitFor(host, "Finger Sensor Error", 3);
				Assert.True((bool)Get(Layout(host), "paused"));

				server.Send("<b B='1' C='MiriZa' D='Connected' />");
				host.Send("wait 10");
				Assert.False((bool)Get(Layout(host), "paused"));
				Assert.True((bool)Get(Layout(host), "recording"));
				host.Stop();
			}
		}

		[Fact]
		public void ARecordedSessionIsReplayedInTheGraphTrainingScreensFromItsPlaybackFiles()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = OpenGraphTraining();
				host.Send("click \"play\"", "wait 3s", "click \"stop\"", "wait 10", "click \"back to main menu\"");
				WaitFor(host, "\"progress review\"");
				host.Send("click \"progress review\"");
				WaitFor(host, "Don't Show Next Time");
				host.Send("click \"Don't Show Next Time\"", "wait 5", "click 820 450");
				WaitFor(host, "\"Graph Training Screens\"");
				host.Send("click \"Graph Training Screens\"", "wait 10");
				string init = server.WaitForReceived(m => m.Contains("A='AdvancedGraphingSessionReview' G='Init'"), 3000);
				Assert.NotNull(init);

				// The server's playback control begins the review of the recorded file, playing from its start; the client reports the session's end.
				string file = Directory.GetFiles(Path.Combine(server.DataFolder, "users", "Alice", "sessions"), "*.xml").Single();
				Assert.Contains(Path.GetFileName(file), init);
				WaitFor(host, "\"choose graphs\"");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("G='SetEndTime' H='"), 3000));
				// The review is behind the AlivePioneerPlus subscription, which the server refuses; behind the gate, the test's own call clears that status.
				Assert.NotNull(server.WaitForReceived(m => m == "<c G='EnterSubscriptionScope' M='AlivePioneerPlus' />", 3000));
				Assert.Contains("\"Not subscribed\"", WaitFor(host, "Not subscribed", 3));
				Call(host.Type("StatusAlert"), "SetLicenseStatus", 1, "AlivePioneerPlus", "");
				host.Send("wait 1s");
				var layout = Layout(host);
				Assert.NotNull(Get(layout, "sessionPlaybackDataProvider"));
				string screen = Screen(host, "wait 5");
				Assert.Contains("\"Heart Rate\"", screen);
				// The heart-rate number is one of the recorded average heart rates.
				var recorded = System.Xml.Linq.XElement.Load(file).Element("Data").Element("WDHRA").Element("RawData").Attribute("List").Value
					.Split(',').Select(v => ((int)Math.Round(double.Parse(v, System.Globalization.CultureInfo.InvariantCulture), MidpointRounding.ToEven)).ToString());
				Assert.Contains((string)Get(layout, "HRText"), recorded);

				// Pause and play go to the server's control as the user's pause request, taken and given back; it pauses and plays on.
				var control = Get(layout, "sessionPlaybackControl");
				Assert.False((bool)Get(control, "IsPlaybackPaused"));
				host.Send("click \"pause\"", "wait 10");
				Assert.NotNull(server.WaitForReceived(m => m.StartsWith("<q2 A='UserInitiated'"), 3000));
				host.Send("wait 10");
				Assert.True((bool)Get(control, "IsPlaybackPaused"));
				host.Send("click \"play\"", "wait 10");
				Assert.NotNull(server.WaitForReceived(m => m.StartsWith("<o2 A='ResumeUserInitiated'"), 3000));
				host.Send("wait 10");
				Assert.False((bool)Get(control, "IsPlaybackPaused"));

				// At the session's end (its last time stamp) the control pauses there: the position does not run past it.
				host.Send("wait 4s");
				Assert.True((bool)Get(control, "IsPlaybackPaused"));
				string end = System.Xml.Linq.XElement.Load(file).Element("TimeStamps").Attribute("List").Value.Split(',').Last();
				Assert.Equal(double.Parse(end, System.Globalization.CultureInfo.InvariantCulture), (float)Get(control, "PlaybackPosition"), 2);
				host.Stop();
			}
		}

		[Fact]
		public void PioneerSavesTheGraphLayoutThroughTheServerAndOpensASecondaryGraphingWindow()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				host.Start();
				WaitFor(host, "\"Alice\"");
				// Behind the gate: the test's own call sets the clinical and Pioneer edition flags and registers the Pioneer feature.
				var sv = host.Static("SVClient", "instance");
				Set(sv, "isPioneerVersion", true);
				Set(sv, "isClinicalVersion", true);
				WaitFor(host, "Welcome to Alive Pioneer");
				host.Send("click \"Show Next Time\"", "wait 2", "click \"Alice\"");
				WaitFor(host, "\"graph training\"");
				host.Send("click \"graph training\"");
				WaitFor(host, "Don't Show Next Time");
				host.Send("click \"Don't Show Next Time\"", "wait 5", "click \"change graph\"", "wait 5", "click \"Animated Breath Pacer\"", "wait 5");

				host.Send("wait 5", "click \"add graph\"", "wait 5");
				// The server's refusals of the features have come in and reset the flags; set again, as the test's own state.
				foreach (System.Collections.DictionaryEntry p in (System.Collections.IDictionary)Get(sv, "products"))
					Set(p.Value, "Status", Enum.Parse(host.Type("TeldeTix.Activation.ProductStatus"), "Registered"));
				Set(sv, "isPioneerVersion", true);
				Set(sv, "isClinicalVersion", true);
				host.Send("click \"Animated Breath Pacer\"", "wait 1s");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("AdvancedGraphing") && m.Contains("PagePacer"), 3000));

				host.Send("wait 1s");
				for (int i = 0; i < 5 && !Screen(host, "wait 1").Contains("\"Absolute Heart Rate Graph\""); i++)
					host.Send("click \"change graph\"", "wait 5");
				foreach (System.Collections.DictionaryEntry p in (System.Collections.IDictionary)Get(sv, "products"))
					Set(p.Value, "Status", Enum.Parse(host.Type("TeldeTix.Activation.ProductStatus"), "Registered"));
				Assert.Contains("\"Save Graph Layout\"", Screen(host, "wait 1"));
				host.Send("click \"Save Graph Layout\"", "wait 5");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("G='SaveGraphingScreenLayout'"), 3000));
				// The server has the save done by every graphing window; this one stores its page as the user's layout.
				host.Send("wait 10");
				string prefName = (string)host.Static("GraphTrainingLayout", "UserPreferredGraphLayoutPrefName");
				Assert.Equal("PagePacer", Call(host.Type("UnityEngine.PlayerPrefs"), "GetString", prefName));

				// Another page, then Restore: the server has every graphing window restore the user's layout.
				var layout = Layout(host);
				foreach (var c in (System.Collections.IEnumerable)Get(sv, "feedbackList"))
					Set(c, "ProductStatus", Enum.Parse(host.Type("TeldeTix.Activation.ProductStatus"), "Registered"));
				Call(layout, "SelectPage", Enum.Parse(host.Type("GraphTrainingLayout+PageEnum"), "PageRawBVPTrace"), false);
				Call(host.Type("UnityEngine.Runtime"), "ProcessDestroys");
				host.Send("wait 10");
				Assert.Equal("GraphTrainingPageRawBVPTrace", Get(layout, "currentPageObject").GetType().Name);
				host.Send("click \"change graph\"", "wait 5", "click \"Restore Graph Layout\"", "wait 5");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("G='RestoreGraphingScreenLayout'"), 3000));
				host.Send("wait 10");
				Assert.Equal("GraphTrainingPagePacer", Get(layout, "currentPageObject").GetType().Name);
				host.Stop();
			}
		}

		[Fact]
		public void AWorkshopStepOpensTheSenseOfSafetyScreenWithItsLightsAndValueBoxes()
		{
			using (var server = ProgramHost.StartServer())
			{
				File.WriteAllText(Path.Combine(server.DataFolder, "workshops", "Safety.xml"),
					"<Workshop><CustomWorkshopPage><Name>Safety</Name><OpenSection>Sense Of Safety Graph</OpenSection></CustomWorkshopPage></Workshop>");
				var host = SignedIn();
				// The workshop list is behind the AlivePioneerPlus gate: the workshop is opened as its section command does.
				var workshops = host.Type("Singleton`1").MakeGenericType(host.Type("CustomWorkshops")).GetProperty("Instance").GetValue(null);
				Assert.True((bool)Call(workshops, "OpenSection", "Custom Workshop - Safety"));
				host.Send("wait 3s", "click 1828 1050", "wait 3s");
				string screen = Screen(host, "wait 2s");
				string later = Screen(host, "wait 4s");
				host.Stop();
				Assert.Contains("\"Hyperarousal\"", screen);
				Assert.Contains("\"Hypoarousal\"", screen);
				Assert.Contains("\"Hypervigilance\"", screen);
				// Each value box is a number above its label: min <= average <= max of the streamed pulse amplitude.
				Func<string, string, string> above = (dump, label) => { var lines = dump.Split('\n'); return lines[Array.FindIndex(lines, l => l.EndsWith("\"" + label + "\"")) - 1]; };
				Func<string, string, float> box = (dump, label) => float.Parse(above(dump, label).Split('"')[1], System.Globalization.CultureInfo.InvariantCulture);
				Assert.InRange(box(screen, "Average"), box(screen, "Min"), box(screen, "Max"));
				Assert.True(box(screen, "Min") < box(screen, "Max"), "the pulse amplitude should have varied");
				// The baseline is captured once every graph (pulse amplitude, arousal, relaxation) has a value, and then held.
				Assert.Equal(box(screen, "Baseline"), box(later, "Baseline"));
				Assert.True(box(screen, "Current Pulse Amplitude") != box(screen, "Baseline") || box(later, "Current Pulse Amplitude") != box(screen, "Baseline"), "the current value should move away from the baseline");
				// A WD device's pulse amplitude is on the graph's 100..4000 scale, so the light (below the graph's minimum) is off.
				Assert.InRange(box(screen, "Current Pulse Amplitude"), 100, 4000);
				Assert.EndsWith("\"bulb_off\"", above(screen, "Hypervigilance"));
			}
		}

		[Fact]
		public void CalibrationScreenBeforeAGameShowsTheFeedbacksPageAndContinuesToTheGame()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = SignedIn();
				// Behind the gate: the test's own call activates the feedback classes and picks skin conductance,
				// then does what a game start does for a calibratable feedback (Game.FeedbackCalibrationSequence).
				var sv = host.Static("SVClient", "instance");
				foreach (var c in (System.Collections.IEnumerable)Get(sv, "feedbackList"))
					Set(c, "ProductStatus", Enum.Parse(host.Type("TeldeTix.Activation.ProductStatus"), "Registered"));
				Call(sv, "RequestProductInformation", "AdvancedGraphing");
				host.Send("wait 10");
				foreach (System.Collections.DictionaryEntry p in (System.Collections.IDictionary)Get(sv, "products"))
					Set(p.Value, "Status", Enum.Parse(host.Type("TeldeTix.Activation.ProductStatus"), "Registered"));
				Set(host.Static("ActiveUser", "instance"), "feedback", "SCL");
				var continued = NextActionRuns(host);
				Call(host.Type("GraphTrainingLayout"), "OpenFeedbackCalibrationScreen", "SCL");

				string screen = WaitFor(host, "\"continue to training\"");
				Assert.Contains("Please set the starting and target Skin Conductance values", screen);
				host.Send("click \"Show Next Time\"", "wait 10");
				Assert.True((bool)Get(Layout(host), "CalibrationScreenMode"));
				Assert.Equal("GraphTrainingPageSkinConductance", Get(Layout(host), "currentPageObject").GetType().Name);

				// The levels typed into their cells reach the device (the server), which then reports the percent to target from them.
				var lines = Screen(host, "wait 2").Split('\n');
				Func<string, string> above = label => lines[Array.FindIndex(lines, l => l.EndsWith("\"" + label + "\"")) - 1];
				Func<string, string> cell = label => "click " + string.Join(" ", above(label).Split(' ').Skip(1).Take(2).Select(v => int.Parse(v) + 10));
				host.Send(cell("Starting SCL, uSiemens"), "key Home", "type \"7\"", "key Delete", "wait 2");
				host.Send(cell("Target SCL, uSiemens"), "key Home", "type \"3\"", "key Delete", "wait 2");
				Assert.NotNull(server.WaitForReceived(m => m.StartsWith("<c G='SetStartingLevelManual' A='SCL' L='7'"), 3000));
				Assert.NotNull(server.WaitForReceived(m => m.StartsWith("<c G='SetTargetLevelManual' A='SCL' L='3'"), 3000));
				lines = Screen(host, "wait 1s").Split('\n');
				Func<string, float> number = label => float.Parse(above(label).Split('"')[1], System.Globalization.CultureInfo.InvariantCulture);
				Assert.Equal("7.000", above("Starting SCL, uSiemens").Split('"')[1]);
				Assert.InRange(number("SCL % To Target, %"), (7 - number("Current SCL, uSiemens")) / 4 * 100 - 10, (7 - number("Current SCL, uSiemens")) / 4 * 100 + 10);
				host.Send("click \"continue to training\"", "wait 5");
				Assert.True(continued());
				host.Stop();
			}
		}

		[Fact]
		public void EmptyPageScreenShowsTheDeviceErrorAndContinuesToTheGameWhenTheDeviceRecovers()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = SignedIn();
				// The device reports an error; a game start then shows the empty page until it recovers (Game.DelayedOpen).
				server.Send("<b B='-1' C='WD' D='No pulse signal' />");
				var continued = NextActionRuns(host);
				Call(host.Type("GraphTrainingLayout"), "OpenEmptyPageScreen");

				WaitFor(host, "No pulse signal", 5);
				Assert.True((bool)Get(Layout(host), "EmptyPageScreenMode"));
				Assert.Equal("GraphTrainingPageEmpty", Get(Layout(host), "currentPageObject").GetType().Name);
				Assert.False(continued());
				server.Send("<b B='1' C='WD' D='Connected' />");
				host.Send("wait 10");
				Assert.True(continued());
				host.Stop();
			}
		}

		// ---------------------------------------------------------------- rules the jobs rest on

		[Fact]
		public void StatusAlertPicksTheWinningErrorInPriorityOrder()
		{
			var host = new ProgramHost();
			var alert = host.Type("StatusAlert");
			var flags = host.Type("StatusAlert+StatusIgnoreFlags");
			object None = Enum.Parse(flags, "None"), IgnoreLicense = Enum.Parse(flags, "IgnoreLicenseStatus"), IgnoreDevice = Enum.Parse(flags, "IgnoreDevice");
			Func<object, string> device = f => (string)Call(alert, "GetDeviceString", f);
			Func<object, int> pausing = f => (int)Call(alert, "GetStatusAsPausing", f);

			Assert.Equal(-1, pausing(None));                    // -2 before any device reports: pause
			Call(alert, "SetDeviceStatus", -4, "MiriZa", "Disconnected");
			Call(alert, "SetSessionPaused", true);
			Assert.Equal("Session Status", device(None));        // a paused session outranks a disconnect
			Assert.Equal(-1, pausing(None));
			Call(alert, "SetLicenseStatus", -1, "AdvancedGraphing", "Not registered");
			Assert.Equal("AdvancedGraphing", device(None));      // licence outranks device and session
			Assert.Equal("Session Status", device(IgnoreLicense));
			Call(alert, "SetDeviceStatus", -3, "GP8 Amp", "Electrode off");  // a device report clears the licence error
			Assert.Equal("GP8 Amp Error", device(None));
			Assert.Equal("Session Status", device(IgnoreDevice));
			Call(alert, "SetSessionPaused", false);
			Assert.Equal(1, pausing(IgnoreDevice));
			Assert.Equal(-3, (int)Call(alert, "GetStatus", None));
			Assert.Equal(1, pausing(None));                      // only -1 and -2 pause; other codes run
		}
		/// <summary>A recording written by the server stand-in: smoothness per second, as the given runs of (seconds, value).</summary>
		static string RecordedSession(params (int seconds, double value)[] runs)
		{
			var r = new BiofeedbackServerStandIn.Recording { User = "Alice", SessionType = "Techniques", SessionSubType = "Graph Training" };
			foreach (var (seconds, value) in runs)
				for (int i = 0; i < seconds; i++)
				{
					r.AddSample(new System.Collections.Generic.Dictionary<string, double> { { "WDHRVLFP", value } });
					r.ActiveTime += 1;
				}
			r.AddSample(new System.Collections.Generic.Dictionary<string, double> { { "WDHRVLFP", runs.Last().value } });
			string folder = Path.Combine(Path.GetTempPath(), "graphs-recording-" + Guid.NewGuid().ToString("N"));
			return Path.Combine(folder, BiofeedbackServerStandIn.SessionFiles.Save(r, folder));
		}

		[Fact]
		public void AccumulatedScoreRisesAboveHalfSmoothnessFallsBelowAndIsFlooredAtZero()
		{
			var host = new ProgramHost();
			string session = RecordedSession((30, 1.0), (60, 0.0), (12, 0.75));
			var provider = Activator.CreateInstance(host.Type("TeldeTix.SessionPlayback.DefaultSessionPlaybackDataProvider"), session, session + ".pb");
			var scores = ((Array)Call(host.Type("AccumulatedScoreGraph"), "GetSessionReviewData", provider, 0f, 100f)).Cast<object>()
				.Select(v => (float)Call(v, "Get", 0f)).ToArray();

			Assert.Equal(103, scores.Length);     // one a sample; the first only sets the start time
			Assert.Equal(29f / 3, scores[29], 3); // 29 s at full smoothness: 100 / 300 s a second
			Assert.Equal(0f, scores[60], 3);      // no smoothness takes it down, not below zero
			Assert.Equal(0f, scores[89], 3);
			Assert.Equal(2f, scores[101], 3);     // 12 s at 0.75 add half the rate, from zero
		}

		[Fact]
		public void PlaybackValuesAreLookedUpExactlyStairSteppedOrInterpolatedAndFallBackOutsideTheSession()
		{
			var host = new ProgramHost();
			var utils = host.Type("TeldeTix.SessionPlayback.Utils");
			var tryGetValue = utils.GetMethods().Single(m => m.Name == "TryGetValue" && m.GetParameters().Length == 8).MakeGenericMethod(typeof(float));
			var interpolation = host.Type("TeldeTix.SessionPlayback.Utils+InterpolationFunction`1").MakeGenericType(typeof(float));
			Func<float, float, float, float, float, float> linear = (t, t1, v1, t2, v2) => v1 + (v2 - v1) * (t - t1) / (t2 - t1);
			var linearFunction = Delegate.CreateDelegate(interpolation, linear.Target, linear.Method);
			float[] times = { 0f, 1f, 2f, 3f }, values = { 10f, 20f, float.NaN, 40f };
			Func<float, bool> isEmpty = float.IsNaN;
			Func<float, object, (bool, float, bool)> lookUp = (t, f) =>
			{
				var args = new object[] { t, values, times, null, isEmpty, f, 0f, false };
				bool found = (bool)tryGetValue.Invoke(null, args);
				return (found, (float)args[6], (bool)args[7]);
			};

			Assert.Equal((true, 20f, false), lookUp(1f, linearFunction));   // exact sample
			Assert.Equal((true, 10f, false), lookUp(0.5f, null));           // stair step by default
			Assert.Equal((true, 15f, false), lookUp(0.5f, linearFunction)); // interpolated
			Assert.Equal((true, 20f, false), lookUp(1.5f, linearFunction)); // an empty neighbour gives the other one
			Assert.Equal((true, 10f, true), lookUp(-1f, linearFunction));   // before the session: the first, as a fallback
			Assert.Equal((true, 40f, false), lookUp(9f, linearFunction));   // after it: the last
		}

		[Fact]
		public void FeedbackMapsToItsDefaultAndCalibrationPages()
		{
			var host = new ProgramHost();
			var layout = host.Type("GraphTrainingLayout");
			Func<string, string> calibration = f => Call(layout, "GetFeedbackCalibrationPage", f).ToString();
			Func<string, string> defaultPage = f => Call(layout, "GetFeedbackDefaultPage", f).ToString();

			Assert.Equal("PageSkinConductance", calibration("SCL"));
			Assert.Equal("Count", calibration("HRV"));          // HRV is not calibrated on a page
			Assert.Equal("PageFFT", defaultPage("HRV"));
			Assert.Equal("PageHRRange", defaultPage("HRRange")); // a calibratable feedback opens its calibration page
			Assert.Equal("PageSimpleAutomaticFeedback", defaultPage("Arousal"));
			Assert.Equal("PageRespirationFull", defaultPage("RespirationOut"));
			Assert.Equal("Count", defaultPage(""));
			Assert.True((bool)Call(layout, "CanCalibrateFeedback", "Temp"));
			Assert.False((bool)Call(layout, "CanCalibrateFeedback", "TempAuto"));
		}

		[Fact]
		public void AutoRangedGraphsThatCannotRunAreLeftOutOfTheAverageHeartRateAndSclStabilityPages()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = OpenGraphTraining();
				RegisterFeedbackClassesAndFeatures(host, "AlivePioneer");
				// The test's own data: the server's registry lists no automatic average heart rate or SCL stability.
				var registry = (System.Xml.Linq.XElement)Call(server, "Registry");
				System.Xml.Linq.Extensions.Remove(registry.Elements().Where(a => ((string)a.Attribute("ID")).StartsWith("WDHRAR") || ((string)a.Attribute("ID")).StartsWith("WDZ27")));
				server.Send(registry.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
				host.Send("wait 10");
				var layout = Layout(host);
				foreach (var (page, type, autoGraph) in new[] {
					("PageHRAverage", "GraphTrainingPageHRAverage", "Average Heart Rate - Automatic (Lower the Heart Rate Line) Graph"),
					("PageSCLStability", "GraphTrainingPageSCLStability", "SCL Stability - Automatic (Target is a Higher Stability) Graph") })
				{
					Call(layout, "SelectPage", Enum.Parse(host.Type("GraphTrainingLayout+PageEnum"), page), false);
					Call(host.Type("UnityEngine.Runtime"), "ProcessDestroys"); // as a click's page change: its Destroy calls land at that frame's end
					host.Send("wait 10");
					var current = Get(layout, "currentPageObject");
					Assert.Equal(type, current.GetType().Name);
					// Only the secondary graph is arranged; the auto-ranged one is gone from the scene.
					Assert.Single((Array)Get(Get(Get(current, "CurrentSetup"), "GraphManagerSetup"), "BottomRightGraphs"));
					Assert.Null(Call(host.Type("UnityEngine.GameObject"), "Find", autoGraph));
				}
				host.Stop();
			}
		}

		[Fact]
		public void AMultiUserValueCellKeepsItsUserWhileAnEarlierUsersValueIsUnset()
		{
			using (var server = StartTwoUserBioSignalsServer())
			{
				var host = OpenGraphTraining();
				RegisterFeedbackClassesAndFeatures(host, "AdvancedGraphing", "AlivePioneer");
				host.Send("click \"play\"", "wait 5");
				Call(Layout(host), "SelectPage", Enum.Parse(host.Type("GraphTrainingLayout+PageEnum"), "PageCustom"), false);
				Call(host.Type("UnityEngine.Runtime"), "ProcessDestroys");
				host.Send("wait 2s");

				// The heart rate graph's value cells: user 1 (WDHRS), then user 2 (WDHRS_D2).
				var graphs = (Array)host.Type("UnityEngine.Object").GetMethods(All).First(m => m.Name == "FindObjectsOfType" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(Type))
					.Invoke(null, new object[] { host.Type("MultiLineGraph") });
				var graph = graphs.Cast<object>().First(g => string.Join(",", ((Array)Get(Get(g, "config"), "Lines")).Cast<object>().Select(l => Get(l, "MeasurementId"))) == "WDHRS,WDHRS_D2");
				Func<float[]> cells = () => ((Array)Get(graph, "table")).Cast<object>().Select(e => (float)Get(Get(e, "Cell"), "NumericValue")).ToArray();
				// A reading with no heart rate for user 1 and 111 bpm for user 2 (the stream's next reading may come in the same frame: then again).
				float[] shown = cells();
				for (int i = 0; i < 10 && !shown.Contains(111f); i++)
				{
					server.Send("<l WDHRS='' WDHRS_D2='111' />");
					host.Send("wait 1");
					shown = cells();
				}
				Assert.Equal(111f, shown[1]);
				Assert.NotEqual(111f, shown[0]);
				host.Stop();
			}
		}
	}
}
