// Stand-in of the biofeedback server (the host program the client connects to), not the real one.
// Wire format as the client's code reads and writes it (src/RenviTor.cs, src/SVClient.MessageParsing.cs):
// packets to the client are NUL-terminated; the client's messages arrive unterminated, one after
// another, and are not always well-formed (unquoted values, stray text, culture decimal commas).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace BiofeedbackServerStandIn
{
    /// <summary>Splits the client's concatenated messages into single elements.</summary>
    public sealed class MessageScanner
    {
        readonly StringBuilder buffer = new StringBuilder();

        public void Append(string text)
        {
            buffer.Append(text);
        }

        /// <summary>Returns the next complete element's text, or null until more data arrives.</summary>
        public string Next()
        {
            string s = buffer.ToString();
            int start = s.IndexOf('<');
            if (start < 0)
            {
                buffer.Clear();
                return null;
            }
            int end = ElementEnd(s, start);
            if (end < 0)
            {
                if (start > 0)
                    buffer.Remove(0, start);
                return null;
            }
            buffer.Remove(0, end);
            return s.Substring(start, end - start);
        }

        // Index after the element that opens at 'start', or -1 while it is incomplete.
        static int ElementEnd(string s, int start)
        {
            int tagEnd = TagEnd(s, start);
            if (tagEnd < 0)
                return -1;
            if (s[tagEnd - 2] == '/' || s[start + 1] == '?' || s[start + 1] == '!')
                return tagEnd;
            string name = TagName(s, start);
            int depth = 1;
            int i = tagEnd;
            while (depth > 0)
            {
                int lt = s.IndexOf('<', i);
                if (lt < 0)
                    return -1;
                int e = TagEnd(s, lt);
                if (e < 0)
                    return -1;
                int k = SkipSpaces(s, lt + 1);
                bool closing = k < s.Length && s[k] == '/';
                string n = closing ? TagName(s, SkipSpaces(s, k + 1) - 1) : TagName(s, lt);
                if (n == name)
                {
                    if (closing)
                        depth--;
                    else if (s[e - 2] != '/')
                        depth++;
                }
                i = e;
            }
            return i;
        }

        static int SkipSpaces(string s, int i)
        {
            while (i < s.Length && s[i] == ' ')
                i++;
            return i;
        }

        // Index after the '>' closing the tag at 'lt', honouring quoted values.
        static int TagEnd(string s, int lt)
        {
            char quote = '\0';
            for (int i = lt + 1; i < s.Length; i++)
            {
                char c = s[i];
                if (quote != '\0')
                {
                    if (c == quote)
                        quote = '\0';
                }
                else if (c == '\'' || c == '"')
                {
                    if (s[i - 1] == '=' || s[i - 1] == ' ')
                        quote = c;
                }
                else if (c == '>')
                    return i + 1;
            }
            return -1;
        }

        static string TagName(string s, int lt)
        {
            int i = lt + 1;
            int b = i;
            while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '/' && s[i] != '>')
                i++;
            return s.Substring(b, i - b);
        }
    }

    /// <summary>Reads one element leniently: unquoted attribute values, stray text and bad entities pass.</summary>
    public static class LenientXml
    {
        public static XElement Parse(string text)
        {
            int pos = 0;
            return ReadElement(text, ref pos);
        }

        static XElement ReadElement(string s, ref int pos)
        {
            pos = s.IndexOf('<', pos);
            if (pos < 0)
                return null;
            pos++;
            string name = ReadName(s, ref pos);
            if (name.Length == 0)
                return null;
            var element = new XElement(XmlName(name));
            while (pos < s.Length)
            {
                SkipWhite(s, ref pos);
                if (pos >= s.Length)
                    return element;
                if (s[pos] == '/')
                {
                    pos = Math.Min(s.Length, s.IndexOf('>', pos) < 0 ? s.Length : s.IndexOf('>', pos) + 1);
                    return element;
                }
                if (s[pos] == '>')
                {
                    pos++;
                    break;
                }
                string attr = ReadName(s, ref pos);
                if (attr.Length == 0)
                {
                    pos++;
                    continue;
                }
                SkipWhite(s, ref pos);
                string value = "";
                if (pos < s.Length && s[pos] == '=')
                {
                    pos++;
                    SkipWhite(s, ref pos);
                    if (pos < s.Length && (s[pos] == '\'' || s[pos] == '"'))
                    {
                        char q = s[pos++];
                        int e = s.IndexOf(q, pos);
                        if (e < 0)
                            e = s.Length;
                        value = s.Substring(pos, e - pos);
                        pos = Math.Min(s.Length, e + 1);
                    }
                    else
                    {
                        int b = pos;
                        while (pos < s.Length && !char.IsWhiteSpace(s[pos]) && s[pos] != '>' && !(s[pos] == '/' && pos + 1 < s.Length && s[pos + 1] == '>'))
                            pos++;
                        value = s.Substring(b, pos - b);
                    }
                }
                if (element.Attribute(XmlName(attr)) == null)
                    element.SetAttributeValue(XmlName(attr), Unescape(value));
            }
            // Content up to the matching close tag.
            var text = new StringBuilder();
            while (pos < s.Length)
            {
                int lt = s.IndexOf('<', pos);
                if (lt < 0)
                {
                    text.Append(s, pos, s.Length - pos);
                    pos = s.Length;
                    break;
                }
                text.Append(s, pos, lt - pos);
                int after = lt + 1;
                SkipWhite(s, ref after);
                if (after < s.Length && s[after] == '/')
                {
                    int gt = s.IndexOf('>', after);
                    pos = gt < 0 ? s.Length : gt + 1;
                    break;
                }
                pos = lt;
                var child = ReadElement(s, ref pos);
                if (child == null)
                    break;
                element.Add(child);
            }
            string t = Unescape(text.ToString()).Trim();
            if (t.Length > 0 && t != ",")
                element.AddFirst(new XText(t));
            return element;
        }

        static string ReadName(string s, ref int pos)
        {
            int b = pos;
            while (pos < s.Length && !char.IsWhiteSpace(s[pos]) && s[pos] != '=' && s[pos] != '/' && s[pos] != '>' && s[pos] != '<')
                pos++;
            return s.Substring(b, pos - b);
        }

        static void SkipWhite(string s, ref int pos)
        {
            while (pos < s.Length && char.IsWhiteSpace(s[pos]))
                pos++;
        }

        static XName XmlName(string name)
        {
            try
            {
                return XmlConvertName(name);
            }
            catch (Exception)
            {
                return "_" + System.Xml.XmlConvert.EncodeLocalName(name);
            }
        }

        static XName XmlConvertName(string name)
        {
            int colon = name.IndexOf(':');
            if (colon >= 0)
                name = name.Substring(colon + 1);
            return XName.Get(System.Xml.XmlConvert.VerifyName(name));
        }

        static string Unescape(string s)
        {
            if (s.IndexOf('&') < 0)
                return s;
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                int semi = s[i] == '&' ? s.IndexOf(';', i) : -1;
                if (semi > i && semi - i <= 10)
                {
                    string entity = s.Substring(i + 1, semi - i - 1);
                    string rep = entity switch { "amp" => "&", "lt" => "<", "gt" => ">", "apos" => "'", "quot" => "\"", _ => null };
                    if (rep == null && entity.StartsWith("#"))
                    {
                        int code;
                        bool ok = entity.StartsWith("#x")
                            ? int.TryParse(entity.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)
                            : int.TryParse(entity.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out code);
                        if (ok && code > 0 && code < 0x110000)
                            rep = char.ConvertFromUtf32(code);
                    }
                    if (rep != null)
                    {
                        sb.Append(rep);
                        i = semi;
                        continue;
                    }
                }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }

    /// <summary>The arithmetic of the handshake and of verification, computed here as the client computes it.</summary>
    public static class Challenge
    {
        /// <summary>Three two-digit groups, each 10 to 98, as the client draws its own queries.</summary>
        public static long NewQuery()
        {
            long a = RandomNumberGenerator.GetInt32(10, 99);
            long b = RandomNumberGenerator.GetInt32(10, 99);
            long c = RandomNumberGenerator.GetInt32(10, 99);
            return a * 10000 + b * 100 + c;
        }

        static void Split(long query, out long a, out long b, out long c)
        {
            a = query / 10000;
            query -= a * 10000;
            b = query / 100;
            c = query - b * 100;
        }

        /// <summary>The plain socket response: (a+1)(b+2)(c+3).</summary>
        public static long SocketResponse(long query)
        {
            Split(query, out long a, out long b, out long c);
            return (a + 1) * (b + 2) * (c + 3);
        }

        /// <summary>The verification function with a seed: (a+1+s)(b+2+s)(c+3+s).</summary>
        public static long SeededResponse(long query, long seed)
        {
            Split(query, out long a, out long b, out long c);
            return (a + 1 + seed) * (b + 2 + seed) * (c + 3 + seed);
        }

        /// <summary>
        /// A response the client's check accepts for none of its seeds (0 registered, 1 unused trial,
        /// 2 trial): this server grants no licence, trial or feature.
        /// </summary>
        public static long Refusal(long query)
        {
            long r = 0;
            while (r == SeededResponse(query, 0) || r == SeededResponse(query, 1) || r == SeededResponse(query, 2))
                r--;
            return r;
        }
    }

    /// <summary>Numbers in and out of the wire, culture independent.</summary>
    public static class Num
    {
        public static string F(double v, int decimals = 3)
        {
            if (double.IsNaN(v) || double.IsInfinity(v))
                v = 0;
            return Math.Round(v, decimals).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The client formats floats in its own culture; a decimal comma is read as a point.</summary>
        public static bool TryParse(string s, out double v)
        {
            v = 0;
            if (string.IsNullOrWhiteSpace(s))
                return false;
            return double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        public static double Parse(string s, double fallback)
        {
            return TryParse(s, out double v) ? v : fallback;
        }
    }

    static class XExt
    {
        public static string A(this XElement e, string name)
        {
            return (string)e.Attribute(name);
        }

        public static string Compact(this XElement e)
        {
            return e.ToString(SaveOptions.DisableFormatting);
        }
    }
}
