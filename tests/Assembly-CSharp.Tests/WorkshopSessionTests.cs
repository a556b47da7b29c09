using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace AssemblyCSharp.Tests
{
	/// <summary>A custom workshop's session, which the server records while the workshop runs, run from the program's start.</summary>
	public class WorkshopSessionTests
	{
		[Fact]
		public void WorkshopCommentReachesItsSessionWhichIsStoredUnderTheWorkshopWhenItCompletes()
		{
			using (var server = ProgramHost.StartServer())
			{
				File.WriteAllText(Path.Combine(server.DataFolder, "workshops", "Pace.xml"), "<Workshop><CustomWorkshopPage><Name>Pace</Name><Scene>Paced Breathing</Scene>"
					+ "<BreathRate><BPM>6</BPM></BreathRate><Timer>60</Timer></CustomWorkshopPage></Workshop>");
				var host = new ProgramHost();
				host.Start();
				host.Send("wait 3s");
				// The feedback licence gate holds (the stand-in registers no class); behind it, HRV is set registered in the program's own state.
				Assert.NotEqual("Registered", host.ActivateFeedbackClass("HRV"));
				host.Send("click \"Alice\"", "wait 2s");
				// The server directs the client to the workshop; Start asks for its first page, whose pacer segment comments the session.
				server.Send("<CustomWorkshopPage><OpenSection>Custom Workshop - Pace</OpenSection></CustomWorkshopPage>");
				string workshop = host.Send("wait 2s", "click 1828 1050", "wait 3s");
				// Then it directs the client to the progress review: the workshop is left (CustomWorkshopComplete).
				server.Send("<CustomWorkshopPage><OpenSection>Session Review</OpenSection></CustomWorkshopPage>");
				string review = host.Send("wait 3s", "screen").Substring(workshop.Length);
				object client = host.Static("SVClient", "instance");
				object previous = client.GetType().GetProperty("PreviousSession").GetValue(client);
				string known = (string)previous?.GetType().GetProperty("FileName").GetValue(previous);
				host.Stop();

				var received = server.Received.ToList();
				Assert.InRange(received.IndexOf("<t E='Pace' A='User' />"), 0, received.IndexOf("<CustomWorkshopComplete />"));
				string folder = Path.Combine(server.DataFolder, "users", "Alice", "sessions");
				var session = XElement.Load(Directory.GetFiles(folder, "*.xml").Single());
				Assert.Equal(new[] { "CustomWorkshops", "Pace" }, new[] { (string)session.Attribute("Category"), (string)session.Attribute("SubCategory") });
				Assert.Equal("Pace", (string)session.Element("Subsessions").Element("a").Attribute("Name"));
				Assert.Contains(session.Element("Markers").Elements(), m => (string)m.Attribute("Name") == "10 sec. / breath");
				Assert.Equal(Path.GetFileName(Directory.GetFiles(folder, "*.xml").Single()), known);
				// The progress review lists the workshop's session.
				Assert.Contains(received, m => m.StartsWith("<H W='CustomWorkshops' X='Pace'"));
				Assert.Contains("\"Pace\"", review);
			}
		}

		[Fact]
		public void LowFeedbackAlertClosesWhenTheServerReportsItsSoundEnded()
		{
			using (var server = ProgramHost.StartServer())
			{
				// The alert's sound in the workshop data: a 4-second WAV (8-bit mono at 1000 Hz), whose end the server reports.
				using (var wav = new BinaryWriter(File.Create(Path.Combine(server.DataFolder, "workshops", "chime.wav"))))
				{
					wav.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); wav.Write(36 + 4000); wav.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); wav.Write(16);
					wav.Write((short)1); wav.Write((short)1); wav.Write(1000); wav.Write(1000); wav.Write((short)1); wav.Write((short)8);
					wav.Write(System.Text.Encoding.ASCII.GetBytes("data")); wav.Write(4000); wav.Write(Enumerable.Repeat((byte)128, 4000).ToArray());
				}
				File.WriteAllText(Path.Combine(server.DataFolder, "workshops", "Calm.xml"), "<Workshop><CustomWorkshopPage><Name>Calm</Name><Text>Rest on the breath.</Text>"
					+ "<FeedbackLowMessage>Let the breath slow down.</FeedbackLowMessage><FeedbackLowThreshold>1</FeedbackLowThreshold><FeedbackLowTime>1</FeedbackLowTime>"
					+ "<FeedbackLowMessageRepeat>0</FeedbackLowMessageRepeat><FeedbackLowAudio>Chime</FeedbackLowAudio></CustomWorkshopPage></Workshop>");
				var host = new ProgramHost();
				host.Start();
				host.Send("wait 3s");
				// The feedback licence gate holds; behind it, HRV is set registered in the program's own state.
				Assert.NotEqual("Registered", host.ActivateFeedbackClass("HRV"));
				host.Send("click \"Alice\"", "wait 2s");
				server.Send("<CustomWorkshopPage><OpenSection>Custom Workshop - Calm</OpenSection></CustomWorkshopPage>");
				// Low feedback for a second shows the alert and has the server play its sound; nothing is clicked after.
				string playing = host.Send("wait 2s", "click 1828 1050", "wait 2s", "screen");
				string ended = host.Send("wait 5s", "screen").Substring(playing.Length);
				host.Stop();

				Func<string, string, bool> shown = (output, text) => output.Split('\n').Any(l => l.StartsWith("label ") && l.Contains(text));
				Assert.Contains("<CustomWorkshopPage PlayAlertSound='chime' />", server.Received);
				Assert.True(shown(playing, "Let the breath slow down."));
				Assert.False(shown(ended, "Let the breath slow down."));
				// The alert closed as its OK button would: main audio resumes.
				Assert.Contains("<CustomWorkshopPage ResumeMainAudio='1' PositionOffset='-2000' />", server.Received);
			}
		}
	}
}
