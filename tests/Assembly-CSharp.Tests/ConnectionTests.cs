using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using BiofeedbackServerStandIn;
using Xunit;

namespace AssemblyCSharp.Tests
{
	/// <summary>SVClient driven by ServerConnect: connect and handshake, live data, server commands and requests.</summary>
	public class ConnectionTests
	{
		/// <summary>
		/// Reaches private and static members of the program's types.
		/// </summary>
		const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

		// ------------------------------------------------------------------ jobs (from the start, against the server stand-in)

		[Fact]
		public void ConnectsAuthenticatesLoadsTheBundleParsesPacketsAndShutsDownWithTheHandshake()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = Connect(server);
				object client = Client(host);

				Assert.True((bool)Call(client, "IsAuth"));
				object workingDirectory = Call(client, "SVGetWorkingDirectory");
				Assert.True((bool)Get(workingDirectory, "IsComplete"));
				Assert.Equal(server.WorkingDirectory, workingDirectory.ToString());
				Assert.True((bool)host.Static("TeldeTix.Resources", "Loaded"));
				Assert.True(((Thread)Get(host.Static("ServerConnect", "instance"), "rcvDataThread")).IsAlive);
				// Pushed after the handshake and parsed frame by frame: the device list and the registry.
				Assert.Equal(1, (int)Get(client, "DeviceCount"));
				Assert.NotNull(Call(client, "FindMeasurement", "WDHRS"));

