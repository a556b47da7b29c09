using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xunit;

namespace AssemblyCSharp.Tests
{
	/// <summary>Session review, weekly report and printing, on sessions the server stand-in recorded.</summary>
	public class ReviewTests
	{
		const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

		static object Call(ProgramHost host, object target, string type, string method, params object[] args)
		{
			var t = target != null ? target.GetType() : host.Type(type);
			foreach (var m in t.GetMethods(All))
				if (m.Name == method && m.GetParameters().Length == args.Length && Fits(m.GetParameters(), args))
					return m.Invoke(target, args);
			throw new MissingMethodException(t.Name, method);
		}

		static bool Fits(ParameterInfo[] parameters, object[] args)
		{
			for (int i = 0; i < args.Length; i++)
				if (args[i] != null && !parameters[i].ParameterType.IsInstanceOfType(args[i]))
					return false;
			return true;
		}

		static void SetFlag(ProgramHost host, string field)
		{
			var sv = host.Static("SVClient", "instance");
			sv.GetType().GetField(field, All).SetValue(sv, true);
		}

		/// <summary>The text from the last "screen" on.</summary>
		static string LastScreen(string output)
		{
			int end = output.LastIndexOf("-- end screen", StringComparison.Ordinal);
			int start = output.LastIndexOf("-- end screen", Math.Max(0, end - 1), StringComparison.Ordinal);
			return output.Substring(start < 0 ? 0 : start, end - (start < 0 ? 0 : start));
		}

		/// <summary>
		/// Signs in as Alice and records graph-training sessions of the given lengths through the
		/// program's own SVClient session calls (type, start, stop), as graph training makes them
		/// (GraphTrainingLayout.OnGUIAndGraphing.cs: Techniques, "Graph Training").
		/// </summary>
		static void SignInAndRecord(ProgramHost host, params int[] sessionSeconds)
		{
			host.Start();
			host.Send("wait 4s", "click \"Alice\"", "wait 3s");
			foreach (int seconds in sessionSeconds)
			{
				var sv = host.Static("SVClient", "instance");
				Call(host, sv, null, "SVSetSessionType", System.Enum.Parse(host.Type("SVClient+SessionType"), "Techniques"), "Graph Training");
				Call(host, sv, null, "SVSessionStart");
				host.Send("wait " + seconds + "s");
				Call(host, sv, null, "SVSessionStop");
				host.Send("wait 1s");
			}
		}

		const string OpenProgressReview = "click \"progress review\"";

		[Fact]
		public void ProgressReviewDrawsTheRecordedSessionsAndABarClickOpensTheSessionSummary()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				SignInAndRecord(host, 2, 3);
				string review = LastScreen(host.Send(OpenProgressReview, "wait 3s", "click \"Don't Show Next Time\"", "wait 1s", "screen"));

				// The set statistics asked for: average, max, min, and the first 15 % / last 33 % averages.
				Assert.NotNull(server.WaitForReceived(m => m.StartsWith("<H StatisticFeedback='HRV'") && m.Contains("F='PercentFirst' H='15'") && m.Contains("F='PercentLast' H='33'"), 1000));
				Assert.NotNull(server.WaitForReceived(m => m.Contains("F='GetSessionReviewData'"), 1000));
				Assert.Contains("label 737 133 108 16 \"Progress Review\"", review);
				Assert.Matches("box 799 310 140 198 \"\"[^\\n]*\\nlabel [^\\n]*\\nlabel [^\\n]*\"2 seconds\"\\nlabel [^\\n]*\"Graph Training\"", review);
				Assert.Matches("label 948 [^\\n]*\"3 seconds\"", review);
				Assert.Contains("Your average Smoothness has stayed around 100%.", review);
				Assert.Contains("\"All - Avg. Smoothness: 100%\"", review);

