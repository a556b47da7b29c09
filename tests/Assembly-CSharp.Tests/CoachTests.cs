using System;
using System.Reflection;
using Xunit;

namespace AssemblyCSharp.Tests
{
	public class CoachTests
	{
		/// <summary>Signs Bob in (coach not completed) with the HRV feedback class set active behind its licence gate.</summary>
		static ProgramHost SignInBob(BiofeedbackServerStandIn.BiofeedbackServer server)
		{
			var host = new ProgramHost();
			host.Start();
			host.Send("wait 4s");
			server.Send("<c G='SetAlwaysUnlockMainMenu' L='0'/>");
			ActivateFeedbackClass(host, "HRV");
			host.Send("click \"Bob\"", "wait 3s");
			return host;
		}

		/// <summary>Behind the feedback licence gate: the class's product status is set to Registered in the program's own state.</summary>
		static void ActivateFeedbackClass(ProgramHost host, string name)
		{
			object client = host.Static("SVClient", "instance");
			object feedbackClass = client.GetType().GetMethod("FindFeedbackClass", new[] { typeof(string) }).Invoke(client, new object[] { name });
			FieldInfo status = feedbackClass.GetType().GetField("ProductStatus");
			status.SetValue(feedbackClass, Enum.Parse(status.FieldType, "Registered"));
		}

		[Fact]
		public void Debug()
		{
			using (var server = ProgramHost.StartServer(Console.Out))
			{
				var host = SignInBob(server);
				host.Send("wait 2s");
				var pages = "Breathing Pacer OptimalBreathRate SlowBreathing PacedBreathing BodyScan MuscleRelaxation ProgressiveMuscleRelaxation LettingGo MindfulnessOfBreath MindfulnessOfThoughts MindfulnessDaily SafePlace ZoomOut FindingGratitude AdvancedBreathing Grounding ExtendedMindfulness MentalImagery RemedialClinic TryingTooHard SpoonBending SpoonBendingGame PsychTest MeaningHRV BaselineAndPostMiniGame".Split(' ');
				foreach (var page in pages)
				{
					int start = host.Output.ToString().Length;
					server.Send("<c G='n' L='" + page + "'/>");
					host.Send("wait 2s", "screen");
					System.IO.File.WriteAllText("/tmp/coachdbg/" + page + ".txt", host.Output.ToString().Substring(start));
				}
				System.IO.File.WriteAllText("/tmp/coachdbg/out.txt", host.Stop());
			}
		}
	}
}
