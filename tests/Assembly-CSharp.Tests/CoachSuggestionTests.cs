using System.IO;
using Xunit;

namespace AssemblyCSharp.Tests
{
	/// <summary>Suggestions the server stand-in sends on its own during a lesson, run from the program's start.</summary>
	public class CoachSuggestionTests
	{
		[Fact]
		public void LessonBreathingBehindASpedUpPacerBringsTheServersBreatheFasterBoxAndItsAnswer()
		{
			using (var server = ProgramHost.StartServer())
			{
				// An assessment lesson that steps the pacer from 4 to 20 breaths a minute after two seconds, for ten more seconds (the server ends it then).
				File.WriteAllText(Path.Combine(server.DataFolder, "workshops", "Pace.xml"), "<Workshop><CustomWorkshopPage><Name>Pace</Name><Scene>Paced Breathing</Scene>"
					+ "<BreathRate><BPM>4</BPM><BPM>20</BPM><BPM>20</BPM><BPM>20</BPM><BPM>20</BPM><BPM>20</BPM></BreathRate><Timer>12</Timer></CustomWorkshopPage></Workshop>");
				var host = new ProgramHost();
				host.Start();
				host.Send("wait 3s");
				// Behind the licence gates (shown holding in CoachTests): HRV active, the workshop opened as its section command does.
				host.ActivateFeedbackClass("HRV");
				host.Send("click \"Alice\"", "wait 2s");
				CoachTests.OpenWorkshop(host, "Pace");
				host.Send("wait 3s", "click 1828 1050");
				string screen = null;
				for (int i = 0; i < 10 && (screen == null || !screen.Contains("Breathe a little faster")); i++)
					screen = host.Send("wait 1s", "screen");
				host.Send("click \"OK\"", "wait 1s");
				host.Stop();
				Assert.Contains("Breathe a little faster, with the pacer.", screen);
				Assert.NotNull(server.WaitForReceived(m => m.Contains("G='SuggestionTextResponse'") && m.Contains("L='3'"), 3000));
			}
		}
	}
}
