using Xunit;

namespace AssemblyCSharp.Tests
{
	public class StartTests
	{
		[Fact]
		public void ConnectSceneDrawsSplashThenQuitsWhenNoServerListens()
		{
			var host = new ProgramHost();
			string output = host.Run("screen\nwait 1\nscreen\nwait 200\n", 400, realTime: false);

			Assert.Matches("texture .* \"opening_screen_logo\"", output);
			Assert.Contains("Connection refused 127.0.0.1:20204", output);
			Assert.True(host.FrameCount < 100, "the program should quit on the failed connect, not run to the frame limit");
		}
	}
}
