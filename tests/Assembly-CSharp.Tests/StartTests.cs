using Xunit;

namespace AssemblyCSharp.Tests
{
	public class StartTests
	{
		[Fact]
		public void ConnectSceneDrawsSplashThenQuitsWhenNoServerListens()
		{
			var host = new ProgramHost();
			// With realTime off, the 400-frame cap bounds the run, far above the 100 frames the
			// quit check allows.
			string output = host.Run("screen\nwait 1\nscreen\nwait 200\n", 400, realTime: false);

			Assert.Matches("texture .* \"opening_screen_logo\"", output);
			Assert.Contains("Connection refused 127.0.0.1:20204", output);
			Assert.True(host.FrameCount < 100, "the program should quit on the failed connect, not run to the frame limit");
		}
	
		[Fact]
		public void SignInShowsTheServersUsersAndAsksForTheChosenUsersData()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				host.Start();
				string screen = host.Send("wait 4s", "screen");
				Assert.Matches("\"Alice\"", screen);

				host.Send("click \"Alice\"", "wait 2s");
				// One server message must name both the request and the clicked user within 5000
				// ms.
				Assert.NotNull(server.WaitForReceived(m => m.Contains("GetUserData") && m.Contains("Alice"), 5000));
				host.Stop();
			}
		}
	}
}