				// Quitting from the script must go through the shutdown handshake, which the
				// server confirms.
				host.Send("quit");
				host.Stop();
				Assert.True(host.HasQuit);
				Assert.NotNull(server.WaitForReceived(m => m == "<ConfirmShutdown />", 2000));
				Assert.Contains("Shutdown confirmed by server", host.Output.ToString());
			}
		}

		[Fact]
		public void LiveMeasurementsAndLinkPropertiesReachTheDeviceChannelsRegistriesAndServerData()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = Connect(server);
				object client = Client(host);
				object device = Get(client, "GenericDevice");

				// A graph subscribes to one channel's Updated event; the client then asks for that measurement.
				var updates = new List<object[]>();
				object events = Get(Get(device, "ScalarDataChannelEvents"), "Item", "WDHRS");
				AddHandler(events, "Updated", updates);
				var urgent = new List<object[]>();
				Call(client, "SubscribeToUrgentMeasurement", "WDBVP", Handler(host.Type("SVClient+UrgentMeasurementDelegate"), urgent));
				var beats = new List<object[]>();
				AddHandler(client, "HeartBeatEventHandler", beats);
				host.Send("wait 5");

				Assert.NotNull(server.WaitForReceived(m => m.Contains("F='d'") && m.Contains("MeasurementId0='WDHRS'"), 3000));
				Assert.NotNull(server.WaitForReceived(m => m.Contains("F='d'") && m.Contains("L='WDBVP'"), 3000));
				// Up to 40 rounds of ten frames, until every handler has fired enough.
				for (int i = 0; i < 40 && (updates.Count < 3 || urgent.Count < 3 || beats.Count == 0); i++)
					host.Send("wait 10");

				Assert.True(updates.Count >= 3 && urgent.Count >= 3 && beats.Count > 0, updates.Count + " updates, " + urgent.Count + " urgent, " + beats.Count + " beats");
				float heartRate = Value(Call(device, "GetDataChannel", "WDHRS"));
				Assert.InRange(heartRate, 40f, 120f);
				// The Updated event's third argument is the channel object itself, not a copy.
				Assert.Same(updates.Last()[2], Call(device, "GetDataChannel", "WDHRS"));

				// Link properties streamed since the handshake: generic, feedback, util, and the legacy store.
				Assert.InRange((float)Get(LinkProperty(host, client, "TeldeTix.Links.Enumeration.GenericLinkProperty", "PercentToTarget"), "RangedResult"), 0f, 1f);
				Assert.NotNull(Get(LinkProperty(host, client, "TeldeTix.Links.Enumeration.FeedbackLinkProperty", "Reward"), "Data"));
				Assert.NotNull(Get(LinkProperty(host, client, "TeldeTix.Alive.Links.Enumeration.UtilLinkProperty", "BreathPacerRate"), "Data"));
				var legacy = (float[])host.Static("ServerData", "linkProperty");
				// Legacy slot 1 holds l * 300, so it must track the heart-rate channel within 10.
				Assert.InRange(legacy[1], heartRate - 10, heartRate + 10); // ABS_HEART_RATE = l * 300

				// Pushed by the server: a measurement status, a display control signal, a device status.
				var signals = new List<object[]>();
				AddHandler(client, "DisplayControlSignalReceived", signals);
				server.Send("<_l WDHRS='-1'/>");
				server.Send("<c G='ControlSignal' SignalName='Dim' SignalValue='1'/>");
				Until(host, () => signals.Count > 0);
				// A value of -1 marks the channel's value as an error.
				Assert.Equal(true, (bool?)Get(Get(Call(device, "GetDataChannel", "WDHRS"), "Value"), "IsError"));
				Assert.Single(signals);
				server.Send("<b B='-4' C='WD' D='Sensor off'/>");
				// A device status of -4 is recorded and counts as a non-pausing error.
				Until(host, () => (int)host.Static("StatusAlert", "deviceStatus") == -4);
				Assert.Equal(-4, (int)host.Static("StatusAlert", "deviceStatus"));
				Assert.Equal("NonPausingError", Get(device, "LastErrorKind").ToString());
			}
		}

		[Fact]
		public void ServerCommandsAndRequestResultsAreApplied_ActivationRepliesLeaveEverythingUnregistered()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = Connect(server);
				object client = Client(host);

				// SetProperty: the stand-in answers the client's set with the value.
				Call(client, "SVSetServerProperty", "AudioFileId", "7");
				// Session commands carry the server's session time in ms.
				server.Send("<c G='SessionStart' H='1500'/>");
				// A request answered by a result packet (aa): running a display the stand-in does not run.
				var gameParameters = Activator.CreateInstance(host.Type("SVClient+GameParameters"));
				gameParameters.GetType().GetProperty("DisplayName").SetValue(gameParameters, "Notepad");
				object request = Call(client, "RunGame", gameParameters);
				// Product information: refused by the stand-in.
				Call(client, "RequestProductInformation", "AdvancedGraphing");
				// Breath pacer and public configuration options; the client sends the options back when asked.
				server.Send("<c G='SetAdaptivePacerEnabled'/>");
				server.Send("<c G='SetPublicConfigurationOption' A='PacerSound' L='Chime'/>");
				server.Send("<c G='SendBackAllPublicConfigurationOptions'/>");
				// Waits for all three replies, since they arrive in no fixed order.
				Until(host, () => Get(request, "Status").ToString() == "Complete" && Get(Call(client, "GetProduct", "AdvancedGraphing"), "Status").ToString() != "Pending"
					&& Call(client, "SVGetProperty", "AudioFileId").ToString() == "7");

				Assert.Equal("7", Call(client, "SVGetProperty", "AudioFileId").ToString());
				Assert.True((bool)Get(client, "adaptiveBehaviourAllowed"));
				Assert.NotNull(server.WaitForReceived(m => m.Contains("SetPublicConfigurationOption") && m.Contains("PacerSound") && m.Contains("Chime"), 1000));
				Assert.True((bool)Call(host.Type("StatusAlert"), "GetSessionStarted"));
				// Session time starts at H = 1500 ms, i.e. 1.5 s, and keeps running for the frames
				// played since, hence the upper bound.
				Assert.InRange((float)Get(client, "SessionTime"), 1.5f, 3f);
				Assert.Equal("Complete", Get(request, "Status").ToString());
				Assert.False((bool)Get(request, "Result"));
				Assert.Equal("NotRegistered", Get(Call(client, "GetProduct", "AdvancedGraphing"), "Status").ToString());
				Assert.False((bool)Get(client, "IsClinicalVersion"));
				foreach (object feedbackClass in (System.Collections.IEnumerable)Get(client, "feedbackList"))
					Assert.False((bool)Call(client, "IsFeedbackClassActive", (string)Get(feedbackClass, "Name")));

				server.Send("<c G='SessionPause' H='2000'/>");
				Until(host, () => (bool)Call(host.Type("StatusAlert"), "GetSessionPaused"));
				Assert.True((bool)Call(host.Type("StatusAlert"), "GetSessionPaused"));
				// Paused at H = 2000 ms, the session time stays at 2 s to two decimal places.
				Assert.Equal(2f, (float)Get(client, "SessionTime"), 2);

				// SetUser selects the user and asks for the user's data.
				server.Send("<c G='SetUser' I='Bob'/>");
				Until(host, () => server.Received.Any(m => m.Contains("GetUserData") && m.Contains("Bob")));
				Assert.NotNull(server.WaitForReceived(m => m.Contains("GetUserData") && m.Contains("Bob"), 3000));

				// Exit quits at once, without the shutdown handshake.
				server.Send("<c G='Exit'/>");
				// Gives the program frames to handle Exit before the host stops.
				host.Send("wait 5");
				host.Stop();
				Assert.True(host.HasQuit);
				// Unlike quitting from the script, Exit skips the shutdown handshake.
				Assert.DoesNotContain("<ConfirmShutdown />", server.Received);
			}
		}

		// ------------------------------------------------------------------ rules the jobs rest on

		[Fact]
		public void AWrongHandshakeResponseQuits()
		{
			using (var fake = new FakeServer())
			{
				var host = new ProgramHost();
				var server = new Thread(() => fake.Run(() =>
				{
					fake.Accept();
					fake.Send("<e a='112233'/>");
					fake.ReadUntil(s => s.Contains("<f "));
					// A wrong answer to the challenge, which must make the program quit before
					// verifying.
					fake.Send("<g b='1'/>");
				})) { IsBackground = true };
				server.Start();
				host.Run("wait 10s\n", 1000);

				// The script asks for ten seconds, so a low frame count proves the program quit
				// early and didn't just finish the script.
				Assert.True(host.FrameCount < 100, "the program should quit on the wrong response");
				Assert.DoesNotContain("Verified", host.Output.ToString());
				Assert.DoesNotContain("SetBackgroundSoundType", fake.Received);
			}
		}

		[Fact]
		public void ALostConnectionQuits()
		{
			using (var fake = new FakeServer())
			{
				string data = Path.Combine(Path.GetTempPath(), "fake-server-" + Guid.NewGuid().ToString("N"));
				string bundles = Path.Combine(data, "LimbusStandalone", "Asset Bundles", "Resources");
				Directory.CreateDirectory(bundles);
				File.WriteAllText(Path.Combine(bundles, "default"), "placeholder");
				var host = new ProgramHost();
				var server = new Thread(() => fake.Run(() =>
				{
					fake.Accept();
					fake.Send("<e a='112233'/>");
					string f = fake.ReadUntil(s => s.Contains("/>"));
					// The answer is computed from the query in the client's own f packet, so this
					// handshake succeeds; the fixed-answer tests fail it.
					long query = long.Parse(System.Text.RegularExpressions.Regex.Match(f, " a='(\\d+)'").Groups[1].Value);
					fake.Send("<g b='" + Challenge.SocketResponse(query) + "'/>");
					fake.Send("<c G='SetProperty' A='WorkingDirectory' L='" + Path.Combine(data, "Working") + "/'/>");
					// Resets only after the client has passed the handshake and sent its start-up
					// settings, so "Verified" must appear before "Connection reset".
					fake.ReadUntil(s => s.Contains("SetNumFirstSecondsOfSessionToIgnore"));
					Thread.Sleep(300);
					fake.Reset();
				})) { IsBackground = true };
				server.Start();
				host.Run("wait 10s\n", 1000);

				Assert.Contains("Verified", host.Output.ToString());
				Assert.Contains("Connection reset", host.Output.ToString());
				Assert.True(host.FrameCount < 250, "the program should quit when the connection is reset, not at the script's end");
			}
		}

		[Fact]
		public void AClosedConnectionQuits()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = Connect(server);
				server.Stop();
				host.Send("wait 2s");
				Assert.True(host.HasQuit, "the program should quit when the server closes the connection");
			}
		}

		[Fact]
		public void AConnectionLostDuringTheHandshakeQuits()
		{
			using (var fake = new FakeServer())
			{
				var host = new ProgramHost();
				var server = new Thread(() => fake.Run(() =>
				{
					fake.Accept();
					fake.Send("<e a='112233'/>");
					fake.ReadUntil(s => s.Contains("<f "));
					fake.Reset();
				})) { IsBackground = true };
				server.Start();
				// Runs the program on its own thread so a client stuck waiting for sign-in can't
				// hang the test past the join timeout.
				var player = new Thread(() => host.Run("wait 10s\n", 1000)) { IsBackground = true };
				player.Start();

				Assert.True(player.Join(TimeSpan.FromSeconds(30)), "the program should quit, not wait for the sign-in forever");
				Assert.True(host.FrameCount < 100, "the program should quit when the connection is lost, not at the script's end");
			}
		}

		[Fact]
		public void PacketAssemblerSplitsOnNulAndJoinsX1Continuations()
		{
			var host = new ProgramHost();
			object assembler = Activator.CreateInstance(host.Type("XMLPacketAssembler"));
			var feed = assembler.GetType().GetMethod("ProcessNullTerminated", new[] { typeof(char[]), typeof(int), typeof(object) });
			Action<string> process = s => feed.Invoke(assembler, new object[] { s.ToCharArray(), s.Length, null });

			// Two packets in one read, an empty piece between them; a third cut by the end of the read.
			process("<a Z='0.5'/>\0\0<b B='1'/>\0<l H='1");
			// X1 marks a piece the next piece continues, and X0 marks the last piece, so "<n><a
			// I='Al", "ice'/>" and "</n>" join into one packet.
			process("500'/>\0X1<n><a I='Al\0X1ice'/>\0X0</n>\0");

			var packets = new List<string>();
			while ((bool)Get(assembler, "HasMorePackets"))
				packets.Add((string)Get(assembler, "NextPacket"));
			Assert.Equal(new[] { "<a Z='0.5'/>", "<b B='1'/>", "<l H='1500'/>", "<n><a I='Alice'/></n>" }, packets);
			// An empty queue yields an empty string, not null or an exception.
			Assert.Equal("", Get(assembler, "NextPacket"));
		}

		[Fact]
		public void ParsesOneMeasurementPacketAndOneLinkPropertyPacket()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = Connect(server);
				object client = Client(host);
				object device = Get(client, "GenericDevice");
				// The player is paused between Sends: nothing else is parsed until the next one.
				var updates = new List<object[]>();
				AddHandler(Get(Get(device, "ScalarDataChannelEvents"), "Item", "WDSCL"), "Updated", updates);

				Call(client, "Parse", "<l H='61500' I='61250' WDSCL='4.25|9'/>");
				object channel = Call(device, "GetDataChannel", "WDSCL");
				Assert.Equal(4.25f, Value(channel));
				Assert.Equal(61.5f, (float?)Get(channel, "OwnTime"));
				Assert.Equal(61.25f, (float?)Get(channel, "DeviceTime"));
				Assert.Equal(false, (bool?)Get(channel, "IsPaused"));
				Assert.Single(updates);

				// X='80' lies outside 0..1, so it lands in NonRangedResult. l='0.24' gives 0.24 *
				// 300 = 72 and s='0.055' gives 0.055 * 100 = 5.5 in the legacy store.
				Call(client, "Parse", "<a Z='0.25' LZ='Coherence' X='80' C='0.75' l='0.24' s='0.055' />");
				object percent = LinkProperty(host, client, "TeldeTix.Links.Enumeration.GenericLinkProperty", "PercentToTarget");
				Assert.Equal(0.25f, (float?)Get(percent, "RangedResult"));
				Assert.Equal("Coherence", Get(percent, "Label"));
				// Outside 0..1 a value is non-ranged.
				Assert.Equal(80f, (float?)Get(LinkProperty(host, client, "TeldeTix.Links.Enumeration.GenericLinkProperty", "TargetLevel"), "NonRangedResult"));
				Assert.Equal(0.75f, (float?)Get(LinkProperty(host, client, "TeldeTix.Links.Enumeration.FeedbackLinkProperty", "Reward"), "RangedResult"));
				var legacy = (float[])host.Static("ServerData", "linkProperty");
				Assert.Equal(72f, legacy[1], 3);  // absolute heart rate: l * 300
				Assert.Equal(5.5f, legacy[6], 3); // seconds per breath: s * 100, to tenths
			}
		}

		// ------------------------------------------------------------------ helpers

		/// <summary>Starts the program against the server and runs it until Choose User shows the server's users.</summary>
		static ProgramHost Connect(BiofeedbackServer server)
		{
			var host = new ProgramHost();
			host.Start();
			// At most 50 rounds of ten frames before giving up.
			for (int i = 0; i < 50; i++)
			{
				// Only output produced after this point is searched, so an earlier screen can't
				// satisfy the check.
				int start = host.Output.ToString().Length;
				string output = host.Send("wait 10", "screen");
				if (output.IndexOf("\"Alice\"", start, StringComparison.Ordinal) >= 0)
					return host;
			}
			throw new Xunit.Sdk.XunitException("Choose User with the server's users never showed:\n" + host.Output);
		}

		static object Client(ProgramHost host) => host.Static("SVClient", "instance");

		/// <summary>Runs frames until the condition holds (at most about four seconds).</summary>
		static void Until(ProgramHost host, Func<bool> condition)
		{
			for (int i = 0; i < 40 && !condition(); i++)
				host.Send("wait 5");
		}

		static object LinkProperty(ProgramHost host, object client, string enumType, string name)
		{
			Type t = host.Type(enumType);
			var find = client.GetType().GetMethod("FindLinkProperty", new[] { t });
			// The enum type is only known at run time, so the member is parsed by name.
			return find.Invoke(client, new[] { Enum.Parse(t, name) });
		}

		static float Value(object dataChannel)
		{
			object value = Get(dataChannel, "Value");
			return (float)value.GetType().GetMethod("Get", new[] { typeof(float) }).Invoke(value, new object[] { float.NaN });
		}

		static object Call(object target, string name, params object[] args)
		{
			// A Type target calls a static method, and a null instance is passed for it.
			Type t = target as Type ?? target.GetType();
			var methods = new List<MethodInfo>();
			for (Type u = t; u != null; u = u.BaseType)
				methods.AddRange(u.GetMethods(All | BindingFlags.DeclaredOnly).Where(m => m.Name == name && m.GetParameters().Length == args.Length));
			// The first overload whose parameters accept the arguments wins, and a null argument
			// matches any parameter; derived types are searched before their bases.
			var method = methods.First(m => m.GetParameters().Select((p, i) => args[i] == null || p.ParameterType.IsInstanceOfType(args[i])).All(ok => ok));
			return method.Invoke(target is Type ? null : target, args);
		}

		static object Get(object target, string member, params object[] index)
		{
			for (Type t = target.GetType(); t != null; t = t.BaseType)
			{
				if (index.Length == 0)
				{
					var f = t.GetField(member, All | BindingFlags.DeclaredOnly);
					if (f != null) return f.GetValue(target);
				}
				// With index arguments only an indexer (e.g. "Item") matches; fields are tried
				// only without them.
				var p = t.GetProperties(All | BindingFlags.DeclaredOnly).FirstOrDefault(q => q.Name == member && q.GetIndexParameters().Length == index.Length && q.GetMethod != null);
				if (p != null) return p.GetValue(target, index.Length == 0 ? null : index);
			}
			throw new MissingMemberException(target.GetType().Name, member);
		}

		/// <summary>Subscribes a handler that records each call's arguments to the program's event.</summary>
		static void AddHandler(object target, string eventName, List<object[]> calls)
		{
			var e = target.GetType().GetEvent(eventName, All);
			e.GetAddMethod(true).Invoke(target, new object[] { Handler(e.EventHandlerType, calls) });
		}

		static Delegate Handler(Type delegateType, List<object[]> calls)
		{
			var parameters = delegateType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
			// Locks the list so recording stays consistent if the program raises the event off the
			// test thread.
			Action<object[]> record = args => { lock (calls) calls.Add(args); };
			// Expression.Convert boxes value-type arguments, so every recorded call is an object[]
			// whatever the delegate's signature.
			var body = Expression.Invoke(Expression.Constant(record), Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
			return Expression.Lambda(delegateType, body, parameters).Compile();
		}

		/// <summary>A bare socket peer on the client's port, for the handshake's error paths.</summary>
		sealed class FakeServer : IDisposable
		{
			/// <summary>
			/// A fixed port, so only one fake server can listen at a time. Listening starts in the
			/// constructor so the client can connect before Accept runs.
			/// </summary>
			readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 20204);
			readonly StringBuilder received = new StringBuilder();
			Socket socket;

			public FakeServer() { listener.Start(); }

			/// <summary>
			/// The test thread reads this while the peer thread appends.
			/// </summary>
			public string Received { get { lock (received) return received.ToString(); } }

			public void Accept() { socket = listener.AcceptSocket(); }

			/// <summary>Runs the peer's part; a client that went away ends it quietly (the test's asserts tell).</summary>
			public void Run(Action part)
			{
				try { part(); }
				catch (SocketException) { }
				catch (ObjectDisposedException) { }
			}

			/// <summary>
			/// Each packet is NUL-terminated, as the client splits on NUL.
			/// </summary>
			public void Send(string packet) { socket.Send(Encoding.UTF8.GetBytes(packet + "\0")); }

			public string ReadUntil(Func<string, bool> condition)
			{
				var buffer = new byte[4096];
				// A client that stops sending ends the wait with a SocketException after 10 s,
				// which Run swallows.
				socket.ReceiveTimeout = 10000;
				while (!condition(Received))
				{
					int n = socket.Receive(buffer);
					// Zero bytes means the client closed; whatever was received is returned.
					if (n <= 0) break;
					lock (received) received.Append(Encoding.UTF8.GetString(buffer, 0, n));
				}
				return Received;
			}

			/// <summary>Drops the connection with a reset, as a crashed server would.</summary>
			public void Reset()
			{
				// A zero linger timeout makes Close send a reset instead of an orderly close, so
				// the client sees "Connection reset" and not a clean end of stream.
				socket.LingerState = new LingerOption(true, 0);
				socket.Close();
			}

			public void Dispose()
			{
				// The socket is null when Accept never ran.
				socket?.Dispose();
				listener.Stop();
			}
		}
	}
}
