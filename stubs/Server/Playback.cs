// Stand-in of the biofeedback server (the host program the client connects to), not the real one.
// The playback control of a recorded session reviewed in the graph-training pages
// (AdvancedGraphingSessionReview): it begins playing at the session start, counts the client's
// pause requests by type (<q2 A='type'/>, <o2 A='Resume<type>'/>), plays at clock speed while
// none is held, pauses at the session's end (the end time the client sets), and reports its position and state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace BiofeedbackServerStandIn
{
    public sealed class ReviewPlayback
    {
        readonly Dictionary<string, int> pauseRequests = new Dictionary<string, int> { { "Programmatic", 0 }, { "UserInitiated", 0 } };
        double position, end = double.MaxValue;
        DateTime? playingSince;

        public ReviewPlayback(string sessionFile)
        {
            SessionFile = sessionFile;
            playingSince = DateTime.UtcNow;
        }

        public string SessionFile { get; private set; }

        /// <summary>Seconds into the session: where it was set, plus the time played since.</summary>
        public double Position
        {
            get { return playingSince == null ? position : Math.Min(end, position + (DateTime.UtcNow - playingSince.Value).TotalSeconds); }
        }

        static XElement Message(string cmd, params object[] content)
        {
            return new XElement("c", new XAttribute("A", "AdvancedGraphingSessionReview"), new XAttribute("G", cmd), content);
        }

        XElement State()
        {
            return Message(playingSince == null ? "Pause" : "Resume");
        }

        XElement Time()
        {
            return Message("SetCurrentTime", new XAttribute("H", (long)Math.Round(Position * 1000)));
        }

        /// <summary>The answer to Init: the session and its playback file, the pause counts, playing from the start.</summary>
        public IEnumerable<XElement> Begin()
        {
            var begin = Message("Begin", new XAttribute("J", SessionFile));
            if (File.Exists(SessionFile + ".pb"))
                begin.SetAttributeValue("J2", SessionFile + ".pb");
            return new[] { begin, Message("SetPauseRequestCount", pauseRequests.Select(p => new XAttribute(p.Key, p.Value))), State(), Time() };
        }

        /// <summary>A command of the client's review (SetCurrentTime, SetEndTime, GetStatus); the replies.</summary>
        public IEnumerable<XElement> Command(string cmd, string time)
        {
            long ms;
            if ((cmd == "SetCurrentTime" || cmd == "SetEndTime") && long.TryParse(time, out ms))
            {
                if (cmd == "SetEndTime")
                    end = ms / 1000.0;
                else
                    position = ms / 1000.0;
                if (playingSince != null)
                    playingSince = DateTime.UtcNow;
                return Enumerable.Empty<XElement>();
            }
            if (cmd == "GetStatus")
                return new[] { Time(), State() };
            return null;
        }

        /// <summary>Playing into the session's end: pauses there and tells the client (Pause, SetCurrentTime at the end); else nothing.</summary>
        public IEnumerable<XElement> Advance()
        {
            if (playingSince == null || Position < end)
                return Enumerable.Empty<XElement>();
            position = end;
            playingSince = null;
            return new[] { State(), Time() };
        }

        /// <summary>One pause request of the type taken (+1) or given back (-1); plays while none is held.</summary>
        public IEnumerable<XElement> PauseRequest(string type, int change)
        {
            if (string.IsNullOrEmpty(type))
                return Enumerable.Empty<XElement>();
            pauseRequests.TryGetValue(type, out int n);
            pauseRequests[type] = Math.Max(0, n + change);
            bool paused = pauseRequests.Values.Any(v => v > 0);
            if (paused == (playingSince == null))
                return new[] { Message("SetPauseRequestCount", new XAttribute(type, pauseRequests[type])) };
            position = Position;
            playingSince = paused ? (DateTime?)null : DateTime.UtcNow;
            return new[] { Message("SetPauseRequestCount", new XAttribute(type, pauseRequests[type])), State(), Time() };
        }
    }
}
