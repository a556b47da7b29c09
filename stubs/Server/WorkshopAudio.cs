// Stand-in of the biofeedback server (the host program the client connects to), not the real one.
// The sound device of a custom workshop: the server, not the client, plays a workshop's audio. It keeps
// the page's main audio (<CustomWorkshopPage PlayAudio='name'/>, PauseMainAudio, ResumeMainAudio with a
// PositionOffset in ms) and the alert sound (PlayAlertSound='name') as playing or paused at a position
// on the real clock; nothing is heard. A sound is the file of that name in the workshop data folder;
// its length is read from its WAV or Ogg (Vorbis, Opus) header. When the alert sound reaches its end the
// client is told (AlertSoundStopped). A sound with no such file, or in another format, has no known
// length: it plays on and no end is reported (the log says so).
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace BiofeedbackServerStandIn
{
    public sealed class WorkshopAudio
    {
        sealed class Sound
        {
            public string Name;
            public double? Length;
            public double Position;
            public DateTime? PlayingSince;

            public double At(DateTime now)
            {
                double at = Position + (PlayingSince == null ? 0 : (now - PlayingSince.Value).TotalSeconds);
                return Length == null ? at : Math.Min(Length.Value, at);
            }
        }

        readonly string folder;
        readonly Action<string> log;
        Sound main, alert;

        public WorkshopAudio(string folder, Action<string> log)
        {
            this.folder = folder;
            this.log = log;
        }

        /// <summary>An audio message of the client's workshop; false if the message is none.</summary>
        public bool Handle(XElement e, DateTime now)
        {
            if (e.Attribute("PlayAudio") != null)
                main = Play(e.A("PlayAudio"), "main audio", now);
            else if (e.Attribute("PlayAlertSound") != null)
                alert = Play(e.A("PlayAlertSound"), "alert sound", now);
            else if (e.A("PauseMainAudio") == "1")
            {
                if (main == null || main.PlayingSince == null)
                    log("  (no main audio playing to pause)");
                else
                {
                    main.Position = main.At(now);
                    main.PlayingSince = null;
                    log(string.Format("  (main audio '{0}' paused at {1:0.0} s)", main.Name, main.Position));
                }
            }
            else if (e.A("ResumeMainAudio") == "1")
            {
                if (main == null || main.PlayingSince != null)
                    log("  (no paused main audio to resume)");
                else
                {
                    int.TryParse(e.A("PositionOffset"), out int offset);
                    main.Position = Math.Max(0, main.Position + offset / 1000.0);
                    main.PlayingSince = now;
                    log(string.Format("  (main audio '{0}' resumed at {1:0.0} s)", main.Name, main.Position));
                }
            }
            else
                return false;
            return true;
        }

        /// <summary>Moves the sounds on to the time given; true when the alert sound has just reached its end.</summary>
        public bool Advance(DateTime now)
        {
            if (main != null && main.Length != null && main.At(now) >= main.Length)
            {
                log("  (main audio '" + main.Name + "' ended)");
                main = null;
            }
            if (alert == null || alert.Length == null || alert.At(now) < alert.Length)
                return false;
            log("  (alert sound '" + alert.Name + "' ended)");
            alert = null;
            return true;
        }

        /// <summary>Stops both sounds (the workshop or the connection ended).</summary>
        public void Stop()
        {
            if (main != null || alert != null)
                log("  (workshop audio stopped)");
            main = alert = null;
        }

        Sound Play(string name, string what, DateTime now)
        {
            var sound = new Sound { Name = name, PlayingSince = now };
            string file = Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f) // not the workshops themselves
                    .FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase))
                : null;
            if (file == null)
                log(string.Format("  ({0} '{1}' plays: no such file in {2}, length unknown, its end is not reported)", what, name, folder));
            else if ((sound.Length = ReadLength(File.ReadAllBytes(file))) == null)
                log(string.Format("  ({0} '{1}' plays from {2}: not a WAV or Ogg file, length unknown, its end is not reported)", what, name, file));
            else
                log(string.Format("  ({0} '{1}' plays from {2}, {3:0.00} s)", what, name, file, sound.Length));
            return sound;
        }

        /// <summary>The length in seconds of a WAV or Ogg (Vorbis, Opus) file, or null.</summary>
        internal static double? ReadLength(byte[] b)
        {
            if (b.Length >= 12 && Tag(b, 0, "RIFF") && Tag(b, 8, "WAVE"))
            {
                uint byteRate = 0;
                for (long i = 12; i + 8 <= b.Length; )
                {
                    int at = (int)i;
                    uint size = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at + 4));
                    if (Tag(b, at, "fmt ") && at + 20 <= b.Length)
                        byteRate = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at + 16));
                    else if (Tag(b, at, "data") && byteRate > 0)
                        return Math.Min(size, b.Length - at - 8) / (double)byteRate; // a header written before the end may hold no size
                    i += 8 + size + (size & 1); // chunks are padded to an even size
                }
                return null;
            }
            if (b.Length < 28 || !Tag(b, 0, "OggS"))
                return null;
            int p = 27 + b[26]; // the first packet, after the first page's segment table
            int last = Enumerable.Range(0, b.Length - 13).Reverse().FirstOrDefault(i => Tag(b, i, "OggS"));
            long granule = BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(last + 6));
            if (p + 16 <= b.Length && b[p] == 1 && Tag(b, p + 1, "vorbis"))
                return granule / (double)BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(p + 12));
            if (p + 12 <= b.Length && Tag(b, p, "OpusHead"))
                return (granule - BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p + 10))) / 48000.0;
            return null;
        }

        static bool Tag(byte[] b, int at, string tag)
        {
            return at + tag.Length <= b.Length && Encoding.ASCII.GetString(b, at, tag.Length) == tag;
        }
    }
}
