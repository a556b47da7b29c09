using System;
using System.Reflection;
using Xunit;

namespace AssemblyCSharp.Tests
{
	public class MenuTests
	{
		/// <summary>Behind the feedback licence gate: the class's product status is set to Registered in the program's own state.</summary>
		static void ActivateFeedbackClass(ProgramHost host, string name)
		{
			object client = host.Static("SVClient", "instance");
			object feedbackClass = client.GetType().GetMethod("FindFeedbackClass", new[] { typeof(string) }).Invoke(client, new object[] { name });
			FieldInfo status = feedbackClass.GetType().GetField("ProductStatus");
			status.SetValue(feedbackClass, Enum.Parse(status.FieldType, "Registered"));
		}

		[Fact]
		public void Explore()
		{
			var slog = new System.IO.StringWriter();
			using (var server = ProgramHost.StartServer(System.IO.TextWriter.Synchronized(slog)))
			{
				var host = new ProgramHost();
				host.Start();
				host.Send("wait 4s");
				ActivateFeedbackClass(host, "HRV");
				host.Send("click \"Alice\"", "wait 10s", "screen");
				var nav = host.Static("MainMenuNav", "instance");
				var page = nav.GetType().GetField("currentPageObject", BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Instance).GetValue(nav);
				string d = "PAGE " + page + "\n";
				foreach (var f in page.GetType().GetFields(BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Instance)) if (f.FieldType.IsEnum || f.FieldType.IsPrimitive || f.Name.Contains("eedback")) d += f.Name + "=" + f.GetValue(page) + "\n";
				var ge = host.Type("MMPageMainMenu+GameEntries");
				d += "GE.IsReady=" + ge.GetProperty("IsReady", BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic).GetValue(null) + "\n";
				foreach (var n in new[]{"entries","jetSkiProduct","arcade","isReady"}) { var v = ge.GetField(n, BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic)?.GetValue(null); d += n + "=" + v + "\n"; if (v is System.Collections.IList l) foreach (var x in l) d += "  " + x + " " + x.GetType().GetProperty("IsAvailable")?.GetValue(x) + " " + x.GetType().GetProperty("ProductStatus")?.GetValue(x) + "\n"; else if (v != null) foreach (var pp in v.GetType().GetProperties()) try { d += "  ." + pp.Name + "=" + pp.GetValue(v) + "\n"; } catch {} }
				var fb = page.GetType().GetField("feedbackButton", BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Instance)?.GetValue(page);
				if (fb != null) d += "FB.IsReady=" + fb.GetType().GetProperty("IsReady").GetValue(fb) + "\n";
				System.IO.File.WriteAllText("/tmp/menusdbg/state.txt", d);
				System.IO.File.WriteAllText("/tmp/menusdbg/out.txt", host.Stop());
				System.IO.File.WriteAllText("/tmp/menusdbg/server.txt", slog.ToString());
			}
		}
	}
}