				// The second bar opens the single-session summary of that session, plotted from its XML.
				string summary = LastScreen(host.Send("click 1018 400", "wait 4s", "screen"));
				string request = server.WaitForReceived(m => m.StartsWith("<r J='"), 1000);
				Assert.NotNull(request);
				Assert.Contains("label 737 133 101 16 \"Session Review\"", summary);
				Assert.Matches("\"Session on [^\"]* 3 seconds\"", summary);
				Assert.Contains("\"Graph Training - Avg. Smoothness: 100%\"", summary);
				Assert.Contains("Your average Smoothness stayed around 100% during the session.", summary);
				// The session XML the server sent is the one the summary's graph plots.
				var nav = host.Static("MainMenuNav", "instance");
				var summaryPage = nav.GetType().GetField("currentPageObject", All).GetValue(nav);
				var plot = summaryPage.GetType().GetField("plotGraph", All).GetValue(summaryPage);
				Assert.NotNull(host.Static("SVSession", "currentSession"));
				Assert.Same(host.Static("SVSession", "currentSession"), plot.GetType().GetField("session", All).GetValue(plot));
				host.Stop();
			}
		}

		[Fact]
		public void ProgressReviewHistoryListsTheCategoriesOfACoachLessonAndAGraphTrainingSession()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = MenuTests.SignInAlice();
				host.Send("click \"Alive Workshops\"", "wait 20", "click \"Paced Breathing\"", "wait 4s", "click \"main menu\"", "wait 3s", "click \"Don't Show Next Time\"", "wait 5",
					"click \"graph training\"", "wait 3s", "click \"Don't Show Next Time\"", "wait 2", "click \"play\"", "wait 3s", "click \"stop\"", "wait 1s", "click \"main menu\"", "wait 3s");
				string review = LastScreen(host.Send(OpenProgressReview, "wait 3s", "click \"Don't Show Next Time\"", "wait 1s", "click \"history\"", "wait 10", "screen"));
				Assert.Matches("button 1253 [^\\n]*\"All\"\r?\nbutton 1253 [^\\n]*\"Graph Training\"\r?\nbutton 1253 [^\\n]*\"Workshops\"", review);
				host.Stop();
			}
		}

		const string HoverHistory = "move 1408 217";

		[Fact]
		public void ProgressReviewOfAUserWithNoSessionsKeepsItsButtonsAfterHistoryIsHovered()
		{
			using (var server = ProgramHost.StartServer())
			{
				// Bob has no sessions: the history list holds "All" alone, so hovering "history" opens nothing.
				var host = MenuTests.SignInAlice("Bob");
				host.Send(OpenProgressReview, "wait 3s", "click \"Don't Show Next Time\"", "wait 1s", HoverHistory, "wait 10", "click \"Weekly Report\"", "wait 2s");
				Assert.Equal("MMPageWeeklyReport", CurrentPage(host).GetType().Name);
				host.Send("click \"back\"", "wait 2s", HoverHistory, "wait 10", "click \"back\"", "wait 2s");
				Assert.Equal("MMPageMainMenu", CurrentPage(host).GetType().Name);
				host.Stop();
			}
		}

		[Fact]
		public void WeeklyReportShowsTheWeeksSessionsAndSavesTheScreenToTheServer()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				SignInAndRecord(host, 2);
				string report = LastScreen(host.Send(OpenProgressReview, "wait 3s", "click \"Don't Show Next Time\"", "wait 1s", "click \"Weekly Report\"", "wait 2s", "screen"));
				Assert.Contains("\"Weekly Report\"", report);
				Assert.Matches("label 65 [^\\n]*\"2 seconds\"", report);

				// Not clinical: the button saves the screen (no printing) and the server receives the PNG.
				Assert.Matches("button [^\\n]*\"save\"", report);
				host.Send("click \"save\"", "wait 2s");
				Assert.NotNull(server.WaitForReceived(m => m.StartsWith("<c G='SaveScreenshot' L='iVBOR"), 2000));
				Assert.DoesNotContain("PrinterPlugin: printed", host.Stop());
			}
		}

		[Fact]
		public void DetailedMultiSessionDrawsOneBarGraphPerStatisticBehindTheClinicalGate()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				SignInAndRecord(host, 2);
				string plain = LastScreen(host.Send(OpenProgressReview, "wait 3s", "click \"Don't Show Next Time\"", "wait 1s", "screen"));
				Assert.DoesNotContain("Detailed View / Trend Graphs", plain);

				SetFlag(host, "isClinicalVersion");
				string detailed = LastScreen(host.Send("wait 1s", "click \"Detailed View / Trend Graphs\"", "wait 3s", "screen"));
				Assert.NotNull(server.WaitForReceived(m => m.Contains("A='PercentToTargetAverageFirstThird'"), 1000));
				Assert.Matches("\"All Multi Session Review\r?\\\\nfor Alice\"", detailed);
				Assert.Contains("\"Avg. Smoothness\"", detailed);
				Assert.Contains("\"Avg. Smoothness (First Third)\"", detailed);
				Assert.Matches("\"Average: 100%\r?\\\\nFirst sessions: 100%\r?\\\\nLast sessions: 100%\r?\\\\nMin: 100%\r?\\\\nMax: 100%\"", detailed);
				Assert.Matches("label 466 [^\\n]*\"2 seconds\"", detailed);
				host.Stop();
			}
		}

		[Fact]
		public void ProgressReviewKeepsTheChosenFeedbackWhenTheUserComesBackFromTheWeeklyReport()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				host.Start();
				host.Send("wait 4s");
				host.ActivateFeedbackClass("HRV");
				// Behind the gate: the feedback menu is Pioneer's; the flag is set in the program's own state and its welcome boxes are closed.
				SetFlag(host, "isPioneerVersion");
				host.Send("wait 10", "click \"Show Next Time\"", "wait 5", "click \"Alice\"", "wait 7s", "click \"Show Next Time\"", "wait 10", "click \"OK\"", "wait 10", "click \"Show Next Time\"", "wait 10");
				host.Send(OpenProgressReview, "wait 3s", "click \"All Sessions\"", "wait 10", "click \"Heart Rhythm Smoothness\"", "wait 2s");
				var filter = host.Type("SessionReview").GetProperty("CurrentFilter", All);
				Assert.Equal("HRV", (string)((dynamic)filter.GetValue(null)).SessionFeedback);

				// The page is built anew on the way back: it shows the chosen feedback and reviews it still.
				string back = LastScreen(host.Send("click \"Weekly Report\"", "wait 2s", "click \"back\"", "wait 3s", "screen"));
				Assert.Matches("button [^\n]*\"Heart Rhythm Smoothness\"", back);
				Assert.Equal("HRV", (string)((dynamic)filter.GetValue(null)).SessionFeedback);
				host.Stop();
			}
		}

		[Fact]
		public void DetailedSingleSessionShowsSegmentStatisticsAndSavesNotesAndEdits()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				SignInAndRecord(host, 6);
				OpenDetailedViewBehindTheClinicalGate(host);
				// Editing is offered to the pioneer edition (set before the page lays out its buttons).
				SetFlag(host, "isPioneerVersion");
				string page = LastScreen(host.Send("wait 4s", "screen"));
				string file = Regex.Match(server.WaitForReceived(m => m.StartsWith("<r J='"), 1000), "J='([^']*)'").Groups[1].Value;
				Assert.NotNull(server.WaitForReceived(m => m == "<d F='GetSessionNotes' J='" + file + "' />", 1000));
				Assert.Matches("\"Detailed Session Review for Alice\r?\\\\nSession on [^\"]*\r?\\\\n6 seconds\"", page);
				Assert.Contains("label 0 578 354 86 \"Smoothness\"", page);
				Assert.Matches("\"Average [0-9]+%\r?\\\\nMax [0-9]+%\r?\\\\nMin [0-9]+%\r?\\\\nSession Start [0-9]+%\r?\\\\nSession End [0-9]+%\r?\\\\nChange -?[0-9]+%\r?\\\\n\"", page);

				// A comment marker added and saved goes to the server as EditSession; the notes typed go as SetNotes on "done".
				host.Send("click \"edit session\"", "wait 1s", "click \"add comment marker\"", "wait 1s", "click \"save and recalculate\"", "wait 3s");
				Assert.NotNull(server.WaitForReceived(m => m.StartsWith("<c A='Session' G='EditSession' J='" + file + "'") && m.Contains("Marker Name=&apos;New Comment&apos;"), 2000));
				// Saving reopens the page from the session XML the server now holds: the marker is there, and starts a sub-session.
				string reopened = LastScreen(host.Send("wait 3s", "screen"));
				Assert.Equal(2, server.Received.Count(m => m == "<r J='" + file + "' />"));
				Assert.Matches("label [^\\n]*\"New Comment\"", reopened);
				Assert.Matches("textarea [^\\n]*\"New Comment\"", reopened);
				host.Send("click 500 75", "type \"felt calm\"", "wait 1", "click \"done\"", "wait 2s");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("SetNotes") && m.Contains(file) && m.Contains("felt calm"), 2000));
				host.Stop();
			}
		}

		/// <summary>A section row of the detailed review's heart rate table: start, length, AVNN, SDNN, rMSSD.</summary>
		static string[] Row(string screen, string name)
		{
			string y = Regex.Match(screen, "textarea 443 (\\d+) 315 22 \"" + name + "\"").Groups[1].Value;
			return Regex.Matches(screen, "textfield (?:758|837|915|994|1073) " + y + " 79 22 \"([^\"]*)\"").Select(f => f.Groups[1].Value).ToArray();
		}

		[Fact]
		public void SaveAndRecalculateGivesEachEditedSectionTheHeartRateFiguresOfItsSpanAndLeavesTheArtifactOut()
		{
			using (var server = ProgramHost.StartServer())
			{
				// Hard difficulty, so that the smoothness is not at its target all along; a graph-training session with two comments.
				var host = MenuTests.SignInAlice();
				host.Send("click \"Smoothness Difficulty: Standard\"", "wait 10", "click \"Hard\"", "wait 10",
					"click \"graph training\"", "wait 3s", "click \"Don't Show Next Time\"", "wait 2", "click \"play\"", "wait 5s",
					"click 1500 50", "type \"deep breath\"", "click 1860 50", "wait 9s", "click 1500 50");
				host.Send(Enumerable.Repeat("key Backspace", 11).ToArray());
				host.Send("type \"calm\"", "click 1860 50", "wait 6s", "click \"stop\"", "wait 1s", "click \"main menu\"", "wait 3s", "click \"Don't Show Next Time\"", "wait 5");
				OpenDetailedViewBehindTheClinicalGate(host);
				SetFlag(host, "isPioneerVersion");
				string before = LastScreen(host.Send("wait 4s", "screen"));

				// Edited by dragging on the first graph: "deep breath" (at its remove button) to about 3 s, a comment marker
				// added (at the middle, 10 s), 11-13 s (before "calm") marked as artifact; then saved.
				string edit = LastScreen(host.Send("click \"edit session\"", "wait 1s", "screen"));
				int line = int.Parse(Regex.Match(edit, "button (\\d+) 185 10 10 \"\"").Groups[1].Value) + 15;
				host.Send("press " + line + " 350", "move 643 350", "release 643 350", "wait 2", "click \"add comment marker\"", "wait 1s",
					"press 1126 350", "move 1246 350", "release 1246 350", "wait 2", "click \"save and recalculate\"", "wait 5s");
				string after = LastScreen(host.Send("screen"));
				Assert.Equal(new[] { "3s", "7s" }, Row(after, "deep breath").Take(2));
				Assert.NotEqual(Row(before, "deep breath").Skip(2), Row(after, "deep breath").Skip(2));
				Assert.Matches("^10s [0-9]+s [0-9.]+ [0-9.]+ [0-9.]+$", string.Join(" ", Row(after, "New Comment")));
				// "calm" stands in one row, at its start less the artifact's time, with the figures of its own beats as before;
				// the whole session's leave the artifact's beats out.
				Assert.Single(Regex.Matches(after, "textarea 443 \\d+ 315 22 \"calm\""));
				Assert.Matches("^1[23]s [0-9]+s [0-9.]+ [0-9.]+ [0-9.]+$", string.Join(" ", Row(after, "calm")));
				Assert.Equal(Row(before, "calm").Skip(2), Row(after, "calm").Skip(2));
				Assert.NotEqual(Regex.Match(before, "\"AVNN [^\"]*\"").Value, Regex.Match(after, "\"AVNN [^\"]*\"").Value);

				// The summary's average smoothness is that of the samples outside the artifact.
				string summary = LastScreen(host.Send("click \"done\"", "wait 3s", "screen"));
				var session = System.Xml.Linq.XElement.Load(Directory.GetFiles(Path.Combine(server.DataFolder, "users", "Alice", "sessions"), "*.xml").Single());
				Func<string, double[]> list = e => e.Split(',').Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
				double[] times = list(session.Element("TimeStamps").Attribute("List").Value);
				var artifact = session.Element("DataArtifacts").Elements().Single();
				double outside = list(session.Element("Data").Element("PercentToTarget").Element("RawData").Attribute("List").Value)
					.Where((v, i) => times[i] < (double)artifact.Attribute("StartTime") || times[i] >= (double)artifact.Attribute("EndTime")).Average();
				Assert.Contains("\"Graph Training - Avg. Smoothness: " + Math.Round(outside) + "%\"", summary);
				host.Stop();
			}
		}

		[Fact]
		public void PrintingIsClinicalOnlyAndBehindTheGateWritesTheCapturedPageToThePrinter()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				SignInAndRecord(host, 2);
				// Not clinical: P neither captures nor prints.
				string gated = host.Send(OpenProgressReview, "wait 3s", "click \"Don't Show Next Time\"", "wait 1s", "key P", "wait 2s");
				Assert.DoesNotContain("PrinterPlugin", gated);
				Assert.Null(server.WaitForReceived(m => m.Contains("SaveScreenshot"), 100));

				SetFlag(host, "isClinicalVersion");
				host.Send("click 869 400", "wait 3s", "click \"OK\"", "wait 1s", "click \"Detailed View\"", "wait 4s");
				string options = LastScreen(host.Send("key P", "wait 1s", "screen"));
				Assert.Contains("window 762 422 396 235 \"Print Options\"", options);
				// "Currently Shown View" captures the screen as it is: the printer gets the page and the server a copy.
				string output = host.Send("click \"Currently Shown View\"", "wait 2s");
				var printed = Regex.Match(output, "PrinterPlugin: printed 1 page\\(s\\) to (\\S+)");
				Assert.True(printed.Success, output.Substring(Math.Max(0, output.Length - 3000)));
				var pages = Directory.GetFiles(printed.Groups[1].Value, "print-*-page-1.png");
				Assert.Single(pages);
				Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(pages[0]).Take(4).ToArray());
				Assert.NotNull(server.WaitForReceived(m => m.StartsWith("<c G='SaveScreenshot' L='iVBOR"), 2000));

				// "Select Graphs": the ticked graph is laid out at print size (2598 wide), captured and printed as the next job.
				string selected = host.Send("key P", "wait 1s", "click \"Select Graphs\"", "wait 1s", "click \"Smoothness\"", "click \"Print\"", "wait 6s");
				Assert.Contains("PrinterPlugin: printed 1 page(s)", selected.Substring(output.Length));
				byte[] png = File.ReadAllBytes(Assert.Single(Directory.GetFiles(printed.Groups[1].Value, "print-2-page-*.png")));
				Assert.Equal(2598, png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19]);
				host.Stop();
			}
		}

		/// <summary>Opaque pixels of a PlotGraph's plot texture: what its lines have drawn.</summary>
		static int PlottedPixels(object plot)
		{
			var texture = plot.GetType().GetField("plotTexture", All).GetValue(plot);
			if (texture == null)
				return 0;
			var pixels = (Array)texture.GetType().GetMethod("GetPixels32", Type.EmptyTypes).Invoke(texture, null);
			var alpha = pixels.GetType().GetElementType().GetField("a");
			return pixels.Cast<object>().Count(p => (byte)alpha.GetValue(p) > 0);
		}

		static object CurrentPage(ProgramHost host)
		{
			var nav = host.Static("MainMenuNav", "instance");
			return nav.GetType().GetField("currentPageObject", All).GetValue(nav);
		}

		/// <summary>Signs in as Alice and records a 6-second session with a comment starting a sub-session at about 2 and 4 seconds.</summary>
		static void SignInAndRecordWithSubSessions(ProgramHost host)
		{
			SignInAndRecord(host);
			var sv = host.Static("SVClient", "instance");
			Call(host, sv, null, "SVSetSessionType", System.Enum.Parse(host.Type("SVClient+SessionType"), "Techniques"), "Graph Training");
			Call(host, sv, null, "SVSessionStart");
			host.Send("wait 2s");
			Call(host, sv, null, "SVSessionComment", "breathing", true);
			host.Send("wait 2s");
			Call(host, sv, null, "SVSessionComment", "calm", true);
			host.Send("wait 2s");
			Call(host, sv, null, "SVSessionStop");
			host.Send("wait 1s");
		}

		const string OpenDetailedView = "click \"Detailed View\"";

		/// <summary>Behind the clinical gate: from the main menu, the first recorded session's detailed view.</summary>
		static void OpenDetailedViewBehindTheClinicalGate(ProgramHost host)
		{
			SetFlag(host, "isClinicalVersion");
			host.Send(OpenProgressReview, "wait 3s", "click \"Don't Show Next Time\"", "wait 1s", "click 869 400", "wait 3s", "click \"OK\"", "wait 1s", OpenDetailedView);
		}

		[Fact]
		public void SummaryPlotDrawsTheSmoothnessLineOnlyBehindTheFeedbackLicenceGate()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				SignInAndRecord(host, 3);
				string output = host.Send(OpenProgressReview, "wait 3s", "click \"Don't Show Next Time\"", "wait 1s", "click 869 400", "wait 3s", "screen");
				Assert.Contains("label 737 133 101 16 \"Session Review\"", LastScreen(output));
				// Drawn from the first frame on, before the graph could lay out, without an exception.
				Assert.DoesNotContain("at PlotGraph.", output);
				var plot = CurrentPage(host).GetType().GetField("plotGraph", All).GetValue(CurrentPage(host));
				var lines = (System.Collections.IList)plot.GetType().GetField("lines", All).GetValue(plot);

				// No active feedback class: its measurement is not named, so no line, though the XML holds it.
				Assert.Empty(lines);
				Assert.Equal(0, PlottedPixels(plot));
				string file = Directory.GetFiles(Path.Combine(server.DataFolder, "users", "Alice", "sessions"), "*.xml").Single();
				Assert.NotNull(System.Xml.Linq.XElement.Load(file).Element("Data").Element("WDHRVLFP"));

				// Behind the gate (the HRV class registered in the program's own state) the page plots the class's
				// primary measurement, WDHRVLFP, from the same session.
				host.ActivateFeedbackClass("HRV");
				host.Send("click \"back\"", "wait 2s", "click 869 400", "wait 3s");
				plot = CurrentPage(host).GetType().GetField("plotGraph", All).GetValue(CurrentPage(host));
				lines = (System.Collections.IList)plot.GetType().GetField("lines", All).GetValue(plot);
				var line = Assert.Single(lines);
				var measurement = line.GetType().GetField("SessionMeasurement").GetValue(line);
				Assert.Equal("WDHRVLFP", measurement.GetType().GetField("ID").GetValue(measurement));
				Assert.True(PlottedPixels(plot) > 100);
				host.Stop();
			}
		}

		[Fact]
		public void MarkedSectionsGetTheServersSubSessionStatisticsAndLegendsItsTrends()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				SignInAndRecordWithSubSessions(host);
				OpenDetailedViewBehindTheClinicalGate(host);
				SetFlag(host, "isPioneerVersion");
				host.Send("wait 4s");
				string path = Directory.GetFiles(Path.Combine(server.DataFolder, "users", "Alice", "sessions"), "*.xml").Single();
				string file = Path.GetFileName(path);
				Assert.NotNull(server.WaitForReceived(m => m == "<d F='v' J='" + file + "' E='' L='' />", 1000));

				var session = System.Xml.Linq.XElement.Load(path);
				Func<string, double[]> list = e => e.Split(',').Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
				double[] times = list(session.Element("TimeStamps").Attribute("List").Value);
				double[] smoothness = list(session.Element("Data").Element("WDHRVLFP").Element("RawData").Attribute("List").Value);

				// One bar per marked section, from its marker to the next one or the session's end.
				string sections = LastScreen(host.Send("click \"change graph view\"", "wait 1s", "click \"marked section bar graphs\"", "wait 2s", "screen"));
				var marks = session.Element("Subsessions").Elements().Select(a => double.Parse(a.Attribute("StartTime").Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
				Func<double, double, string> average = (from, to) => Math.Round(smoothness.Where((v, i) => times[i] >= from && times[i] < to).Average() * 100).ToString();
				Assert.Contains("label 483 479 608 32 \"breathing\\n2s\"", sections);
				Assert.Contains("label 483 124 608 352 \"" + average(marks[0], marks[1]) + "\"", sections);
				Assert.Contains("label 1095 124 608 352 \"" + average(marks[1], times.Last() + 1) + "\"", sections);
				// The legend reads the session's smoothness trends: average, extremes, first and last 15 seconds.
				Func<double, string> percent = v => Math.Round(v * 100).ToString() + "%";
				Assert.Contains("\"Average " + percent(smoothness.Average()) + "\\nMax " + percent(smoothness.Max()) + "\\nMin " + percent(smoothness.Min()) + "\\nSession Start " + percent(smoothness.Average()), sections.Replace("\r", ""));
				host.Stop();
			}
		}

		[Fact]
		public void EmgDifferenceLegendShowsTheSessionsMicrovoltsNotPercents()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				SignInAndRecord(host, 3);
				SetFlag(host, "isClinicalVersion");
				// Behind the feedback licence gate: the EMG difference class is registered in the program's own state.
				host.ActivateFeedbackClass("EMGDiff");
				host.Send(OpenProgressReview, "wait 3s", "click \"Don't Show Next Time\"", "wait 1s", "click 869 400", "wait 3s", "click \"OK\"", "wait 1s");
				string page = LastScreen(host.Send(OpenDetailedView, "wait 4s", "screen"));
				// The difference of the two channels is in microvolts, shown to two decimals as recorded.
				var session = System.Xml.Linq.XElement.Load(Directory.GetFiles(Path.Combine(server.DataFolder, "users", "Alice", "sessions"), "*.xml").Single());
				double average = session.Element("Data").Element("GP8EMG2CHDIFF").Element("RawData").Attribute("List").Value.Split(',')
					.Average(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture));
				Match legend = Regex.Match(page, "\"2 Channel EMG DIFF 1 - 2\"\r?\nlabel 0 \\d+ 354 \\d+ \"Average (-?[0-9]+\\.[0-9]{2})\r?\\\\nMax ");
				Assert.True(legend.Success, page);
				Assert.InRange(double.Parse(legend.Groups[1].Value), average - 0.006, average + 0.006);
				host.Stop();
			}
		}

		[Fact]
		public void MinuteBarViewsAndMultiLineReviewDrawTheRecordedSessionWhichHasNoAudio()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				SignInAndRecord(host, 3);
				SetFlag(host, "isClinicalVersion");
				host.Send(OpenProgressReview, "wait 3s", "click \"Don't Show Next Time\"", "wait 1s", "click 869 400", "wait 3s", "click \"OK\"", "wait 1s");
				// The bar views, multi-line review and session audio are the pioneer edition's (set before the page loads).
				SetFlag(host, "isPioneerVersion");
				string output = host.Send(OpenDetailedView, "wait 4s", "screen");
				// The page looks for the session's microphone recording beside it; none was recorded, so it opens without.
				string path = Directory.GetFiles(Path.Combine(server.DataFolder, "users", "Alice", "sessions"), "*.xml").Single();
				Assert.Contains("Path to audio: " + Path.ChangeExtension(path, ".ogg"), output);
				Assert.Contains("Cannot load audio", output);

				// The session's heart rate analysis (its beat-to-beat intervals) heads the line graphs.
				var session = System.Xml.Linq.XElement.Load(path).Element("Data");
				double avnn = double.Parse(session.Element("HRFFT").Element("Trends").Element("AVNN").Attribute("Value").Value, System.Globalization.CultureInfo.InvariantCulture);
				Assert.Contains("label 0 102 354 86 \"Heart Rate Analysis\"", LastScreen(output));
				Assert.Contains("\"AVNN " + (1000 * avnn).ToString("#0.0") + " ms\\nSDNN ", LastScreen(output));

				// A 3-second session is one bar in either view, the average of its samples; the axis spans 1 or 2 minutes.
				Func<string, double> average = id => session.Element(id).Element("RawData").Attribute("List").Value.Split(',').Average(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture));
				string smoothness = "label 483 124 1219 364 \"" + Math.Round(average("WDHRVLFP") * 100) + "\"";
				string oneMinute = LastScreen(host.Send("click \"change graph view\"", "wait 1s", "click \"1-minute bar graphs\"", "wait 1s", "screen"));
				Assert.Contains(smoothness, oneMinute);
				Assert.Contains("\"0:55\"", oneMinute);
				Assert.Contains("label 0 578 354 86 \"LF/HF Ratio\"", oneMinute);
				string twoMinutes = LastScreen(host.Send("click \"change graph view\"", "wait 1s", "click \"2-minute bar graphs\"", "wait 1s", "screen"));
				Assert.Contains(smoothness, twoMinutes);
				Assert.Contains("\"1:50\"", twoMinutes);

				// Multi-line review: the graphs ticked are drawn as lines over the session.
				string dialog = LastScreen(host.Send("click \"change graph view\"", "wait 1s", "click \"line graphs\"", "wait 2s", "click \"multi-line review\"", "wait 1s", "screen"));
				Assert.Contains("\"Select Graphs\"", dialog);
				host.Send("click \"Smoothness\"", "click \"Heart Rate\"", "click \"Review\"", "wait 3s");
				var view = CurrentPage(host).GetType().GetField("currentView", All).GetValue(CurrentPage(host));
				Assert.Equal("DetailedSingleSessionMultilineReview", view.GetType().Name);
				var graphs = ((Array)view.GetType().GetField("plotGraph", All).GetValue(view)).Cast<object>()
					.Select(g => g.GetType().GetField("impl").GetValue(g)).Where(g => g != null).ToList();
				Assert.Equal(new[] { 1, 1 }, graphs.Select(g => ((System.Collections.IList)g.GetType().GetField("lines", All).GetValue(g)).Count));
				Assert.All(graphs, g => Assert.True(PlottedPixels(g) > 100));
				string all = host.Send("wait 1");
				Assert.DoesNotContain("Exception", all.Substring(all.IndexOf("Open DetailedSingleSession", StringComparison.Ordinal)));
				host.Stop();
			}
		}

		[Fact]
		public void CsvExportOfTheProgressReviewIsClinicalAndTellsWhereTheServerWroteIt()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				SignInAndRecord(host, 2);
				Assert.DoesNotContain("Export Progress Review", LastScreen(host.Send("click \"control panels\"", "wait 10", "click \"Clinical Control Panel\"", "wait 10", "screen")));

				SetFlag(host, "isClinicalVersion");
				host.Send("click \"control panels\"", "wait 10", "click \"Clinical Control Panel\"", "wait 10", "click \"Export Progress Review to Excel CSV\"", "wait 2s");
				Assert.NotNull(server.WaitForReceived(m => m.Contains("G='ExportMultisession'"), 1000));
				string csv = Path.Combine(server.DataFolder, "exports", "Alice sessions.csv");
				string[] rows = File.ReadAllLines(csv);
				Assert.StartsWith("Date,SessionType,SessionSubType,Duration,", rows[0]);
				Assert.Matches("^[0-9-]+ [0-9:]+,Techniques,Graph Training,2,", rows[1]);
				string box = LastScreen(host.Send("wait 10", "screen"));
				Assert.Contains("\"Multisession\"", box);
				// The folder is named from the server's data folder on.
				Assert.Contains("\"A Alice sessions.csv file has been exported to your " + Path.Combine(Path.GetFileName(server.DataFolder), "exports") + " folder.", box);
				host.Stop();
			}
		}

		// ---------------------------------------------------------------- rules the jobs rest on

		[Fact]
		public void TrendTextFollowsTheSetAverageAndTheChangeFromTheFirst15ToTheLast33Percent()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				SignInAndRecord(host);
				host.Send(OpenProgressReview, "wait 3s");
				var sessionReview = host.Type("SessionReview");
				var type = host.Type("TeldeTix.SessionStatistics.StatisticType");
				object percentToTarget = Enum.Parse(type, "PercentToTargetAverage");
				var page = RuntimeHelpers.GetUninitializedObject(host.Type("MMPageMultiSession"));
				Func<float, float, float, string> suggestion = (average, first15, last33) =>
				{
					// The set statistics as CheckStatisticsReceived stores them from the server's answers.
					var statistic = Activator.CreateInstance(host.Type("SessionReview+CategoryStatistic"), true);
					Call(host, statistic, null, "SetAverageValue", percentToTarget, average);
					Call(host, statistic, null, "SetAverageValueFirst15", percentToTarget, first15);
					Call(host, statistic, null, "SetAverageValueLast33", percentToTarget, last33);
					sessionReview.GetField("currentCategoryStatistic", All).SetValue(null, statistic);
					Assert.Equal(average, (float)Call(host, null, "SessionReview", "GetCurrentSummarySetAvgOf", percentToTarget));
					Assert.Equal(last33, (float)Call(host, null, "SessionReview", "GetCurrentSummarySetAvgLast33Of", percentToTarget));
					return ((string)Call(host, page, null, "GetTotalsSuggestion")).Replace("\r\n", " ");
				};

				Assert.Equal("You're doing great!   Your average Smoothness has stayed around 70%.", suggestion(0.7f, 0.60f, 0.65f));
				Assert.Equal("You're doing great!   Your average Smoothness is 80%, which improved from 60% for the first few sessions to 90% for the last few sessions.", suggestion(0.8f, 0.6f, 0.9f));
				Assert.StartsWith("You're doing great!  Your average Smoothness is 80%, but dropped from 90% for the first few sessions to 70%", suggestion(0.8f, 0.9f, 0.7f));
				Assert.Equal("You're doing good!   Your average Smoothness has stayed around 30%. ", suggestion(0.3f, 0.3f, 0.3f));
				Assert.StartsWith("Your average Smoothness is 20%, but improved from 10% for the first few sessions to 30%", suggestion(0.2f, 0.1f, 0.3f));
				Assert.StartsWith("Your average Smoothness indicates that it may be useful to return to the coach", suggestion(0.29f, 0.3f, 0.3f));
				host.Stop();
			}
		}

		[Fact]
		public void OutlierFencesLieAtQuartilesPlusMinus045And15InterquartileRanges()
		{
			var host = new ProgramHost();
			var graphs = host.Type("DetailedSingleSessionBarGraphs");
			object fences = graphs.GetMethod("CalculateFences").Invoke(null, new object[] { new float[] { 1, 2, 3, 4, 5, 6, float.NaN } });
			Func<float, string> kind = v => fences.GetType().GetMethod("GetValueType").Invoke(fences, new object[] { v }).ToString();

			// Q1 2, Q3 5, IQR 3: inner fences -0.65..6.35, outer -2.5..9.5.
			Assert.Equal("Normal", kind(6.3f));
			Assert.Equal("HighMinorOutlier", kind(6.4f));
			Assert.Equal("HighMajorOutlier", kind(9.6f));
			Assert.Equal("LowMinorOutlier", kind(-0.7f));
			Assert.Equal("LowMajorOutlier", kind(-2.6f));

			// Fewer than five values: no fences, nothing is an outlier.
			object none = graphs.GetMethod("CalculateFences").Invoke(null, new object[] { new float[] { 1, 2, 3, 100 } });
			Assert.Equal("Normal", none.GetType().GetMethod("GetValueType").Invoke(none, new object[] { 100f }).ToString());
		}

		[Fact]
		public void SegmentStatisticsAreTakenFromTheSamplesAndMappedToThePercentOfTheAxisRange()
		{
			var host = new ProgramHost();
			var page = RuntimeHelpers.GetUninitializedObject(host.Type("MMPageDetailedSingleSession"));
			var segmentType = host.Type("SegmentStats");
			var measurement = Enum.Parse(host.Type("PlotGraph+MeasurementsType"), "HeartRateSmoothness");
			var rangeType = host.Type("TeldeTix.Math+Range");
			var samples = new System.Collections.Generic.List<float> { 40, 55, 50 };
			Func<object, object> stats = range =>
			{
				var segment = Activator.CreateInstance(segmentType, "", 0f, 60f);
				var add = page.GetType().GetMethod("AddSegmentStats", All);
				add.Invoke(page, new[] { segment, measurement, samples, range });
				return segmentType.GetProperty("Item").GetValue(segment, new[] { measurement });
			};
			Func<object, string, float> get = (s, field) => (float)s.GetType().GetField(field).GetValue(s);

			var raw = stats(null);
			Assert.False((bool)raw.GetType().GetField("isValuesInPercent").GetValue(raw));
			Assert.Equal(new[] { 145f / 3, 55, 40, 40, 50, 10 }, new[] { "Average", "Max", "Min", "Start", "End", "Change" }.Select(f => get(raw, f)));

			var percent = stats(Activator.CreateInstance(rangeType, 0f, 100f));
			Assert.True((bool)percent.GetType().GetField("isValuesInPercent").GetValue(percent));
			Assert.Equal(new[] { 0.4833f, 0.55f, 0.4f, 0.4f, 0.5f, 0.1f }, new[] { "Average", "Max", "Min", "Start", "End", "Change" }.Select(f => (float)Math.Round(get(percent, f), 4)));

			// No samples: the segment keeps an empty entry.
			samples.Clear();
			Assert.Null(stats(null).GetType().GetField("Average").GetValue(stats(null)));
		}

		[Fact]
		public void DraggingAnArtifactEdgeOnAZoomedAndScrolledGraphMovesThatEdge()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				SignInAndRecord(host, 24);
				OpenDetailedViewBehindTheClinicalGate(host);
				SetFlag(host, "isPioneerVersion");
				// On the first graph (plot 459-1687): zoomed in once ("+"), scrolled to the end, an artifact
				// dragged out, then its right edge dragged back halfway; then saved.
				host.Send("wait 4s", "click \"edit session\"", "wait 1s", "click 1677 511", "wait 2", "click 1640 511", "wait 2",
					"press 800 350", "move 900 350", "release 900 350", "wait 2",
					"press 900 350", "move 850 350", "release 850 350", "wait 2", "click \"save and recalculate\"", "wait 5s");
				var session = System.Xml.Linq.XElement.Load(Directory.GetFiles(Path.Combine(server.DataFolder, "users", "Alice", "sessions"), "*.xml").Single());
				var artifact = session.Element("DataArtifacts").Elements().Single();
				// 50 pixels of a 12-second window that is 1228 pixels wide.
				Assert.InRange((double)artifact.Attribute("EndTime") - (double)artifact.Attribute("StartTime"), 0.4, 0.6);
				host.Stop();
			}
		}
	}
}
