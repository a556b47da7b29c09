using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace AssemblyCSharp.Tests
{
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

		static object SVClient(ProgramHost host) => host.Static("SVClient", "instance");

		/// <summary>Signs in as Alice, then records a graph-training session of the given length through the program's SVClient calls.</summary>
		static string SignInAndRecord(ProgramHost host, params int[] sessionSeconds)
		{
			host.Start();
			host.Send("wait 4s", "click \"Alice\"", "wait 3s");
			foreach (int seconds in sessionSeconds)
			{
				var sv = SVClient(host);
				Call(host, sv, null, "SVSetSessionType", "GraphTraining", "GraphTraining");
				Call(host, sv, null, "SVSessionStart");
				host.Send("wait " + seconds + "s");
				Call(host, sv, null, "SVSessionStop");
				host.Send("wait 1s");
			}
			return host.Send("screen");
		}

		[Fact]
		public void Probe()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				string screen = SignInAndRecord(host, 3, 4);
				host.Send("click \"progress review\"", "wait 4s", "screen", "click \"Don't Show Next Time\"", "wait 3s", "screen");
				var sr = host.Type("SessionReview");
				string dbg = "ALL=" + Call(host, null, "SessionReview", "AllSummariesCount") + " SET=" + Call(host, null, "SessionReview", "GetCurrentSummarySetSize") + " state=" + sr.GetField("state", All).GetValue(null) + " rid=" + sr.GetField("serverReviewId", All).GetValue(null);
				File.WriteAllText("/tmp/review-probe.txt", host.Stop() + "\nDBG " + dbg);
				File.WriteAllLines("/tmp/review-probe-server.txt", server.Received);
			}
		}
	}
}
