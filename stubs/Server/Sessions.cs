// Stand-in of the biofeedback server (the host program the client connects to), not the real one.
// Records the sessions the client starts, pauses and stops, with the measurements of each tick,
// into the data folder: the session XML the client parses (SVSession.ParseXML) and the playback
// files its DefaultSessionPlaybackDataProvider reads (<file>.pb and <file>.pb.index), with each
// measurement's trends and the sub-sessions its "User" comments start. Session lists, summaries,
// statistics and sub-session reviews are computed from those files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace BiofeedbackServerStandIn
{
    public sealed class Recording
    {
        public string User, Device = "", SessionType = "", SessionSubType = "", Category = "", Item = "", Feedback = "", Display = "";
        public DateTime Start = DateTime.Now;
        public bool UserPaused;
        public readonly Dictionary<string, int> PauseRequests = new Dictionary<string, int>();

        public bool Paused { get { return UserPaused || PauseRequests.Values.Any(n => n > 0); } }
        public double ActiveTime;
        public readonly List<double> Times = new List<double>();
        public readonly Dictionary<string, List<double>> Data = new Dictionary<string, List<double>>();
        public readonly List<KeyValuePair<double, string>> Comments = new List<KeyValuePair<double, string>>();
        /// <summary>The comments that start a sub-session (type "User"); each runs to the next one or the end.</summary>
        public readonly List<KeyValuePair<double, string>> SubSessions = new List<KeyValuePair<double, string>>();
        public readonly Dictionary<string, List<KeyValuePair<double, double>>> Markers = new Dictionary<string, List<KeyValuePair<double, double>>>();

        public void AddSample(IDictionary<string, double> values)
        {
            Times.Add(ActiveTime);
            foreach (var kv in values)
            {
                if (!Data.TryGetValue(kv.Key, out var list))
                    Data[kv.Key] = list = new List<double>();
                while (list.Count < Times.Count - 1)
                    list.Add(kv.Value);
                list.Add(kv.Value);
            }
        }

        public void AddMarker(string measurementId, double value)
        {
            if (!Markers.TryGetValue(measurementId, out var list))
                Markers[measurementId] = list = new List<KeyValuePair<double, double>>();
            list.Add(new KeyValuePair<double, double>(ActiveTime, value));
        }
    }

    /// <summary>A recorded session as read back from its XML file, with its per-session statistics.</summary>
    public sealed class SessionSummary
    {
        public string FileName, User, Date, SessionType, SessionSubType, Category, Item, Feedback;
        public DateTime When;
        public double Duration;
        public readonly Dictionary<string, double> Statistics = new Dictionary<string, double>();
    }

    public static class SessionFiles
    {
        const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>Writes the session XML and its playback files; returns the file name (no folder).</summary>
        public static string Save(Recording r, string folder)
        {
            Directory.CreateDirectory(folder);
            string baseName = r.Start.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture) + " " + Safe(string.IsNullOrEmpty(r.SessionSubType) ? r.SessionType : r.SessionSubType);
            string fileName = baseName.Trim() + ".xml";
            for (int i = 2; File.Exists(Path.Combine(folder, fileName)); i++)
                fileName = baseName.Trim() + " (" + i + ").xml";
            string path = Path.Combine(folder, fileName);

            var data = new XElement("Data");
            foreach (var kv in r.Data)
            {
                var info = Measurements.Find(kv.Key);
                var m = new XElement(kv.Key, new XAttribute("Name", info != null ? info.Name : kv.Key));
                if (info != null)
                {
                    m.SetAttributeValue("Units", info.Units);
                    m.SetAttributeValue("ShortUnits", info.ShortUnits);
                }
                if (kv.Key == "PercentToTarget")
                    m.SetAttributeValue("IsPercent", "1");
                m.Add(new XElement("RawData", new XAttribute("List", string.Join(",", kv.Value.Select(v => Num.F(v)))), new XAttribute("Separator", ",")));
                m.Add(Trends(r.Times, kv.Value));
                data.Add(m);
            }
            data.Add(HeartRateAnalysis(r, Math.Round(r.ActiveTime)));
            var session = new XElement("s",
                new XAttribute("Description", (r.SessionSubType.Length > 0 ? r.SessionSubType : r.SessionType)),
                new XAttribute("UserName", r.User ?? ""),
                new XAttribute("Date", r.Start.ToString(DateFormat, CultureInfo.InvariantCulture)),
                new XAttribute("Duration", ((int)Math.Round(r.ActiveTime)).ToString(CultureInfo.InvariantCulture)),
                new XAttribute("SessionType", r.SessionType),
                new XAttribute("SessionSubType", r.SessionSubType),
                new XAttribute("Category", r.Category),
                new XAttribute("SubCategory", r.Item),
                new XAttribute("FeedbackType", r.Feedback),
                data,
                new XElement("Devices", new XElement("a", new XAttribute("Name", r.Device))),
                new XElement("Feedback", string.IsNullOrEmpty(r.Feedback) ? null : new XElement("a", new XAttribute("Name", r.Feedback), new XAttribute("Type", r.Feedback))),
                new XElement("Markers", r.Comments.Select(c => new XElement("a", new XAttribute("Name", c.Value), new XAttribute("TimeStamp", Num.F(c.Key))))),
                new XElement("Subsessions", r.SubSessions.Select(c => new XElement("a", new XAttribute("Name", c.Value), new XAttribute("StartTime", Num.F(c.Key))))),
                new XElement("TimeStamps", new XAttribute("List", string.Join(",", r.Times.Select(t => Num.F(t)))), new XAttribute("Separator", ",")));
            File.WriteAllText(path, session.Compact(), new UTF8Encoding(false));
            WritePlayback(r, path);
            return fileName;
        }

        // <session>.pb holds XML fragments; <session>.pb.index says where each one is:
        // "v1", time stamps "pos size", comments "pos size", marker lines "id pos size", "!", then
        // one "id pos size" line per measurement.
        static void WritePlayback(Recording r, string sessionPath)
        {
            var pb = new MemoryStream();
            var index = new StringBuilder("v1\n");
            Func<XElement, string> put = e =>
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(e.Compact());
                string entry = pb.Position + " " + bytes.Length;
                pb.Write(bytes, 0, bytes.Length);
                return entry;
            };
            index.Append(put(new XElement("TimeStamps", new XAttribute("Count", r.Times.Count), string.Join(" ", r.Times.Select(t => Num.F(t)))))).Append('\n');
            index.Append(put(new XElement("Comments", r.Comments.Select(c => new XElement("Comment", new XAttribute("TimeStamp", Num.F(c.Key)), new XAttribute("Text", c.Value)))))).Append('\n');
            foreach (var kv in r.Markers)
                index.Append(kv.Key).Append(' ').Append(put(new XElement("Markers", new XAttribute("Count", kv.Value.Count), string.Join("|", kv.Value.Select(m => Num.F(m.Key) + ":" + Num.F(m.Value)))))).Append('\n');
            index.Append("!\n");
            foreach (var kv in r.Data)
            {
                var info = Measurements.Find(kv.Key);
                var e = new XElement("Channel", new XAttribute("IsSpectral", "0"), string.Join(" ", kv.Value.Select(v => Num.F(v))));
                if (info != null)
                {
                    e.SetAttributeValue("Low", Num.F(info.Low));
                    e.SetAttributeValue("High", Num.F(info.High));
                    if (info.SensorType != null)
                        e.SetAttributeValue("SensorType", info.SensorType);
                }
                index.Append(kv.Key).Append(' ').Append(put(e)).Append('\n');
            }
            File.WriteAllBytes(sessionPath + ".pb", pb.ToArray());
            File.WriteAllText(sessionPath + ".pb.index", index.ToString());
        }

        /// <summary>
        /// Applies a review's edit (EditSession) to the session XML: the markers as sent, each with its time, original
        /// time, sub-session flag and state, the sub-sessions the kept ones start, and the data artifacts; then
        /// recalculates the heart rate analysis with the artifact time cut out (the statistics leave the artifacts out as they are read).
        /// </summary>
        public static void Edit(string path, string markers, string artifacts)
        {
            var root = XElement.Load(path);
            var sent = string.IsNullOrEmpty(markers) ? new List<XElement>() : XElement.Parse(markers).Elements().ToList();
            root.Element("Markers").ReplaceNodes(sent.Select(m => new XElement("a", m.Attributes())));
            root.Element("Subsessions").ReplaceNodes(sent.Where(m => m.A("IsSubSession") == "1" && m.A("State") != "Removed")
                .Select(m => new XElement("a", new XAttribute("Name", m.A("Name")), new XAttribute("StartTime", m.A("TimeStamp")))));
            root.Element("DataArtifacts")?.Remove();
            if (!string.IsNullOrEmpty(artifacts))
                root.Add(new XElement("DataArtifacts", XElement.Parse(artifacts).Elements().Select(a => new XElement("a", a.Attributes()))));
            // The heart rate analysis again, as at save, over the sub-sessions as edited and the beats outside the artifacts,
            // on the timeline the review shows: the artifact time before each moment cut out (one inside an artifact goes to
            // its start), so that the review finds each section's segment at the start it gives the section.
            var sections = Artifacts(root);
            var inArtifact = InArtifact(sections);
            Func<double, double> cut = t => t - sections.Sum(a => Math.Max(0, Math.Min(t, a[1]) - a[0]));
            var r = new Recording();
            r.Markers["WDBVP"] = Beats(path).Where(b => !inArtifact(b.Key)).Select(b => new KeyValuePair<double, double>(cut(b.Key), b.Value)).ToList();
            r.SubSessions.AddRange(root.Element("Subsessions").Elements().Select(s => new KeyValuePair<double, string>(cut(Num.Parse(s.A("StartTime"), 0)), s.A("Name"))));
            root.Element("Data").Element("HRFFT")?.Remove();
            root.Element("Data").Add(HeartRateAnalysis(r, cut(Num.Parse(root.A("Duration"), 0))));
            File.WriteAllText(path, root.Compact(), new UTF8Encoding(false));
        }

        /// <summary>The beats (time, heart rate) the session's playback file keeps: its WDBVP marker line.</summary>
        static List<KeyValuePair<double, double>> Beats(string sessionPath)
        {
            var beats = new List<KeyValuePair<double, double>>();
            string[] entry = File.Exists(sessionPath + ".pb.index") ? File.ReadAllLines(sessionPath + ".pb.index").Skip(3).TakeWhile(l => l != "!")
                .Select(l => l.Split(' ')).FirstOrDefault(p => p[0] == "WDBVP") : null;
            if (entry == null)
                return beats;
            byte[] bytes = new byte[int.Parse(entry[2])];
            using (var pb = File.OpenRead(sessionPath + ".pb"))
            {
                pb.Position = long.Parse(entry[1]);
                pb.Read(bytes, 0, bytes.Length);
            }
            foreach (string[] beat in XElement.Parse(Encoding.UTF8.GetString(bytes)).Value.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(b => b.Split(':')))
                beats.Add(new KeyValuePair<double, double>(Num.Parse(beat[0], 0), Num.Parse(beat[1], 0)));
            return beats;
        }

        /// <summary>Whether a time stamp lies inside one of the session's data artifacts (none: never).</summary>
        static Func<double, bool> InArtifact(List<double[]> sections)
        {
            return t => sections.Any(a => t >= a[0] && t < a[1]);
        }

        /// <summary>The session's data artifacts, each as its start and end time.</summary>
        static List<double[]> Artifacts(XElement root)
        {
            return root.Element("DataArtifacts")?.Elements().Select(a => new[] { Num.Parse(a.A("StartTime"), 0), Num.Parse(a.A("EndTime"), 0) }).ToList() ?? new List<double[]>();
        }

        public static void Delete(string folder, string fileName)
        {
            string path = Path.Combine(folder, Path.GetFileName(fileName));
            foreach (string p in new[] { path, path + ".pb", path + ".pb.index", path + ".notes" })
                if (File.Exists(p))
                    File.Delete(p);
        }

        /// <summary>All sessions in the folder, oldest first.</summary>
        public static List<SessionSummary> List(string folder)
        {
            var result = new List<SessionSummary>();
            if (!Directory.Exists(folder))
                return result;
            foreach (string path in Directory.GetFiles(folder, "*.xml"))
            {
                try
                {
                    result.Add(Summarize(path));
                }
                catch (Exception)
                {
                    // not a session file
                }
            }
            return result.OrderBy(s => s.When).ToList();
        }

        static readonly Dictionary<string, KeyValuePair<DateTime, SessionSummary>> cache = new Dictionary<string, KeyValuePair<DateTime, SessionSummary>>();

        static SessionSummary Summarize(string path)
        {
            DateTime stamp = File.GetLastWriteTimeUtc(path);
            lock (cache)
                if (cache.TryGetValue(path, out var hit) && hit.Key == stamp)
                    return hit.Value;
            var root = XElement.Load(path);
            var s = new SessionSummary
            {
                FileName = Path.GetFileName(path),
                User = root.A("UserName") ?? "",
                Date = root.A("Date") ?? "",
                SessionType = root.A("SessionType") ?? "",
                SessionSubType = root.A("SessionSubType") ?? "",
                Category = root.A("Category") ?? "",
                Item = root.A("SubCategory") ?? "",
                Feedback = root.A("FeedbackType") ?? "",
                Duration = Num.Parse(root.A("Duration"), 0),
            };
            DateTime.TryParseExact(s.Date, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out s.When);
            var series = new Dictionary<string, double[]>();
            double[] times = Values(root.Element("TimeStamps"));
            var inArtifact = InArtifact(Artifacts(root));
            foreach (var m in root.Element("Data").Elements())
            {
                series[m.Name.LocalName] = Values(m.Element("RawData")).Where((v, i) => i >= times.Length || !inArtifact(times[i])).ToArray();
            }
            Statistics.Compute(series, s.Duration, s.Statistics);
            s.Statistics["SubSessionCount"] = root.Element("Subsessions")?.Elements().Count() ?? 0;
            lock (cache)
                cache[path] = new KeyValuePair<DateTime, SessionSummary>(stamp, s);
            return s;
        }

        /// <summary>
        /// The trends of one measurement over the session, in its own units: average, extremes, the
        /// averages of the first and last 15 seconds and the change between them.
        /// </summary>
        static XElement Trends(List<double> times, List<double> values)
        {
            var trends = new XElement("Trends");
            if (values.Count == 0)
                return trends;
            double end = times[times.Count - 1];
            double first = values.Where((v, i) => times[i] < times[0] + 15).Average();
            double last = values.Where((v, i) => times[i] > end - 15).Average();
            Action<string, string, double> add = (id, name, v) => trends.Add(new XElement(id, new XAttribute("Name", name), new XAttribute("Value", Num.F(v, 4))));
            add("Avg", "Average", values.Average());
            add("Max", "Max", values.Max());
            add("Min", "Min", values.Min());
            add("First15", "Session Start", first);
            add("Last15", "Session End", last);
            add("Change", "Change", last - first);
            if (first != 0)
                add("PercentChange", "Percent Change", (last - first) / first * 100);
            return trends;
        }

        /// <summary>
        /// The heart rate analysis (spectral measurement HRFFT) of the beat-to-beat intervals the pulse gave: over the
        /// session (to its end), per one and two minutes and per sub-session. Null with fewer than three beats.
        /// </summary>
        static XElement HeartRateAnalysis(Recording r, double end)
        {
            if (!r.Markers.TryGetValue("WDBVP", out var beats) || beats.Count < 3)
                return null;
            var nn = beats.Select(b => new KeyValuePair<double, double>(b.Key, 60 / Math.Max(1, b.Value))).ToList();
            var whole = HeartRateTrends(nn, 0, end, out var spectrum);
            var segments = new XElement("Segments");
            Action<string, string, double, double> segment = (type, name, from, to) =>
            {
                var trends = HeartRateTrends(nn, from, to, out _);
                if (trends != null)
                    segments.Add(new XElement("a", new XAttribute("Name", name), new XAttribute("StartTime", Num.F(from)), new XAttribute("EndTime", Num.F(to)), new XAttribute("Type", type), trends));
            };
            for (double t = 0; t < end; t += 60)
                segment("OneMinuteSegment", "", t, t + 60);
            for (double t = 0; t < end; t += 120)
                segment("TwoMinuteSegment", "", t, t + 120);
            for (int i = 0; i < r.SubSessions.Count; i++)
                segment("SegmentPerMarker", r.SubSessions[i].Value, r.SubSessions[i].Key, i + 1 < r.SubSessions.Count ? r.SubSessions[i + 1].Key : end);
            return new XElement("HRFFT", new XAttribute("Name", "Heart Rate Analysis"), new XAttribute("IsSpectral", "1"),
                new XElement("RawData", new XAttribute("List", string.Join(",", spectrum.SelectMany(b => new[] { Num.F(b.Key, 4), Num.F(b.Value, 6) }))), new XAttribute("Separator", ",")),
                whole, segments);
        }

        /// <summary>
        /// Time-domain statistics of the NN intervals (seconds) between from and to, and their power spectrum (s²/Hz):
        /// Welch's method over the intervals resampled at 4 Hz, 64-second windows (or the span, if shorter) overlapping by half, with the
        /// VLF, LF and HF band powers (ms²); no spectrum under 25 seconds. Null with fewer than two intervals.
        /// </summary>
        static XElement HeartRateTrends(List<KeyValuePair<double, double>> nn, double from, double to, out List<KeyValuePair<double, double>> spectrum)
        {
            spectrum = new List<KeyValuePair<double, double>>();
            var v = nn.Where(b => b.Key >= from && b.Key < to).ToList();
            if (v.Count < 2)
                return null;
            var x = v.Select(b => b.Value).ToList();
            double mean = x.Average();
            var diffs = x.Zip(x.Skip(1), (a, b) => b - a).ToList();
            var trends = new XElement("Trends");
            Action<string, string, double> add = (id, name, value) => trends.Add(new XElement(id, new XAttribute("Name", name), new XAttribute("Value", Num.F(value, 6))));
            add("AVNN", "AVNN", mean);
            add("SDNN", "SDNN", Math.Sqrt(x.Average(a => (a - mean) * (a - mean))));
            add("rMSSD", "rMSSD", Math.Sqrt(diffs.Average(d => d * d)));
            add("NN50", "NN50", diffs.Count(d => Math.Abs(d) > 0.05));
            add("pNN50", "pNN50", diffs.Count(d => Math.Abs(d) > 0.05) / (double)diffs.Count);

            const double rate = 4;
            int n = (int)(Math.Min(64, to - from) * rate);
            var samples = new List<double>();
            for (double t = v[0].Key; t <= v[v.Count - 1].Key; t += 1 / rate)
            {
                int j = v.FindLastIndex(b => b.Key <= t);
                double next = j + 1 < v.Count ? v[j + 1].Key : v[j].Key;
                samples.Add((next > v[j].Key ? v[j].Value + (v[j + 1].Value - v[j].Value) * (t - v[j].Key) / (next - v[j].Key) : v[j].Value) - mean);
            }
            n = Math.Min(n, samples.Count);
            if (n < 25 * rate)
                return trends; // shorter than a period of the LF band's lowest frequency (0.04 Hz): no spectrum
            var window = Enumerable.Range(0, n).Select(i => 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (n - 1))).ToArray();
            double scale = rate * window.Sum(w => w * w);
            var power = new double[n / 2 + 1];
            int windows = 0;
            for (int start = 0; start + n <= samples.Count; start += Math.Max(1, n / 2), windows++)
                for (int k = 1; k <= n / 2; k++)
                {
                    double re = 0, im = 0;
                    for (int i = 0; i < n; i++)
                    {
                        re += samples[start + i] * window[i] * Math.Cos(2 * Math.PI * k * i / n);
                        im -= samples[start + i] * window[i] * Math.Sin(2 * Math.PI * k * i / n);
                    }
                    power[k] += 2 * (re * re + im * im) / scale;
                }
            double df = rate / n;
            Func<double, double, double> band = (low, high) => Enumerable.Range(1, n / 2).Where(k => k * df >= low && k * df < high).Sum(k => power[k] / windows * df) * 1e6;
            for (int k = 1; k <= n / 2 && k * df <= 0.5; k++)
                spectrum.Add(new KeyValuePair<double, double>(k * df, power[k] / windows));
            add("TOTPWR", "Total Power", band(0, 0.4));
            add("VLF", "VLF", band(0.0033, 0.04));
            add("LF", "LF", band(0.04, 0.15));
            add("HF", "HF", band(0.15, 0.4));
            add("WINDOWSIZE", "Window Size", n / rate);
            add("WINDOWOVERLAP", "Window Overlap", n / rate / 2);
            return trends;
        }

        /// <summary>
        /// The sub-session review of a saved session (request F='v'): per sub-session (the session from
        /// each of its sub-session markers to the next, or to its end) and measurement (all, or L), the
        /// average, extremes, start, end and change of the samples. T "start;count" limits the sub-sessions.
        /// Null when the file is not there.
        /// </summary>
        public static XElement SubSessionReview(string folder, string fileName, string measurementId, string range)
        {
            string path = Path.Combine(folder, Path.GetFileName(fileName ?? ""));
            if (string.IsNullOrEmpty(fileName) || !File.Exists(path))
                return null;
            var root = XElement.Load(path);
            double[] times = Values(root.Element("TimeStamps"));
            double duration = Num.Parse(root.A("Duration"), 0);
            var subSessions = root.Element("Subsessions")?.Elements().ToList() ?? new List<XElement>();
            string[] parts = (range ?? "").Split(';');
            int start = parts.Length > 0 && int.TryParse(parts[0], out int s0) ? s0 : 0;
            int count = parts.Length > 1 && int.TryParse(parts[1], out int c0) ? c0 : subSessions.Count;
            var reply = new XElement("Q", new XAttribute("A", "v"), new XAttribute("J", Path.GetFileName(path)));
            for (int i = Math.Max(0, start); i < Math.Min(subSessions.Count, start + count); i++)
            {
                double from = Num.Parse(subSessions[i].A("StartTime"), 0);
                double to = i + 1 < subSessions.Count ? Num.Parse(subSessions[i + 1].A("StartTime"), 0) : duration;
                var sub = new XElement("Q", new XAttribute("A", "w"), new XAttribute("E", subSessions[i].A("Name") ?? ""),
                    new XAttribute("StartTime", Num.F(from)), new XAttribute("EndTime", Num.F(to)), new XAttribute("Index", i));
                foreach (var m in root.Element("Data").Elements())
                {
                    if ((!string.IsNullOrEmpty(measurementId) && m.Name.LocalName != measurementId) || m.A("IsSpectral") == "1")
                        continue;
                    double[] v = Values(m.Element("RawData"));
                    var inside = v.Where((x, j) => j < times.Length && times[j] >= from && times[j] < to).ToList();
                    var measurement = new XElement("Q", new XAttribute("A", "x"), new XAttribute("E", m.Name.LocalName));
                    Action<string, double> add = (name, x) => measurement.Add(new XElement("a", new XAttribute("E", name), new XAttribute("L", inside.Count == 0 ? "NaN" : Num.F(x, 4))));
                    add("Average", inside.DefaultIfEmpty(0).Average());
                    add("Max", inside.DefaultIfEmpty(0).Max());
                    add("Min", inside.DefaultIfEmpty(0).Min());
                    add("Start", inside.FirstOrDefault());
                    add("End", inside.LastOrDefault());
                    add("Change", inside.LastOrDefault() - inside.FirstOrDefault());
                    sub.Add(measurement);
                }
                reply.Add(sub);
            }
            return reply;
        }

        /// <summary>The numbers of a session file's List attribute (RawData, TimeStamps); none when it is missing.</summary>
        static double[] Values(XElement e)
        {
            return ((string)e?.Attribute("List") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => Num.Parse(v, 0)).ToArray();
        }

        static string Safe(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name;
        }
    }

    /// <summary>The statistics the client asks for (TeldeTix.SessionStatistics.StatisticType), per session and over sessions.</summary>
    public static class Statistics
    {
        public static void Compute(Dictionary<string, double[]> d, double duration, Dictionary<string, double> into)
        {
            void Avg(string stat, string id, Func<double, double> f = null)
            {
                if (d.TryGetValue(id, out var v) && v.Length > 0)
                    into[stat] = f == null ? v.Average() : v.Select(f).Average();
            }
            void Trend(string prefix, string id, bool withExtremes)
            {
                if (!d.TryGetValue(id, out var v) || v.Length == 0)
                    return;
                int n = Math.Max(1, v.Length / 10);
                double first = v.Take(n).Average(), last = v.Skip(v.Length - n).Average();
                into[prefix + "Change"] = last - first;
                if (first != 0)
                    into[prefix + "PercentChange"] = (last - first) / first * 100;
                if (withExtremes)
                {
                    into[prefix + "Max"] = v.Max();
                    into[prefix + "Min"] = v.Min();
                }
            }

            into["Duration"] = duration;
            Avg("HRAverage", "WDHRS");
            Trend("HR", "WDHRS", true);
            Trend("HRAverage", "WDHRA", true);
            Avg("SCLAverage", "WDSCL");
            Trend("SCL", "WDSCL", false);
            Avg("SCLSTAverage", "WDSCLST");
            Avg("BVPAmplitudeAverage", "WDZ17");
            Trend("BVPAmplitude", "WDZ17", false);
            Avg("BreathTime", "WDZ00SECONDSPERBREATH");
            Avg("SpO2Average", "SPO2");
            Avg("HRRangeAverage", "WDHRR");
            Avg("LFHFRatio", "WDHRVLFHFRATIO");
            Avg("TempCAverage", "GP8TEMP_CELSIUS");
            Avg("TempFAverage", "GP8TEMP");
            Avg("RawSmoothnessAverage", "WDHRVLFPABS");
            Avg("SmoothnessAverage", "WDHRVLFP");
            Avg("RespirationRateFromBeltSPBAverage", "REALSECONDSPERBREATH");
            Avg("RespirationRateFromBeltBPMAverage", "REALSECONDSPERBREATH", x => 60 / Math.Max(1, x));
            Avg("EMGAverage", "GP8EMG");

            // rMSSD from the beat-to-beat heart rate: successive differences of the intervals.
            if (d.TryGetValue("WDHR", out var beats))
            {
                var rr = new List<double>();
                for (int i = 0; i < beats.Length; i++)
                    if (i == 0 || beats[i] != beats[i - 1])
                        rr.Add(60000 / Math.Max(1, beats[i]));
                if (rr.Count > 2)
                    into["rMSSD"] = Math.Sqrt(rr.Zip(rr.Skip(1), (a, b) => (b - a) * (b - a)).Average());
            }

            if (d.TryGetValue("PercentToTarget", out var p) && p.Length > 0)
            {
                p = p.Select(x => x / 100).ToArray(); // recorded in percent; the client reads these statistics as fractions (SRBarGraph, MMPageMultiSession)
                into["PercentToTargetMax"] = p.Max();
                into["PercentToTargetMin"] = p.Min();
                into["PercentToTargetAverage"] = p.Average();
                int n = Math.Max(1, p.Length / 10);
                into["PercentToTargetChange"] = p.Skip(p.Length - n).Average() - p.Take(n).Average();
                into["PercentToTargetAverageFirst15"] = p.Take(Math.Max(1, (int)Math.Min(p.Length, 150))).Average();
                into["PercentToTargetAverageLast15"] = p.Skip(Math.Max(0, p.Length - 150)).Average();
                int third = Math.Max(1, p.Length / 3);
                into["PercentToTargetAverageFirstThird"] = p.Take(third).Average();
                into["PercentToTargetAverageMiddleThird"] = p.Skip(third).Take(third).DefaultIfEmpty(0).Average();
                into["PercentToTargetAverageLastThird"] = p.Skip(p.Length - third).Average();
                into["SmoothnessDifficultyPercent"] = p.Average();
            }
        }

        /// <summary>One statistic over sessions: subset by order modifier, then the method (TeldeTix.SessionStatistics).</summary>
        public static double Aggregate(List<SessionSummary> sessions, string type, string method, string orderModifier, int limit)
        {
            var with = sessions.Where(s => s.Statistics.ContainsKey(type)).ToList();
            int count = with.Count;
            switch (orderModifier)
            {
                case "First": with = with.Take(limit).ToList(); break;
                case "Last": with = with.Skip(Math.Max(0, count - limit)).ToList(); break;
                case "PercentFirst": with = with.Take((int)Math.Ceiling(count * limit / 100.0)).ToList(); break;
                case "PercentLast": with = with.Skip(count - (int)Math.Ceiling(count * limit / 100.0)).ToList(); break;
            }
            if (with.Count == 0)
                return 0;
            var v = with.Select(s => s.Statistics[type]).ToList();
            switch (method)
            {
                case "Total": return v.Sum();
                case "Max": return v.Max();
                case "Min": return v.Min();
                case "Change": return v[v.Count - 1] - v[0];
                case "PercentChange": return v[0] != 0 ? (v[v.Count - 1] - v[0]) / v[0] * 100 : 0;
                case "AverageWeightedByDuration":
                    double w = with.Sum(s => s.Duration);
                    return w > 0 ? with.Sum(s => s.Statistics[type] * s.Duration) / w : v.Average();
                default: return v.Average();
            }
        }
    }
}
