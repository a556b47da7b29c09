// Stand-in of the biofeedback server (the host program the client connects to), not the real one.
// It listens on 127.0.0.1, answers the client's socket handshake, pushes what the client needs to
// start (working directory, devices, measurements, feedback classes, difficulty levels, training
// categories, users), answers its requests, streams computed measurements and records sessions.
// Every message the client sends is logged ("recv: ..."); messages it cannot answer say so.
// Licence: every product or feature verification is refused, no feedback class is licensed, no
// trial seed, no edition flag and no trial run mode is ever sent.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace BiofeedbackServerStandIn
{
    public sealed class BiofeedbackServer : IDisposable
    {
        const double TickSeconds = 0.1;
        static readonly string[] MenuPages =
        {
            "Unknown", "MainMenu", "ChooseUser", "AddUser", "RemoveUser", "SetPacer", "MultiSession", "SessionReview",
            "DetailedSingleSession", "DetailedMultiSession", "Environments", "MiniGames", "InnerTube", "ParticleEditor",
            "PioneerEnvironments", "Relax", "Resilience", "Perform", "GP8Frequency", "WeeklyReport",
        };

        readonly object gate = new object();
        readonly object sendGate = new object();
        readonly TextWriter log;
        readonly XElement catalog;
        readonly List<string> received = new List<string>();
        readonly Physiology body = new Physiology();
        readonly Dictionary<string, string> properties = new Dictionary<string, string>();
        readonly Dictionary<string, string> pendingProperties = new Dictionary<string, string>();
        UserStore users;
        TcpListener listener;
        Thread acceptThread, tickThread;
        volatile bool running;
        Socket client;
        long authQuery;
        bool authenticated;
        string currentUser;
        bool streaming;
        bool adaptivePacer;
        HashSet<string> requested;
        readonly HashSet<string> urgent = new HashSet<string>();
        Recording recording;
        ReviewPlayback review;
        readonly WorkshopAudio audio;
        KeyValuePair<string, string> lastProgram;
        XElement[] workshopPages;
        XElement workshopSettings;
        string workshopKey;
        int workshopIndex, workshopSession;
        double workshopTimeLeft;
        int ticks;
        bool suggestionsEnabled = true, suggestionPending, breathSuggested;
        string lessonPage;

        public BiofeedbackServer(int port, string dataFolder, TextWriter log, string catalogFile = null)
        {
            Port = port;
            DataFolder = Path.GetFullPath(dataFolder);
            this.log = log ?? TextWriter.Null;
            audio = new WorkshopAudio(Path.Combine(DataFolder, "workshops"), Log);
            catalog = XElement.Load(catalogFile ?? Path.Combine(AppContext.BaseDirectory, "catalog.xml"));
            // A class with two channels: two users' sensors (HRV), or the amplifier's two EMG channels.
            var classes = catalog.Elements("Q").First(q => q.A("A") == "z").Elements("a");
            body.SecondUser = classes.Any(c => c.A("L") == "HRV" && (c.A("ChannelNumbers") ?? "").Contains(","));
            body.SecondEmgChannel = classes.Any(c => c.A("L") == "EMG" && (c.A("ChannelNumbers") ?? "").Contains(","));
        }

        /// <summary>The port listened on (the one given, or the one the system chose for 0).</summary>
        public int Port { get; private set; }

        public string DataFolder { get; private set; }

        /// <summary>The folder sent to the client as its WorkingDirectory.</summary>
        public string WorkingDirectory { get { return Path.Combine(DataFolder, "Working") + Path.DirectorySeparatorChar; } }

        /// <summary>Every message received from the client so far, in order.</summary>
        public IReadOnlyList<string> Received
        {
            get { lock (received) return received.ToArray(); }
        }

        /// <summary>Raised (on the connection's thread) for each message received.</summary>
        public event Action<string> MessageReceived;

        public bool IsClientAuthenticated { get { lock (gate) return authenticated; } }

        public string CurrentUser { get { lock (gate) return currentUser; } }

        public void Start()
        {
            Directory.CreateDirectory(DataFolder);
            Directory.CreateDirectory(WorkingDirectory);
            // TeldeTix.Resources loads "<parent of WorkingDirectory>/LimbusStandalone/Asset Bundles/Resources/default".
            string bundleFolder = Path.Combine(DataFolder, "LimbusStandalone", "Asset Bundles", "Resources");
            Directory.CreateDirectory(bundleFolder);
            string bundle = Path.Combine(bundleFolder, "default");
            if (!File.Exists(bundle))
                File.WriteAllText(bundle, "Placeholder asset bundle written by the biofeedback server stand-in; it holds no assets.\n");
            users = new UserStore(DataFolder);
            if (users.IsEmpty)
                foreach (var u in catalog.Element("Users").Elements("User"))
                    users.Add(u.A("UserName"), u);
            string workshops = Path.Combine(DataFolder, "workshops");
            if (!Directory.Exists(workshops))
            {
                Directory.CreateDirectory(workshops);
                foreach (var w in catalog.Element("Workshops").Elements("Workshop"))
                    new XElement("Workshop", w.Elements()).Save(Path.Combine(workshops, w.A("File") + ".xml"));
            }
            string props = Path.Combine(DataFolder, "properties.xml");
            if (File.Exists(props))
                foreach (var p in XElement.Load(props).Elements("Property"))
                    properties[p.A("Name")] = p.A("Value");

            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            running = true;
            acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "server accept" };
            acceptThread.Start();
            tickThread = new Thread(TickLoop) { IsBackground = true, Name = "server tick" };
            tickThread.Start();
            Log("listening on 127.0.0.1:" + Port + ", data folder " + DataFolder);
        }

        public void Stop()
        {
            if (!running)
                return;
            running = false;
            try { listener.Stop(); } catch (Exception) { }
            lock (gate)
            {
                FinishRecording(false);
                CloseClient();
            }
            acceptThread?.Join(2000);
            tickThread?.Join(2000);
            Log("stopped");
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>Sends one packet to the connected client (NUL-terminated on the wire).</summary>
        public void Send(string xml)
        {
            Socket s = client;
            if (s == null)
                return;
            byte[] bytes = Encoding.UTF8.GetBytes(xml + "\0");
            try
            {
                lock (sendGate)
                    s.Send(bytes);
            }
            catch (Exception e)
            {
                Log("send failed: " + e.Message);
            }
        }

        void Send(XElement e)
        {
            Send(e.Compact());
        }

        /// <summary>Waits until a received message satisfies the condition; returns it, or null on timeout.</summary>
        public string WaitForReceived(Func<string, bool> condition, int timeoutMilliseconds)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            int seen = 0;
            while (true)
            {
                var all = Received;
                for (; seen < all.Count; seen++)
                    if (condition(all[seen]))
                        return all[seen];
                if (DateTime.UtcNow > until)
                    return null;
                Thread.Sleep(20);
            }
        }

        void Log(string line)
        {
            lock (log)
            {
                log.WriteLine(line);
                log.Flush();
            }
        }

        void NotAnswered(string why)
        {
            Log("  (not answered: " + why + ")");
        }

        // ---------------------------------------------------------------- connection

        void AcceptLoop()
        {
            while (running)
            {
                Socket s;
                try
                {
                    s = listener.AcceptSocket();
                }
                catch (Exception)
                {
                    return;
                }
                lock (gate)
                {
                    CloseClient();
                    client = s;
                    client.NoDelay = true;
                    client.SendTimeout = 10000;
                    authenticated = false;
                    authQuery = Challenge.NewQuery();
                    suggestionsEnabled = true; // the client's default; it sends the setting only when it changes
                    suggestionPending = false;
                }
                Log("client connected");
                new Thread(() => ReadLoop(s)) { IsBackground = true, Name = "server read" }.Start();
                Send(new XElement("e", new XAttribute("a", authQuery)));
            }
        }

        void CloseClient()
        {
            if (client == null)
                return;
            try { client.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            client.Close();
            client = null;
            authenticated = false;
            streaming = false;
            urgent.Clear();
            audio.Stop();
        }

        void ReadLoop(Socket s)
        {
            var scanner = new MessageScanner();
            var decoder = Encoding.UTF8.GetDecoder();
            var bytes = new byte[4096];
            var chars = new char[4096];
            try
            {
                while (true)
                {
                    int n = s.Receive(bytes);
                    if (n <= 0)
                        break;
                    int c = decoder.GetChars(bytes, 0, n, chars, 0);
                    scanner.Append(new string(chars, 0, c));
                    string message;
                    while ((message = scanner.Next()) != null)
                        Receive(message);
                }
            }
            catch (Exception e)
            {
                if (running && client == s)
                    Log("connection error: " + e.Message);
            }
            lock (gate)
            {
                if (client == s)
                {
                    FinishRecording(false);
                    CloseClient();
                    Log("client disconnected");
                }
            }
        }

        void Receive(string message)
        {
            lock (received)
                received.Add(message);
            string line = message.Replace("\r", "\\r").Replace("\n", "\\n");
            Log("recv: " + (line.Length > 2000 ? line.Substring(0, 2000) + "... (" + line.Length + " characters)" : line));
            try
            {
                var e = LenientXml.Parse(message);
                if (e == null)
                    NotAnswered("not an element");
                else
                    lock (gate)
                        Dispatch(e);
            }
            catch (Exception ex)
            {
                Log("  (error handling message: " + ex.Message + ")");
            }
            MessageReceived?.Invoke(message);
        }

        // ---------------------------------------------------------------- dispatch

        void Dispatch(XElement e)
        {
            string name = e.Name.LocalName;
            if (name == "f")
            {
                Authenticate(e);
                return;
            }
            if (!authenticated)
            {
                NotAnswered("the client has not authenticated");
                return;
            }
            switch (name)
            {
                case "d": Request(e); break;
                case "c": Command(e); break;
                case "b": CoachStatus(e); break;
                case "o": SessionStart(e); break;
                case "q": SessionPause(e.A("A")); break;
                case "q2":
                case "o2": Review(e); break;
                case "S": UserValue("GraphingScreen", e.A("L")); break;
                case "p": SessionStop(e.A("A") == "Cancel"); break;
                case "r": OpenSession(e.A("J")); break;
                case "t": Comment(e); break;
                case "h": FeedbackSelection(e); break;
                case "U": DifficultyLevel(e); break;
                case "M": UserValue("CoachPageNum", e.A("L")); break;
                case "N": UserValue("CoachCompleted", "1"); break;
                case "J": StoreTest(e); break;
                case "H": StatisticsReply(e); break;
                case "ConfirmShutdown": Send("<ShutdownConfirmed />"); break;
                case "CustomWorkshopAdvance": WorkshopPage(workshopIndex + 1, true); break;
                case "CustomWorkshopJumpToPage": WorkshopJump(e); break;
                case "CustomWorkshopComplete":
                    if (workshopPages != null && workshopIndex >= 0 && recording != null)
                        SessionStop(false); // leaving a started workshop ends its session
                    workshopPages = null;
                    audio.Stop();
                    break;
                case "CustomWorkshopPage": WorkshopPageMessage(e); break;
                case "CustomWorkshopCustomSettings": WorkshopSettings(e, false); break;
                case "CustomWorkshopCustomSettingsDelete": WorkshopSettings(e, true); break;
                default: NotAnswered("unknown message"); break;
            }
        }

        void Authenticate(XElement e)
        {
            long response, query;
            if (!long.TryParse(e.A("b"), out response) || response != Challenge.SocketResponse(authQuery))
            {
                Log("  (handshake failed: wrong response to query " + authQuery + "; closing)");
                CloseClient();
                return;
            }
            if (!long.TryParse(e.A("a"), out query))
            {
                Log("  (handshake failed: no query from the client; closing)");
                CloseClient();
                return;
            }
            authenticated = true;
            Send(new XElement("g", new XAttribute("b", Challenge.SocketResponse(query))));
            Send(SetProperty("WorkingDirectory", WorkingDirectory));
            Send(new XElement("V", new XAttribute("K", DataFolder)));
            Send(new XElement("C", new XAttribute("K", Path.Combine(DataFolder, "users"))));
            Send(catalog.Elements("Q").First(q => q.A("A") == "E"));
            Send(new XElement("b", new XAttribute("B", "1"), new XAttribute("C", DeviceName), new XAttribute("D", "Connected")));
            Send(Registry());
            Send(FeedbackClasses());
            Send(catalog.Elements("Q").First(q => q.A("A") == "A"));
            Send(TrainingCategories());
            Send(UserList(false));
        }

        string DeviceName
        {
            get { return catalog.Elements("Q").First(q => q.A("A") == "E").Elements("a").First().A("C"); }
        }

        static XElement SetProperty(string name, string value)
        {
            return new XElement("c", new XAttribute("G", "SetProperty"), new XAttribute("A", name), new XAttribute("L", value ?? ""));
        }

        XElement Registry()
        {
            return new XElement("m", body.Measured.Select(m =>
            {
                var x = new XElement("a", new XAttribute("ID", m.Id), new XAttribute("XmlAttribute", m.Id), new XAttribute("Name", m.Name),
                    new XAttribute("Units", m.Units), new XAttribute("ShortUnits", m.ShortUnits), new XAttribute("IsSpectral", "0"),
                    new XAttribute("Low", Num.F(m.Low)), new XAttribute("High", Num.F(m.High)));
                if (m.SensorType != null)
                    x.SetAttributeValue("SensorType", m.SensorType);
                return x;
            }));
        }

        /// <summary>The catalog's classes, each with a product-status query whose response never verifies.</summary>
        XElement FeedbackClasses()
        {
            var list = new XElement(catalog.Elements("Q").First(q => q.A("A") == "z"));
            foreach (var c in list.Elements("a"))
            {
                long query = Challenge.NewQuery();
                c.SetAttributeValue("ProductStatusQuery", query);
                c.SetAttributeValue("ProductStatusResponse", Challenge.Refusal(query));
            }
            return list;
        }

        XElement TrainingCategories()
        {
            var list = new XElement(catalog.Elements("Q").First(q => q.A("A") == "r"));
            var custom = list.Elements("Q").FirstOrDefault(q => q.A("W") == "CustomWorkshops");
            if (custom != null)
                custom.ReplaceWith(CustomWorkshopCategory());
            return list;
        }

        XElement CustomWorkshopCategory()
        {
            var category = new XElement("Q", new XAttribute("A", "s"), new XAttribute("W", "CustomWorkshops"), new XAttribute("E", "Custom Workshops"), new XAttribute("CustomItemsAllowed", "yes"));
            foreach (string file in WorkshopFolders.Where(Directory.Exists).SelectMany(f => Directory.GetFiles(f, "*.xml").OrderBy(x => x)))
            {
                string item = Path.GetFileNameWithoutExtension(file);
                category.Add(new XElement("a", new XAttribute("A", "s"), new XAttribute("X", item), new XAttribute("E", item),
                    new XAttribute("M", "CustomWorkshops"), new XAttribute("Q", "Custom Workshops"), new XAttribute("R", item)));
            }
            return category;
        }

        XElement UserList(bool importList)
        {
            IEnumerable<string> names = users.Names;
            if (importList)
            {
                string exports = Path.Combine(DataFolder, "exports");
                names = Directory.Exists(exports)
                    ? Directory.GetDirectories(exports).Where(d => File.Exists(Path.Combine(d, "user.xml"))).Select(d => XElement.Load(Path.Combine(d, "user.xml")).A("UserName"))
                    : Enumerable.Empty<string>();
            }
            var list = new XElement("n", names.Select(n => new XElement("a", new XAttribute("I", n))));
            if (importList)
                list.SetAttributeValue("L", "F");
            return list;
        }

        // ---------------------------------------------------------------- requests (d F='...')

        void Request(XElement e)
        {
            XElement user = users.Find(currentUser);
            switch (e.A("F"))
            {
                case "a": Send(UserList(false)); break;
                case "F": Send(UserList(true)); break;
                case "GetUser": Send(new XElement("c", new XAttribute("G", "SetUser"), new XAttribute("I", currentUser ?? ""))); break;
                case "GetUserData": UserData(string.IsNullOrEmpty(e.A("I")) ? currentUser : e.A("I")); break;
                case "c": Send(Registry()); break;
                case "d":
                    // All measurements or a listed set (MeasurementId0, 1...), which replaces the last one;
                    // or one urgent measurement (L), kept apart until its own stop (SubscribeToUrgentMeasurement).
                    var ids = e.Attributes().Where(a => a.Name.LocalName.StartsWith("MeasurementId")).Select(a => a.Value).ToList();
                    if (!string.IsNullOrEmpty(e.A("L")))
                        urgent.Add(e.A("L"));
                    else
                    {
                        requested = ids.Count == 0 ? null : new HashSet<string>(ids);
                        streaming = true;
                    }
                    break;
                case "e":
                    if (!string.IsNullOrEmpty(e.A("L")))
                        urgent.Remove(e.A("L"));
                    else
                        streaming = false;
                    break;
                case "q": RefuseProduct(e); break;
                case "k":
                    Send(new XElement("M", new XAttribute("L", user?.A("CoachPageNum") ?? "0")));
                    break;
                case "l":
                    Send(new XElement("N", new XAttribute("L", user?.A("CoachCompleted") == "1" ? "1" : "0")));
                    break;
                case "n": NextSection(user); break;
                case "GetProperty": Send(SetProperty(e.A("L"), PropertyValue(e.A("L"), false))); break;
                case "GetAndClearProperty": Send(SetProperty(e.A("L"), PropertyValue(e.A("L"), true))); break;
                case "GetSecondsPerBreath":
                    Send(new XElement("c", new XAttribute("G", "SetSecondsPerBreath"), new XAttribute("L", Num.F(body.SecondsPerBreath, 2))));
                    break;
                case "GetSuggestion": Suggestion(); break;
                case "b":
                case "f": SessionList(e); break;
                case "p": PacedBreathingSeries(e.A("T")); break;
                case "GetSessionReviewData": ReviewData(e); break;
                case "v":
                    var subSessions = SessionFiles.SubSessionReview(users.SessionsFolder(currentUser ?? ""), e.A("J"), e.A("L"), e.A("T"));
                    if (subSessions != null) Send(subSessions); else NotAnswered("sub-session review of no saved session ('" + e.A("J") + "')");
                    break;
                case "GetSessionNotes":
                    string notes = Path.Combine(users.SessionsFolder(currentUser ?? ""), Path.GetFileName(e.A("J") ?? "") + ".notes");
                    Send(new XElement("c", new XAttribute("G", "SetSessionNotes"), new XAttribute("J", e.A("J") ?? ""), new XAttribute("L", File.Exists(notes) ? File.ReadAllText(notes) : "")));
                    break;
                case "GetGoNogoSessions":
                    var sessions = new XElement("Sessions", user == null ? null : UserStore.Child(user, "GoNogo").Elements("Session"));
                    Send(new XElement("c", new XAttribute("G", "SetGoNogoSessions"), new XAttribute("L", sessions.Compact())));
                    break;
                case "GetTrainingCategoryRegistry":
                    if (e.A("W") == "CustomWorkshops")
                        Send(CustomWorkshopCategory());
                    else
                        Send(TrainingCategories().Elements("Q").FirstOrDefault(q => q.A("W") == e.A("W")) ?? new XElement("Q", new XAttribute("A", "s"), new XAttribute("W", e.A("W") ?? ""), new XAttribute("E", e.A("W") ?? ""), new XAttribute("CustomItemsAllowed", "yes")));
                    break;
                case "h": TestList(e); break;
                case "i": Test(e, false); break;
                case "j": Test(e, true); break;
                default: NotAnswered("request '" + e.A("F") + "' is not known to the stand-in"); break;
            }
        }

        /// <summary>Every product or feature verification is refused: the response verifies for no seed.</summary>
        void RefuseProduct(XElement e)
        {
            if (!long.TryParse(e.A("a"), out long query))
            {
                NotAnswered("verification request without a query");
                return;
            }
            Send(new XElement("T", new XAttribute("V", e.A("V") ?? ""), new XAttribute("a", query), new XAttribute("b", Challenge.Refusal(query))));
            Log("  (refused: '" + e.A("V") + "' is not licensed by the stand-in)");
        }

        string PropertyValue(string name, bool clear)
        {
            if (name == "WorkingDirectory")
                return WorkingDirectory;
            // Run mode 4 (SingleLevel) is the one the client ties to an unused trial: never sent.
            if (name == "RunMode" && (!properties.ContainsKey("RunMode") || properties["RunMode"] == "4"))
            {
                if (clear && properties.Remove("RunMode"))
                    SaveProperties();
                return "0";
            }
            properties.TryGetValue(name ?? "", out string value);
            if (clear && name != null && properties.Remove(name))
                SaveProperties();
            if (value == null)
                Log("  (property '" + name + "' has no value; sent empty)");
            return value ?? "";
        }

        void SaveProperties()
        {
            new XElement("Properties", properties.Select(p => new XElement("Property", new XAttribute("Name", p.Key), new XAttribute("Value", p.Value ?? ""))))
                .Save(Path.Combine(DataFolder, "properties.xml"));
        }

        void UserData(string name)
        {
            XElement u = users.Find(name);
            if (u == null)
            {
                NotAnswered("no user '" + name + "'");
                return;
            }
            var sessions = SessionFiles.List(users.SessionsFolder(name));
            Progress(u, out int points, out int level);
            var p = new XElement("P", u.Attributes().Where(a => a.Name.LocalName != "CoachSection" && a.Name.LocalName != "Bonus"));
            p.SetAttributeValue("BaseLine", sessions.Any(s => s.SessionType == "BaseLine") ? "True" : "False");
            p.SetAttributeValue("Points", points);
            p.SetAttributeValue("Level", level);
            if (p.Attribute("CoachCompleted") == null)
                p.SetAttributeValue("CoachCompleted", "0");
            if (p.Attribute("CoachPageNum") == null)
                p.SetAttributeValue("CoachPageNum", "0");
            var props = u.Element("Properties");
            p.Add(new XElement("Q", new XAttribute("A", "u"), props?.Elements("x")));
            Send(p);
            if (name == currentUser)
                Encourage(u, false);
        }

        /// <summary>Progress computed from the recordings: a point per full minute trained, plus bonuses; a level per 30 points.</summary>
        void Progress(XElement user, out int points, out int level)
        {
            double minutes = SessionFiles.List(users.SessionsFolder(user.A("UserName"))).Sum(s => s.Duration) / 60;
            points = (int)minutes + (int)Num.Parse(user.A("Bonus"), 0);
            level = 1 + points / 30;
        }

        void NotifyProgress(XElement user, int oldLevel)
        {
            Progress(user, out int points, out int level);
            var c = new XElement("c", new XAttribute("G", "NotifyOfUserProgress"), new XAttribute("e", points));
            if (level != oldLevel)
                c.SetAttributeValue("d", level);
            Send(c);
            Encourage(user, level != oldLevel);
        }

        /// <summary>The coach's encouragement, from the user's progress: sessions recorded, points still needed for the next level.</summary>
        void Encourage(XElement user, bool newLevel)
        {
            Progress(user, out int points, out int level);
            int sessions = SessionFiles.List(users.SessionsFolder(user.A("UserName"))).Count;
            Send(new XElement("c", new XAttribute("G", "DisplayEncouragementMessage"), new XAttribute("E",
                (newLevel ? "You have reached level " + level + ". " : "") + sessions + " sessions recorded. " + (30 - points % 30) + " more points to level " + (level + 1) + ".")));
        }

        void NextSection(XElement user)
        {
            string section = user == null ? "MainMenu"
                : user.A("CoachCompleted") == "1" ? "MainMenu"
                : user.A("CoachSection") ?? "Level1Start";
            Send(new XElement("c", new XAttribute("G", "n"), new XAttribute("L", section)));
        }

        void CoachStatus(XElement e)
        {
            XElement user = users.Find(currentUser);
            if (e.A("B") == "n")
                lessonPage = string.IsNullOrEmpty(e.A("L")) || MenuPages.Contains(e.A("L")) ? null : e.A("L");
            if (e.A("B") != "n" || user == null)
            {
                if (e.A("B") != "n")
                    NotAnswered("status '" + e.A("B") + "' is not known to the stand-in");
                return;
            }
            string page = e.A("L") ?? "";
            if (page.Length > 0 && !MenuPages.Contains(page))
            {
                user.SetAttributeValue("CoachSection", page);
                users.Save(user);
            }
        }

        void UserValue(string attribute, string value)
        {
            XElement user = users.Find(currentUser);
            if (user == null)
            {
                NotAnswered("no user selected");
                return;
            }
            user.SetAttributeValue(attribute, value);
            users.Save(user);
        }

        void Suggestion()
        {
            var last = currentUser == null ? null : SessionFiles.List(users.SessionsFolder(currentUser)).LastOrDefault();
            string text;
            if (last == null)
                text = "Start with a short session: breathe with the pacer at a comfortable rate.";
            else
            {
                last.Statistics.TryGetValue("SmoothnessAverage", out double smooth);
                smooth *= 100; // a fraction, as the client reads it
                last.Statistics.TryGetValue("BreathTime", out double breath);
                text = smooth >= 50
                    ? string.Format(CultureInfo.InvariantCulture, "Your heart rhythm was {0:F0}% smooth at {1:F1} seconds per breath. Keep this pace.", smooth, breath)
                    : string.Format(CultureInfo.InvariantCulture, "Your heart rhythm was {0:F0}% smooth at {1:F1} seconds per breath. Try slowing your breathing a little.", smooth, breath);
            }
            Send(new XElement("c", new XAttribute("G", "DisplayText"), new XAttribute("E", text), new XAttribute("H", "15")));
        }

        /// <summary>
        /// The coach's "breathe faster" suggestion (the client's SuggestionType.BreathFaster), while suggestions are on,
        /// on a coach page during a session (one recorded and running, or a workshop's): a breath a tenth longer than the
        /// pacer's period (beyond the breathing's own drift). One at a time: none until the last is answered and a breath
        /// kept the pacer's pace.
        /// </summary>
        void BreathSuggestion(double seconds)
        {
            if (seconds <= body.SecondsPerBreath * 1.1)
                breathSuggested = false;
            else if (suggestionsEnabled && !suggestionPending && !breathSuggested && lessonPage != null && (recording != null ? !recording.Paused : workshopPages != null))
            {
                breathSuggested = suggestionPending = true;
                Send(new XElement("c", new XAttribute("G", "DisplayText"), new XAttribute("H", "0"), new XAttribute("L", "BreathFaster"), new XAttribute("E",
                    string.Format(CultureInfo.InvariantCulture, "Your last breath took {0:F1} seconds; the pacer is at {1:F1}. Breathe a little faster, with the pacer.", seconds, body.SecondsPerBreath))));
            }
        }

        // ---------------------------------------------------------------- commands (c)

        void Command(XElement e)
        {
            string type = e.A("A"), cmd = e.A("G");
            XElement user = users.Find(currentUser);
            if (type == "User" && cmd != "Export" && cmd != "Import")
            {
                UserCommand(e, cmd);
                return;
            }
            if (type == "BreathPacer")
            {
                double v;
                if (cmd == "SetBreathTime" && Num.TryParse(e.A("L"), out v) && v > 0)
                {
                    body.SecondsPerBreath = v;
                    if (e.A("O") == "1" && user != null)
                    {
                        user.SetAttributeValue("OptimalSecondsPerBreath", Num.F(v, 2));
                        users.Save(user);
                    }
                }
                else if (cmd == "IncBreathTime")
                    body.SecondsPerBreath = Math.Min(20, body.SecondsPerBreath + 0.5);
                else if (cmd == "DecBreathTime")
                    body.SecondsPerBreath = Math.Max(2, body.SecondsPerBreath - 0.5);
                else if (cmd.EndsWith("AdaptiveBehaviour") || cmd.EndsWith("CustomBehaviour"))
                {
                    // The pacer in use follows what is allowed: adaptive when allowed (custom excludes it), else the
                    // client's regular or custom pacer; the client learns it from SetCanUseAdaptivePacer.
                    adaptivePacer = cmd == "EnableAdaptiveBehaviour" || (adaptivePacer && cmd == "DisableCustomBehaviour");
                    Send(new XElement("c", new XAttribute("G", "SetCanUseAdaptivePacer"), new XAttribute("L", adaptivePacer ? "1" : "0")));
                }
                else
                    NotAnswered("pacer option '" + cmd + "' has no effect in the stand-in");
                return;
            }
            if (type == "Program")
            {
                if (e.A("W") == "CustomWorkshops")
                    OpenWorkshop(e.A("X"));
                else
                {
                    lastProgram = new KeyValuePair<string, string>(e.A("W") ?? "", e.A("X") ?? "");
                    NotAnswered("the stand-in runs no external program");
                    if (e.Attribute("ab") != null)
                        Send(new XElement("aa", new XAttribute("ab", e.A("ab")), new XAttribute("L", "0")));
                }
                return;
            }
            if (type == "AdvancedGraphingSessionReview")
            {
                Review(e);
                return;
            }
            if (type == "Session")
            {
                string session = currentUser == null ? null : Path.Combine(users.SessionsFolder(currentUser), Path.GetFileName(e.A("J") ?? ""));
                if (cmd == "SetNotes" && session != null && File.Exists(session))
                    File.WriteAllText(session + ".notes", e.A("E") ?? "");
                else if (cmd == "EditSession" && session != null && File.Exists(session))
                    SessionFiles.Edit(session, e.A("Markers"), e.A("Artifacts"));
                else if (cmd == "SetNotes" || cmd == "EditSession")
                    NotAnswered("no session file '" + e.A("J") + "' of the current user");
                else if (cmd == "Delete")
                    SessionFiles.Delete(users.SessionsFolder(e.A("I") ?? currentUser ?? ""), e.A("J") ?? "");
                else
                    NotAnswered("session option '" + cmd + "' has no effect in the stand-in");
                return;
            }
            switch (cmd)
            {
                case "SetProperty":
                    if (!string.IsNullOrEmpty(e.A("I")) && users.Find(e.A("I")) != null)
                    {
                        UserStore.SetProperty(users.Find(e.A("I")), e.A("A"), e.A("L"));
                        users.Save(users.Find(e.A("I")));
                    }
                    else if (TrainingCategories().Descendants("a").Any(a => a.A("M") == e.A("M")))
                    {
                        // A property of an item's display (ParticlePlay's player, a game), which the client does not wait for;
                        // the player answers a file to play with its length in seconds (CustomAudio waits for it).
                        double? length = e.A("A") == "PlayAudioFile" && File.Exists(e.A("L") ?? "") ? WorkshopAudio.ReadLength(File.ReadAllBytes(e.A("L"))) : null;
                        if (length != null)
                            Send(SetProperty("PlayAudioFile", Num.F(length.Value)));
                        else
                            NotAnswered("display property '" + e.A("A") + "' of '" + e.A("M") + "' (" + e.A("L") + ")");
                    }
                    else if (!string.IsNullOrEmpty(e.A("A")))
                    {
                        properties[e.A("A")] = e.A("L") ?? "";
                        SaveProperties();
                        // The client leaves a set property pending until the server answers with its value (SVSetServerProperty).
                        Send(SetProperty(e.A("A"), properties[e.A("A")]));
                    }
                    break;
                case "SetDeviceConfigurationOption":
                    // A GP8 heart-rate source decides which classes can be measured: the client drops its class list and waits for it again.
                    if (e.A("C") == "GP8" && (e.A("A") == "HRSource" || e.A("A") == "HRSourceUser2"))
                        Send(FeedbackClasses());
                    else
                        NotAnswered("device option '" + e.A("A") + "' has no effect in the stand-in");
                    break;
                case "SetBackgroundSoundType":
                case "UseFahrenheitScale":
                case "UseCelsiusScale":
                case "EnableSessionPlaybackDataSaving":
                case "DisableSessionPlaybackDataSaving":
                    properties[cmd.StartsWith("Use") ? "TemperatureScale" : cmd.EndsWith("Saving") ? "SessionPlaybackDataSaving" : "BackgroundSoundType"] =
                        cmd == "SetBackgroundSoundType" ? e.A("L") ?? "" : cmd;
                    SaveProperties();
                    break;
                case "AddGoNogoSession":
                    if (user == null)
                    {
                        NotAnswered("no user selected");
                        break;
                    }
                    UserStore.Child(user, "GoNogo").Add(new XElement("Session", e.Attributes().Where(a => a.Name.LocalName != "G")));
                    users.Save(user);
                    break;
                case "SetCoachSuggestionsEnabled":
                    if (int.TryParse(e.A("L"), out int on))
                        suggestionsEnabled = on > 0;
                    break;
                case "GetSuggestion": Suggestion(); break; // the main menu's "Show suggestion" (SVRequestSuggestion)
                case "SuggestionTextResponse":
                    // The client's codes: Yes 1, No 2, OK 3; an empty answer where no box could be shown.
                    suggestionPending = false;
                    Log("  (suggestion answered: " + (e.A("L") == "1" ? "Yes" : e.A("L") == "2" ? "No" : e.A("L") == "3" ? "OK" : "not shown") + ")");
                    break;
                case "AwardBonus":
                    if (user == null || !Num.TryParse(e.A("e"), out double bonus))
                    {
                        NotAnswered("no user or points");
                        break;
                    }
                    Progress(user, out _, out int before);
                    user.SetAttributeValue("Bonus", (int)Num.Parse(user.A("Bonus"), 0) + (int)bonus);
                    users.Save(user);
                    NotifyProgress(user, before);
                    break;
                case "EnterSubscriptionScope":
                case "LeaveSubscriptionScope":
                    // No subscription is held: inside a scope its feature is reported unlicensed (the client's licence alert), outside it no longer.
                    Send(new XElement("b", new XAttribute("B", cmd[0] == 'E' ? "-1" : "1"), new XAttribute("M", e.A("M") ?? ""), new XAttribute("D", cmd[0] == 'E' ? "Not subscribed" : "")));
                    Log("  (" + (cmd[0] == 'E' ? "refused" : "left") + ": subscription '" + e.A("M") + "' is not held at the stand-in)");
                    break;
                case "SaveGraphingScreenLayout":
                case "RestoreGraphingScreenLayout":
                    // Every graphing window (here: the one client) saves or restores its own page as the user's layout.
                    Send(new XElement("c", new XAttribute("G", cmd.Replace("GraphingScreenLayout", "UserPreferredLayout"))));
                    break;
                case "Export": ExportUser(e.A("I")); break;
                case "Import": ImportUser(e.A("I")); break;
                case "ExportMultisession": ExportMultisession(); break;
                case "OpenActivation": NotAnswered("activation is not offered by the stand-in"); break;
                case "SaveScreenshot":
                    string folder = Path.Combine(DataFolder, "screenshots");
                    Directory.CreateDirectory(folder);
                    string shot = Path.Combine(folder, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss-fff", CultureInfo.InvariantCulture) + "." + Path.GetFileName(e.A("O") ?? "png").TrimStart('.'));
                    File.WriteAllBytes(shot, Convert.FromBase64String(e.A("L") ?? ""));
                    Send(new XElement("W", new XAttribute("A", "Screenshot"), new XAttribute("J", shot), new XAttribute("E", "Image Saved")));
                    Log("  (screenshot saved: " + shot + ")");
                    break;
                default:
                    if (!body.Levels.Command(cmd, type, e.A("L")))
                        NotAnswered("command '" + cmd + "' ends here; the stand-in only logs it");
                    break;
            }
        }

        void UserCommand(XElement e, string cmd)
        {
            string name = e.A("I");
            switch (cmd)
            {
                case "Set":
                    if (users.Find(name) == null)
                    {
                        NotAnswered("no user '" + name + "'");
                        return;
                    }
                    currentUser = name;
                    body.SecondsPerBreath = Num.Parse(users.Find(name).A("OptimalSecondsPerBreath"), 7.5);
                    Send(new XElement("w", new XAttribute("K", users.SessionsFolder(name))));
                    break;
                case "Add":
                    if (string.IsNullOrEmpty(name) || users.Find(name) != null)
                        NotAnswered("user '" + name + "' exists or has no name");
                    else
                        users.Add(name, new XElement("User", new XAttribute("Icon", e.A("a") ?? "")));
                    Send(UserList(false));
                    break;
                case "Remove":
                    users.Remove(name);
                    if (currentUser == name)
                        currentUser = null;
                    Send(UserList(false));
                    break;
                case "Rename":
                    if (!users.Rename(name, e.A("NewUserName")))
                        NotAnswered("cannot rename '" + name + "'");
                    else if (currentUser == name)
                        currentUser = e.A("NewUserName");
                    Send(UserList(false));
                    break;
                case "SetFlag":
                    var u = users.Find(name) ?? users.Find(currentUser);
                    if (u == null || string.IsNullOrEmpty(e.A("E")))
                    {
                        NotAnswered("no such user or flag");
                        return;
                    }
                    UserStore.SetFlag(u, e.A("E"), e.A("L") ?? "0");
                    users.Save(u);
                    break;
                default:
                    NotAnswered("user command '" + cmd + "' is not known to the stand-in");
                    break;
            }
        }

        void FeedbackSelection(XElement e)
        {
            string feedback = e.A("O") ?? e.Elements("a").Select(a => a.A("L")).FirstOrDefault();
            XElement user = users.Find(string.IsNullOrEmpty(e.A("I")) ? currentUser : e.A("I"));
            if (user == null || string.IsNullOrEmpty(feedback))
            {
                NotAnswered("no user or feedback class");
                return;
            }
            user.SetAttributeValue("FeedbackType", feedback);
            users.Save(user);
        }

        void DifficultyLevel(XElement e)
        {
            XElement user = users.Find(string.IsNullOrEmpty(e.A("I")) ? currentUser : e.A("I"));
            if (user == null)
            {
                NotAnswered("no user selected");
                return;
            }
            user.SetAttributeValue("DifficultyLevel", e.A("L") ?? "1");
            users.Save(user);
            var reply = new XElement("U", new XAttribute("L", e.A("L") ?? "1"));
            if (e.Attribute("I") != null)
                reply.SetAttributeValue("I", e.A("I"));
            Send(reply);
        }

        void ExportUser(string name)
        {
            if (users.Find(name) == null)
            {
                NotAnswered("no user '" + name + "'");
                return;
            }
            string target = Path.Combine(DataFolder, "exports", Path.GetFileName(users.Folder(name)));
            CopyFolder(users.Folder(name), target);
            Log("  (exported to " + target + ")");
            // The user system reports the finished export (status 10: brief and detailed text).
            Send(new XElement("b", new XAttribute("B", "10"), new XAttribute("C", "Export User"), new XAttribute("D", "User " + name + " was exported.")));
        }

        void ImportUser(string name)
        {
            string source = Path.Combine(DataFolder, "exports", Path.GetFileName(users.Folder(name ?? "")));
            if (string.IsNullOrEmpty(name) || !File.Exists(Path.Combine(source, "user.xml")))
            {
                NotAnswered("nothing to import for '" + name + "'");
                return;
            }
            CopyFolder(source, users.Folder(name));
            users.Add(name, XElement.Load(Path.Combine(source, "user.xml")));
            Send(UserList(false));
            Send(new XElement("b", new XAttribute("B", "10"), new XAttribute("C", "Import User"), new XAttribute("D", "User " + name + " was imported.")));
        }

        static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from))
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(from))
                CopyFolder(d, Path.Combine(to, Path.GetFileName(d)));
        }

        void ExportMultisession()
        {
            if (currentUser == null)
            {
                NotAnswered("no user selected");
                return;
            }
            string[] columns = { "Duration", "HRAverage", "SmoothnessAverage", "HRRangeAverage", "SCLAverage", "BreathTime" };
            var csv = new StringBuilder("Date,SessionType,SessionSubType," + string.Join(",", columns) + "\n");
            foreach (var s in SessionFiles.List(users.SessionsFolder(currentUser)))
                csv.Append(s.Date).Append(',').Append(s.SessionType).Append(',').Append(s.SessionSubType).Append(',')
                   .Append(string.Join(",", columns.Select(c => s.Statistics.TryGetValue(c, out double v) ? Num.F(v, 2) : ""))).Append('\n');
            string folder = Path.Combine(DataFolder, "exports");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, Path.GetFileName(users.Folder(currentUser)) + " sessions.csv");
            File.WriteAllText(file, csv.ToString());
            Log("  (exported to " + file + ")");
            Send(new XElement("x", new XAttribute("J", file), new XAttribute("A", "Multisession")));
        }

        // ---------------------------------------------------------------- psych tests

        void StoreTest(XElement e)
        {
            XElement user = users.Find(string.IsNullOrEmpty(e.A("I")) ? currentUser : e.A("I"));
            if (user == null)
            {
                NotAnswered("no user for the test result");
                return;
            }
            var test = new XElement("J", e.Attributes().Where(a => a.Name.LocalName != "Cognitive" && a.Name.LocalName != "Somatic"));
            test.SetAttributeValue("COG", e.A("Cognitive") ?? e.A("COG") ?? "0");
            test.SetAttributeValue("SOM", e.A("Somatic") ?? e.A("SOM") ?? "0");
            UserStore.Child(user, "Tests").Add(test);
            users.Save(user);
        }

        IEnumerable<XElement> Tests(XElement e)
        {
            XElement user = users.Find(string.IsNullOrEmpty(e.A("I")) ? currentUser : e.A("I"));
            return user == null ? Enumerable.Empty<XElement>() : UserStore.Child(user, "Tests").Elements("J").Where(t => t.A("S") == e.A("S"));
        }

        void TestList(XElement e)
        {
            var list = new XElement("K", new XAttribute("I", e.A("I") ?? currentUser ?? ""),
                new XElement("a", new XAttribute("S", e.A("S") ?? ""),
                    Tests(e).Select(t => new XElement("a", new XAttribute("H", t.A("H") ?? ""), new XAttribute("COG", t.A("COG")), new XAttribute("SOM", t.A("SOM"))))));
            Send(list);
        }

        void Test(XElement e, bool results)
        {
            var test = Tests(e).LastOrDefault(t => string.IsNullOrEmpty(e.A("H")) || t.A("H") == e.A("H"));
            if (test == null)
            {
                NotAnswered("no such test result");
                return;
            }
            var reply = new XElement(test);
            if (!results)
            {
                reply.Attributes().Where(a => a.Name.LocalName.StartsWith("Q") && a.Name.LocalName.Length > 1 && char.IsDigit(a.Name.LocalName[1])).Remove();
                reply.SetAttributeValue("A", "Totals");
            }
            if (reply.Attribute("b") == null)
                reply.SetAttributeValue("b", "0");
            Send(reply);
        }

        // ---------------------------------------------------------------- workshops

        /// <summary>The stand-in's own workshops, and those the client's YouTube workshop creator writes in the root data directory.</summary>
        IEnumerable<string> WorkshopFolders => new[] { Path.Combine(DataFolder, "workshops"), Path.Combine(DataFolder, "Alive Custom Workshops") };

        void OpenWorkshop(string item)
        {
            string file = WorkshopFolders.Select(f => Path.Combine(f, Path.GetFileName(item ?? "") + ".xml")).FirstOrDefault(File.Exists);
            if (file == null)
            {
                NotAnswered("no workshop file for '" + item + "'");
                return;
            }
            // The stand-in's files hold CustomWorkshopPage elements; the creator's <Pages> hold Page elements and
            // workshop-wide ones (IntroText, PioneerPlus), which go with the settings.
            var workshop = XElement.Load(file);
            workshopPages = workshop.Elements().Where(p => p.Name == "CustomWorkshopPage" || p.Name == "Page").ToArray();
            workshopKey = "CustomWorkshops-" + Path.GetFileName(item);
            workshopIndex = -1;
            workshopSession++;
            lastProgram = new KeyValuePair<string, string>("CustomWorkshops", item);
            // The defaults (every page enabled, with its own timer), then the pages the user changed and saved.
            workshopSettings = new XElement("CustomWorkshopCustomSettings", new XAttribute("Category", "CustomWorkshops"), new XAttribute("Subcategory", item),
                workshop.Elements().Except(workshopPages),
                workshopPages.Select((p, i) => new XElement("Page", new XAttribute("Number", i + 1), new XAttribute("Name", (string)p.Element("Name") ?? "Page " + (i + 1)),
                    new XAttribute("Enabled", "1"), new XAttribute("Time", (string)p.Element("Timer") ?? ""))));
            string settings = Path.Combine(DataFolder, "workshops", "settings", workshopKey + ".xml");
            if (File.Exists(settings))
                ChangePages(workshopSettings, XElement.Load(settings));
            Send(workshopSettings);
        }

        /// <summary>Replaces the pages of the settings by the changed ones of the same number (the client sends only those).</summary>
        static void ChangePages(XElement settings, XElement changed)
        {
            foreach (var page in changed.Elements("Page"))
            {
                settings.Elements("Page").Where(p => p.A("Number") == page.A("Number")).Remove();
                settings.Add(new XElement(page));
            }
        }

        XElement PageSettings(int index)
        {
            return workshopSettings.Elements("Page").FirstOrDefault(p => p.A("Number") == (index + 1).ToString(CultureInfo.InvariantCulture));
        }

        void WorkshopPage(int index, bool advance = false)
        {
            if (workshopPages == null)
            {
                NotAnswered("no workshop is open");
                return;
            }
            while (advance && index < workshopPages.Length && PageSettings(index)?.A("Enabled") == "0")
                index++; // a section switched off on the settings page is skipped
            // The workshop's session (the SessionId its pages carry) is recorded from its first page, under its
            // category item, to its stop page.
            bool inside = index >= 0 && index < workshopPages.Length;
            if (workshopIndex < 0 && inside)
            {
                lastProgram = new KeyValuePair<string, string>("CustomWorkshops", workshopKey.Substring("CustomWorkshops-".Length));
                SessionStart(new XElement("o", new XAttribute("Q", "Custom Workshops"), new XAttribute("R", lastProgram.Value)));
            }
            else if (workshopIndex >= 0 && !inside && recording != null)
                SessionStop(false);
            workshopIndex = index;
            if (index < 0 || index >= workshopPages.Length)
            {
                Send(new XElement("CustomWorkshopPage", new XAttribute("IsStop", "1")));
                workshopPages = null;
                audio.Stop();
                return;
            }
            var page = new XElement(workshopPages[index]) { Name = "CustomWorkshopPage" };
            workshopTimeLeft = Num.Parse(PageSettings(index)?.A("Time"), 0); // the server ends a timed page
            page.SetAttributeValue("SessionId", workshopSession);
            page.SetAttributeValue("PageNumber", index + 1);
            Send(page);
        }

        void WorkshopJump(XElement e)
        {
            if (workshopPages == null)
            {
                NotAnswered("no workshop is open");
                return;
            }
            if (int.TryParse(e.A("Number"), out int number))
                WorkshopPage(number - 1);
            else
            {
                int i = Array.FindIndex(workshopPages, p => (string)p.Element("ID") == e.A("ID"));
                if (i < 0)
                    NotAnswered("no page with ID '" + e.A("ID") + "'");
                else
                    WorkshopPage(i);
            }
        }

        void WorkshopPageMessage(XElement e)
        {
            if (e.Attribute("SessionId") != null && e.Attribute("PageNumber") != null)
                return; // the client confirms the page it shows
            if (!audio.Handle(e, DateTime.UtcNow)) // the server, not the client, plays a workshop's audio
                NotAnswered("not a workshop audio message the stand-in knows");
        }

        void WorkshopSettings(XElement e, bool delete)
        {
            string folder = Path.Combine(DataFolder, "workshops", "settings");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, Path.GetFileName((e.A("Category") ?? "") + "-" + (e.A("Subcategory") ?? "")) + ".xml");
            if (delete)
            {
                File.Delete(file);
                if (workshopPages != null)
                    OpenWorkshop(e.A("Subcategory")); // the client waits for the defaults
                return;
            }
            var saved = File.Exists(file) ? XElement.Load(file) : new XElement(e.Name, e.Attributes());
            ChangePages(saved, e);
            saved.Save(file);
            if (workshopPages != null)
                ChangePages(workshopSettings, e);
        }

        // ---------------------------------------------------------------- sessions

        void SessionStart(XElement e)
        {
            string a = e.A("A") ?? "";
            if (a.StartsWith("Resume"))
            {
                if (recording == null)
                {
                    NotAnswered("no session to resume");
                    return;
                }
                bool was = recording.Paused;
                if (a.Length > "Resume".Length)
                {
                    // A typed pause handle (TeldeTix.Session.SessionPauseType) was released.
                    string type = a.Substring("Resume".Length);
                    recording.PauseRequests[type] = 0;
                    Send(new XElement("c", new XAttribute("A", "Session"), new XAttribute("G", "SetPauseRequestCount"), new XAttribute(type, "0")));
                }
                else
                    recording.UserPaused = false;
                // Only a typed pause handle's release is echoed; see SessionPause.
                if (was && !recording.Paused && a.Length > "Resume".Length)
                    Send(new XElement("c", new XAttribute("G", "SessionResume")));
                return;
            }
            if (currentUser == null)
            {
                NotAnswered("no user selected; nothing is recorded");
                return;
            }
            var program = lastProgram;
            FinishRecording(false);
            XElement user = users.Find(currentUser);
            recording = new Recording
            {
                User = currentUser,
                Device = DeviceName,
                Display = e.A("M") ?? "",
                SessionType = e.A("Q") ?? "",
                SessionSubType = e.A("R") ?? "",
                Feedback = user?.A("FeedbackType") ?? "",
            };
            // The category item: the one the client last ran, else the catalog item of this type/subtype.
            var item = TrainingCategories().Descendants("a").FirstOrDefault(a => a.A("Q") == recording.SessionType && a.A("R") == recording.SessionSubType);
            if (!string.IsNullOrEmpty(program.Key))
            {
                recording.Category = program.Key;
                recording.Item = program.Value;
            }
            else if (item != null)
            {
                recording.Category = item.Parent.A("W");
                recording.Item = item.A("X");
            }
            Send(new XElement("c", new XAttribute("G", "SessionStart"), new XAttribute("H", "0"), new XAttribute("Q", recording.SessionType), new XAttribute("R", recording.SessionSubType)));
            Send(new XElement("c", new XAttribute("G", "SessionRecordingStart")));
        }

        void SessionPause(string type)
        {
            if (recording == null)
            {
                NotAnswered("no session to pause");
                return;
            }
            bool was = recording.Paused;
            if (string.IsNullOrEmpty(type))
                recording.UserPaused = true;
            else
            {
                recording.PauseRequests.TryGetValue(type, out int n);
                recording.PauseRequests[type] = n + 1;
                Send(new XElement("c", new XAttribute("A", "Session"), new XAttribute("G", "SetPauseRequestCount"), new XAttribute(type, n + 1)));
            }
            // A plain <q/> is the client's own dialog pause (suggestion boxes, status messages): the
            // recording stops, but no SessionPause is echoed, whose "Session Paused" alert would sit
            // above (and disable) the very dialog that asked for the pause. Typed pause handles are echoed.
            if (!was && !string.IsNullOrEmpty(type))
                Send(new XElement("c", new XAttribute("G", "SessionPause"), new XAttribute("H", (long)(recording.ActiveTime * 1000))));
        }

        void SessionStop(bool cancel)
        {
            if (recording == null)
            {
                NotAnswered("no session to stop");
                return;
            }
            XElement user = users.Find(recording.User);
            int before = 0;
            if (user != null)
                Progress(user, out _, out before);
            string file = FinishRecording(cancel);
            var stop = new XElement("c", new XAttribute("G", "SessionStop"));
            if (file != null)
                stop.SetAttributeValue("J", file);
            Send(stop);
            if (file != null)
            {
                Send(new XElement("x", new XAttribute("J", file)));
                if (user != null)
                    NotifyProgress(user, before);
            }
        }

        /// <summary>Ends the recording; saves it unless cancelled or empty. Returns the file name saved, or null.</summary>
        string FinishRecording(bool cancel)
        {
            var r = recording;
            recording = null;
            lastProgram = default(KeyValuePair<string, string>);
            if (r == null || cancel || r.Times.Count == 0)
                return null;
            string file = SessionFiles.Save(r, users.SessionsFolder(r.User));
            Log("  (session recorded: " + Path.Combine(users.SessionsFolder(r.User), file) + ")");
            return file;
        }

        void Comment(XElement e)
        {
            if (recording == null)
            {
                NotAnswered("no session is recorded");
                return;
            }
            recording.Comments.Add(new KeyValuePair<double, string>(recording.ActiveTime, e.A("E") ?? ""));
            if (e.A("A") == "User")
                recording.SubSessions.Add(recording.Comments[recording.Comments.Count - 1]);
        }

        void OpenSession(string fileName)
        {
            string path = Path.Combine(users.SessionsFolder(currentUser ?? ""), Path.GetFileName(fileName ?? ""));
            if (currentUser == null || !File.Exists(path))
            {
                NotAnswered("no session file '" + fileName + "'");
                return;
            }
            Send(File.ReadAllText(path));
            Send(new XElement("s"));
        }

        /// <summary>The playback of a recorded session in the graph-training pages: Init, Finalize, its commands and pause requests.</summary>
        void Review(XElement e)
        {
            string cmd = e.A("G");
            string path = Path.Combine(users.SessionsFolder(currentUser ?? ""), Path.GetFileName(e.A("J") ?? ""));
            IEnumerable<XElement> replies = null;
            if (cmd == "Init" && currentUser != null && File.Exists(path))
                replies = (review = new ReviewPlayback(path)).Begin();
            else if (cmd == "Finalize" && review != null)
            {
                review = null;
                replies = new[] { new XElement("c", new XAttribute("A", "AdvancedGraphingSessionReview"), new XAttribute("G", "End")) };
            }
            else if (review != null && e.Name.LocalName != "c")
                replies = review.PauseRequest(e.Name.LocalName == "q2" ? e.A("A") : (e.A("A") ?? "").Replace("Resume", ""), e.Name.LocalName == "q2" ? 1 : e.A("Detached") == "yes" ? 0 : -1); // a detached request stays
            else if (review != null)
                replies = review.Command(cmd, e.A("H"));
            if (replies == null)
            {
                NotAnswered(review == null ? "no session under review (Init names a session file of the current user)" : "review command '" + cmd + "' is not known to the stand-in");
                return;
            }
            foreach (var reply in replies)
                Send(reply);
        }

        List<SessionSummary> UserSessions()
        {
            return currentUser == null ? new List<SessionSummary>() : SessionFiles.List(users.SessionsFolder(currentUser));
        }

        void SessionList(XElement e)
        {
            string feedback = e.A("N");
            var files = UserSessions().Where(s => string.IsNullOrEmpty(feedback) || s.Feedback.Length == 0 || s.Feedback == feedback)
                .Select(s => new XElement("a", new XAttribute("J", s.FileName)));
            Send(e.A("F") == "b" ? new XElement("u", files) : new XElement("y", new XAttribute("J", "Summaries"), files));
        }

        /// <summary>Sessions matching a statistics or review filter, oldest first.</summary>
        List<SessionSummary> Filter(XElement e)
        {
            IEnumerable<SessionSummary> q = UserSessions();
            string feedback = e.A("N");
            bool includeNull = string.Equals(e.A("IncludeNullFeedbackSessions"), "yes", StringComparison.OrdinalIgnoreCase);
            if (feedback != null)
                q = q.Where(s => s.Feedback == feedback || (includeNull && s.Feedback.Length == 0));
            if (e.A("W") != null)
                q = q.Where(s => s.Category == e.A("W"));
            if (e.A("X") != null)
                q = q.Where(s => s.Item == e.A("X"));
            if (e.A("Q") != null)
                q = q.Where(s => s.SessionType == e.A("Q"));
            if (e.A("R") != null)
                q = q.Where(s => s.SessionSubType == e.A("R"));
            // The item list (A='s') and the category list (A='r'): a session in either matches.
            var items = e.Elements("Q").Where(l => l.A("A") == "s").Elements("a").ToList();
            var categories = e.Elements("Q").Where(l => l.A("A") == "r").Elements("a").ToList();
            if (items.Count + categories.Count > 0)
                q = q.Where(s => items.Any(a => a.A("W") == s.Category && a.A("X") == s.Item) || categories.Any(a => a.A("W") == s.Category));
            return q.ToList();
        }

        void StatisticsReply(XElement e)
        {
            var sessions = Filter(e);
            var reply = new XElement("I", new XAttribute("SessionCount", sessions.Count));
            foreach (string a in new[] { "N", "StatisticFeedback", "W", "X", "Q", "R", "IncludeNullFeedbackSessions" })
                if (e.Attribute(a) != null)
                    reply.SetAttributeValue(a, e.A(a));
            reply.Add(e.Elements("Q").Select(q => new XElement(q)));
            foreach (var p in e.Elements("a"))
            {
                int limit = int.TryParse(p.A("H"), out int l) ? l : int.MaxValue;
                var row = new XElement("a", new XAttribute("A", p.A("A") ?? ""), new XAttribute("G", p.A("G") ?? ""));
                if (p.Attribute("F") != null)
                {
                    row.SetAttributeValue("F", p.A("F"));
                    row.SetAttributeValue("H", p.A("H"));
                }
                row.SetAttributeValue("L", Num.F(Statistics.Aggregate(sessions, p.A("A"), p.A("G"), p.A("F") ?? "None", limit), 4));
                reply.Add(row);
            }
            Send(reply);
        }

        void ReviewData(XElement e)
        {
            var all = UserSessions();
            var sessions = Filter(e);
            int start = int.TryParse(e.A("L"), out int s0) ? s0 : 0;
            int count = int.TryParse(e.A("O"), out int c0) ? c0 : int.MaxValue;
            var reply = new XElement("R");
            foreach (var s in sessions.Skip(start).Take(count))
            {
                var row = new XElement("a",
                    new XAttribute("Date", s.Date),
                    new XAttribute("SessionIndex", all.IndexOf(s)),
                    new XAttribute("SessionIndexWithinCategory", all.Where(x => x.Category == s.Category).ToList().IndexOf(s)),
                    new XAttribute("SessionIndexWithinSubCategory", all.Where(x => x.Category == s.Category && x.Item == s.Item).ToList().IndexOf(s)),
                    new XAttribute("Q", s.SessionType), new XAttribute("R", s.SessionSubType),
                    new XAttribute("Category", s.Category), new XAttribute("SubCategory", s.Item),
                    new XAttribute("U", s.SessionSubType.Length > 0 ? s.SessionSubType : s.SessionType),
                    new XAttribute("J", s.FileName), new XAttribute("FeedbackType", s.Feedback),
                    new XAttribute("PrimaryFeedbackClassName", s.Feedback), new XAttribute("Duration", Num.F(s.Duration)));
                if (e.A("StatisticFeedback") != null)
                    row.SetAttributeValue("StatisticFeedback", e.A("StatisticFeedback"));
                if (e.A("RequestId") != null)
                    row.SetAttributeValue("RequestId", e.A("RequestId"));
                foreach (var kv in s.Statistics)
                    row.SetAttributeValue(kv.Key, Num.F(kv.Value, 4));
                reply.Add(row);
            }
            Send(reply);
        }

        /// <summary>Per pacer rate asked for, the averages over the user's sessions trained at that rate.</summary>
        void PacedBreathingSeries(string times)
        {
            var sessions = UserSessions();
            var reply = new XElement("y", new XAttribute("A", "p"));
            foreach (string t in (times ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!Num.TryParse(t, out double breath))
                    continue;
                var at = sessions.Where(s => s.Statistics.TryGetValue("BreathTime", out double b) && Math.Abs(b - breath) < 0.25).ToList();
                Func<string, string> avg = k => at.Count == 0 ? "" : Num.F(at.Where(s => s.Statistics.ContainsKey(k)).Select(s => s.Statistics[k]).DefaultIfEmpty(0).Average(), 3);
                reply.Add(new XElement("a",
                    new XAttribute("HRVAverage", avg("SmoothnessAverage")),
                    new XAttribute("HRVLFPABSAverage", avg("RawSmoothnessAverage")),
                    new XAttribute("HRRangeAverage", avg("HRRangeAverage")),
                    new XAttribute("HRLFHighestPeakAverage", at.Count == 0 ? "" : Num.F(at.Select(s => s.Statistics.TryGetValue("RawSmoothnessAverage", out double v) ? v : 0).Max(), 3)),
                    new XAttribute("BreathTime", Num.F(breath, 2))));
            }
            Send(reply);
        }

        // ---------------------------------------------------------------- streaming

        void TickLoop()
        {
            var next = DateTime.UtcNow;
            while (running)
            {
                next = next.AddSeconds(TickSeconds);
                lock (gate)
                {
                    try
                    {
                        Tick();
                    }
                    catch (Exception e)
                    {
                        Log("tick error: " + e.Message);
                    }
                }
                var wait = next - DateTime.UtcNow;
                if (wait > TimeSpan.Zero)
                    Thread.Sleep(wait);
                else
                    next = DateTime.UtcNow;
            }
        }

        void Tick()
        {
            var events = body.Step(TickSeconds);
            ticks++;
            var v = body.Values;
            XElement user = users.Find(currentUser);
            var levels = catalog.Element("Targets");
            string[] levelNames = catalog.Elements("Q").First(q => q.A("A") == "A").Elements("a").Select(a => a.A("E")).ToArray();
            int level = int.TryParse(user?.A("DifficultyLevel"), out int lv) && lv >= 0 && lv < levelNames.Length ? lv : 1;
            double target = Num.Parse(levels?.A(levelNames.Length > level ? levelNames[level] : "Standard"), 0.6);
            double smooth = body.Smoothness;
            double percentToTarget = Physiology.Clamp(smooth / target, 0, 1);

            if (recording != null && !recording.Paused)
            {
                var sample = new Dictionary<string, double>(v) { ["PercentToTarget"] = percentToTarget * 100 };
                recording.AddSample(sample);
                foreach (var ev in events)
                    recording.AddMarker(ev.IsBeat ? "WDBVP" : "REALBREATHPACER", ev.Value);
                recording.ActiveTime += TickSeconds;
            }
            if (client == null || !authenticated)
                return;
            if (audio.Advance(DateTime.UtcNow))
                Send(new XElement("CustomWorkshopPage", new XAttribute("AlertSoundStopped", "1")));
            foreach (var reply in review != null ? review.Advance() : Enumerable.Empty<XElement>())
                Send(reply);
            if (workshopPages != null && workshopIndex >= 0 && workshopTimeLeft > 0 && (recording == null || !recording.Paused) && (workshopTimeLeft -= TickSeconds) <= 0)
                WorkshopPage(workshopIndex + 1, true);
            foreach (var ev in events)
                if (!ev.IsBeat)
                    BreathSuggestion(ev.Value);

            // Link properties: the feedback the server computes from the measurements.
            var link = new XElement("a",
                new XAttribute("C", Num.F(smooth)),
                new XAttribute("D", Num.F(Physiology.Clamp(1 - (v["WDSCL"] - 2) / 8, 0, 1))),
                new XAttribute("Z", Num.F(percentToTarget)),
                new XAttribute("Y", Num.F(target / 3)),
                new XAttribute("X", Num.F(target)),
                new XAttribute("s", Num.F(body.SecondsPerBreath / 100, 4)),
                new XAttribute("l", Num.F(v["WDHRS"] / 300, 4)),
                new XAttribute("k", Num.F(v["WDBVP"])),
                new XAttribute("a", Num.F(v["BREATHPACER"])),
                new XAttribute("h", Num.F(v["WDHRPA"] / 100)),
                new XAttribute("m", Num.F(smooth)),
                new XAttribute("A", Num.F(v["WDZ41"])),
                new XAttribute("d", Num.F(smooth)),
                new XAttribute("e", Num.F(percentToTarget)),
                new XAttribute("v", Num.F(v["WDSCL"])),
                new XAttribute("y", Num.F(60 / Math.Max(1, v["REALSECONDSPERBREATH"]), 2)),
                new XAttribute("w", Num.F(60 / Math.Max(1, body.SecondsPerBreath), 2)));
            Send(link);

            if (streaming || urgent.Count > 0)
            {
                long ms = (long)(body.Time * 1000);
                var data = new XElement("l", new XAttribute("H", ms), new XAttribute("I", ms));
                if (recording != null && recording.Paused)
                    data.SetAttributeValue("IsPaused", "1");
                foreach (var m in body.Measured)
                    if ((streaming && (requested == null || requested.Contains(m.Id))) || urgent.Contains(m.Id))
                        data.SetAttributeValue(m.Id, Num.F(v[m.Id], 4));
                Send(data);
                foreach (var ev in events)
                {
                    if (ev.IsBeat)
                        Send(new XElement("c", new XAttribute("G", "HeartBeat"), new XAttribute("L", Num.F(ev.Value, 2)), new XAttribute("H", (long)(ev.Time * 1000)), new XAttribute("MeasurementId", "WDBVP")));
                    else
                        Send(new XElement("c", new XAttribute("G", "AddMarker"), new XAttribute("L", Num.F(ev.Value, 2)), new XAttribute("H", (long)(ev.Time * 1000)), new XAttribute("MeasurementId", "REALBREATHPACER")));
                }
            }

            if (recording != null && ticks % 10 == 0)
            {
                var smoothness = recording.Data.TryGetValue("WDHRVLFP", out var list) && list.Count > 0 ? list.Average() : 0;
                var t = TimeSpan.FromSeconds(recording.ActiveTime);
                Send(new XElement("E",
                    new XElement("a", new XAttribute("I", "SessionTime"), new XAttribute("E", string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", (int)t.TotalMinutes, t.Seconds))),
                    new XElement("a", new XAttribute("I", "AverageHRV"), new XAttribute("E", Num.F(smoothness * 100, 0) + "%"))));
            }
        }
    }
}
