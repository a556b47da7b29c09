/*
 * Serves recorded session data for playback by reading a small text index of byte offsets and
 * lengths, then loading single XML fragments from a data file on demand. The constructor parses
 * the index into offset tables and opens the data file. Timestamps, comments, markers and
 * per-measurement channels are each parsed the first time they are asked for, then cached. Every
 * load goes through LoadXML, which seeks the one shared FileStream and replaces the one shared
 * XmlDocument, so a fragment must be fully read before the next load begins. Channel objects hold
 * their parsed arrays and call back into the provider to fill them, and time-based lookups map a
 * time to a position in the shared timestamp array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using TeldeTix.Biofeedback;
using TeldeTix.Collections;
using TeldeTix.Data;
using static TeldeTix.Math;
using UnityEngine;
using URange = TeldeTix.Math.Range;

namespace TeldeTix.SessionPlayback
{
    /// <summary>
    /// Disposing closes the data file. After that, anything not yet loaded comes back empty, while
    /// results already cached stay available.
    /// </summary>
    public class DefaultSessionPlaybackDataProvider : ISessionPlaybackDataProvider, IDisposable
    {
        #region Inits
        /// <summary>
        /// Marker lists per measurement id, filled by GetMarkers. An id with no markers is still
        /// stored, with an empty list, so its fragment is not looked up again.
        /// </summary>
        private readonly Dictionary<string, Collections.IReadOnlyList<SessionMarker>> markers =
            new Dictionary<string, Collections.IReadOnlyList<SessionMarker>>();
        /// <summary>
        /// Scalar channel objects per measurement id. DoGetScalarDataChannel creates them only for
        /// ids present in dataChannelXMLIndex and hands back the same object on later requests, so
        /// its loaded Values are reused.
        /// </summary>
        private readonly Dictionary<string, ConcreteScalarDataChannel> scalarDataChannels =
            new Dictionary<string, ConcreteScalarDataChannel>();
        /// <summary>
        /// Spectral channel objects per measurement id, created and reused by
        /// DoGetSpectralDataChannel in the same way as the scalar ones.
        /// </summary>
        private readonly Dictionary<string, ConcreteSpectralDataChannelV2> spectralDataChannels =
            new Dictionary<string, ConcreteSpectralDataChannelV2>();

        /// <summary>
        /// Location of one XML fragment in the playback data file, as read from the index. pos is
        /// the byte offset that LoadXML seeks to from the start of the file, and size is the number
        /// of bytes it reads from there.
        /// </summary>
        private struct XMLElementIndexEntry
        {
            public int pos;
            public int size;
        }

        /// <summary>
        /// Separates the fields of each index line. Runs of this character count as one separator
        /// because NextNonEmptyToken skips them.
        /// </summary>
        private const char TokenSeparator = ' ';

        /// <summary>
        /// Filled from the second line of the index, and the comments entry from the third. Both
        /// keep their default values when parsing stops before those lines.
        /// </summary>
        private readonly XMLElementIndexEntry timeStampsXMLIndexEntry;
        private readonly XMLElementIndexEntry commentsXMLIndexEntry;
        /// <summary>
        /// Byte locations of marker fragments keyed by measurement id, taken from the index lines
        /// between the comments line and the line holding only '!'.
        /// </summary>
        private readonly Dictionary<string, XMLElementIndexEntry> markerXMLIndex =
            new Dictionary<string, XMLElementIndexEntry>();
        /// <summary>
        /// Byte locations of data channel fragments keyed by measurement id, taken from the index
        /// lines after '!'. Its keys decide which ids can get a channel object and what
        /// AllMeasurements lists.
        /// </summary>
        private readonly Dictionary<string, XMLElementIndexEntry> dataChannelXMLIndex =
            new Dictionary<string, XMLElementIndexEntry>();
        private readonly Collections.IReadOnlyCollection<string> allMeasurements;

        /// <summary>
        /// Parsed timestamps shared by every channel and loaded once by TimeStampsInternal. Channel
        /// value arrays are sized from its length, and the nearest-time lookups binary-search it,
        /// so they rely on it being in ascending order.
        /// </summary>
        private float[] timeStampsInternal;
        /// <summary>
        /// Read-only view over timeStampsInternal, created once by the TimeStamps property.
        /// </summary>
        private Collections.IReadOnlyList<float> timeStampsPublic;
        /// <summary>
        /// Parsed session comments, loaded once by the Comments property.
        /// </summary>
        private Collections.IReadOnlyList<SessionComment> comments;

        /// <summary>
        /// Requires the index file plus either a compressed or a plain data file next to the
        /// session file. The data file name given to the constructor is passed separately from this
        /// check.
        /// </summary>
        public static bool SessionHasPlaybackData(string sessionFilename)
        {
            return File.Exists(sessionFilename + ".pb.index") &&
                   (File.Exists(sessionFilename + ".pb.zip") ||
                    File.Exists(sessionFilename + ".pb"));
        }

        /// <summary>
        /// Weaker check that only looks for the index file, so it can be true when no data file
        /// exists.
        /// </summary>
        public static bool SessionMayHavePlaybackData(string sessionFilename)
        {
            return File.Exists(sessionFilename + ".pb.index");
        }

        /// <summary>
        /// The decoder keeps state across the chunked reads in LoadXML, so a multi-byte UTF-8
        /// character split between two reads is still decoded whole. It is reset at the start of
        /// each load so state never leaks between fragments.
        /// </summary>
        private readonly System.Text.Decoder utf8Decoder = Encoding.UTF8.GetDecoder();
        /// <summary>
        /// Reused for every fragment. With XmlResolver set to null, external resources referenced
        /// by the XML are not resolved while loading.
        /// </summary>
        private readonly XmlDocument xmlDocument = new XmlDocument { XmlResolver = null };
        /// <summary>
        /// Holds each raw chunk of at most 4096 bytes read from fileStream.
        /// </summary>
        private readonly byte[] fileStreamBuffer = new byte[4096];
        /// <summary>
        /// Not readonly because LoadXML enlarges it when a chunk decodes to more characters than it
        /// can hold.
        /// </summary>
        private char[] decoderBuffer = new char[4096];
        /// <summary>
        /// Collects the decoded text of the current fragment before it is handed to xmlDocument.
        /// </summary>
        private readonly StringBuilder xmlBuffer = new StringBuilder();
        /// <summary>
        /// Stays null when the index cannot be read or its first two lines are invalid. Every
        /// loader checks for null and then returns empty results.
        /// </summary>
        private FileStream fileStream;

        private DefaultSessionPlaybackDataProvider()
        {
        }

        /// <summary>
        /// Parses the index file one line at a time. Line one must be the signature v1, line two
        /// holds the timestamp fragment's offset and size, and line three the comments fragment's.
        /// Marker entries of the form id offset size follow until a line holding only '!', and
        /// every later line is a data channel entry of the same form. A bad signature or timestamp
        /// line ends construction without opening the data file, while bad later lines are logged
        /// and skipped. Any exception, such as a missing file, is logged rather than thrown.
        /// </summary>
        public DefaultSessionPlaybackDataProvider(string sessionFilename, string playbackDataFilename)
        {
            // Wraps the key collection of dataChannelXMLIndex, which the index loop below fills.
            allMeasurements = new ReadOnlyCollectionView<string>(dataChannelXMLIndex.Keys);

            string s;

            try
            {
                /* Read index file */
                using (var reader = File.OpenText(sessionFilename + ".pb.index"))
                {
                    int lineNumber = 0;
                    bool parsingMarkers = false;
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        lineNumber++;
                        if (lineNumber == 1)
                        {
                            /* The file signature */
                            if (line != "v1")
                            {
                                Debug.LogError($"Unknown index file signature {line}");
                                // Returning here skips opening the data file, so fileStream stays
                                // null and the provider reports no data at all.
                                return;
                            }
                        }
                        else if (lineNumber == 2)
                        {
                            /* Timestamps data location */
                            int pos = 0;
                            // Trace for the line "128 4096": the first token parses to pos 128 and
                            // the second to size 4096. Any tokens after these two are ignored.
                            if ((s = NextNonEmptyToken(line, TokenSeparator, ref pos)) == null ||
                                !int.TryParse(s, out timeStampsXMLIndexEntry.pos))
                            {
                                Debug.LogError($"Error parsing line {lineNumber} {line}");
                                return;
                            }

                            if ((s = NextNonEmptyToken(line, TokenSeparator, ref pos)) == null ||
                                !int.TryParse(s, out timeStampsXMLIndexEntry.size))
                            {
                                Debug.LogError($"Error parsing line {lineNumber} {line}");
                                return;
                            }
                        }
                        else if (lineNumber == 3)
                        {
                            /* Comments data location */
                            parsingMarkers = true;
                            int pos = 0;
                            if ((s = NextNonEmptyToken(line, TokenSeparator, ref pos)) == null ||
                                !int.TryParse(s, out commentsXMLIndexEntry.pos))
                            {
                                Debug.LogError($"Error parsing line {lineNumber} {line}");
                                continue;
                            }

                            if ((s = NextNonEmptyToken(line, TokenSeparator, ref pos)) == null ||
                                !int.TryParse(s, out commentsXMLIndexEntry.size))
                            {
                                Debug.LogError($"Error parsing line {lineNumber} {line}");
                                continue;
                            }
                        }
                        else if (parsingMarkers)
                        {
                            // A line consisting only of '!' ends the marker section, and every
                            // later line goes to the data channel branch.
                            if (line == "!")
                            {
                                parsingMarkers = false;
                            }
                            else
                            {
                                int pos = 0;
                                string markerId;
                                if ((markerId = NextNonEmptyToken(line, TokenSeparator, ref pos)) == null)
                                {
                                    Debug.LogError($"Error parsing line {lineNumber} {line}");
                                    continue;
                                }
                                XMLElementIndexEntry indexEntry;
                                if ((s = NextNonEmptyToken(line, TokenSeparator, ref pos)) == null ||
                                    !int.TryParse(s, out indexEntry.pos))
                                {
                                    Debug.LogError($"Error parsing line {lineNumber} {line}");
                                    continue;
                                }

                                if ((s = NextNonEmptyToken(line, TokenSeparator, ref pos)) == null ||
                                    !int.TryParse(s, out indexEntry.size))
                                {
                                    Debug.LogError($"Error parsing line {lineNumber} {line}");
                                    continue;
                                }

                                // Dictionary.Add throws on a repeated id. The exception is logged
                                // and the first entry for that id is kept.
                                try
                                {
                                    markerXMLIndex.Add(markerId, indexEntry);
                                }
                                catch (Exception e)
                                {
                                    Debug.LogException(e);
                                }
                            }
                        }
                        else
                        {
                            int pos = 0;
                            string measurementId;
                            if ((measurementId = NextNonEmptyToken(line, TokenSeparator, ref pos)) == null)
                            {
                                Debug.LogError($"Error parsing line {lineNumber} {line}");
                                continue;
                            }
                            XMLElementIndexEntry indexEntry;
                            if ((s = NextNonEmptyToken(line, TokenSeparator, ref pos)) == null ||
                                !int.TryParse(s, out indexEntry.pos))
                            {
                                Debug.LogError($"Error parsing line {lineNumber} {line}");
                                continue;
                            }

                            if ((s = NextNonEmptyToken(line, TokenSeparator, ref pos)) == null ||
                                !int.TryParse(s, out indexEntry.size))
                            {
                                Debug.LogError($"Error parsing line {lineNumber} {line}");
                                continue;
                            }

                            try
                            {
                                // A repeated measurement id throws here as well, so the first
                                // entry wins and the duplicate is only logged.
                                dataChannelXMLIndex.Add(measurementId, indexEntry);
                            }
                            catch (Exception e)
                            {
                                Debug.LogException(e);
                            }
                        }
                    }
                }

                // Opened only after the whole index has been read, and kept open until Dispose so
                // each lazy load can seek into it.
                fileStream = File.OpenRead(playbackDataFilename);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        private static bool Split(string stringToSplit, char separator, out string part1, out string part2)
        {
            part1 = null;
            part2 = null;

            int separatorPos = stringToSplit.IndexOf(separator);
            if (separatorPos < 0)
                return false;

            if (separatorPos == 0)
            {
                part1 = "";
                part2 = stringToSplit;
            }
            else if (separatorPos == stringToSplit.Length - 1)
            {
                part1 = stringToSplit;
                part2 = "";
            }
            else
            {
                part1 = stringToSplit.Substring(0, separatorPos);
                part2 = stringToSplit.Substring(separatorPos + 1);
            }

            return true;
        }

        private static bool Split(
            string stringToSplit, char separator, out string part1, out string part2, out string part3)
        {
            part3 = null;
            if (!Split(stringToSplit, separator, out part1, out part2))
                return false;
            return Split(part2, separator, out part2, out part3);
        }

        /// <summary>
        /// Returns successive tokens and moves index past each one; null means no more tokens.
        /// Trace for "  12  34" with index 0: the leading separators are skipped to 2, the token is
        /// "12" and index becomes 4. The next call skips to 6 and returns "34" with index 8, and a
        /// third call returns null.
        /// </summary>
        private static string NextNonEmptyToken(string str, char separator, ref int index)
        {
            return NextToken(str, separator, ref index, false);
        }

        /// <summary>
        /// A negative index or a null string yields null. In the non-empty mode, separators at
        /// index are skipped first. The token then runs to the next separator or to the end of the
        /// string, and index is left on that separator so the next call skips it.
        /// </summary>
        private static string NextToken(string str, char separator, ref int index, bool allowEmpty)
        {
            if (index < 0 || str == null)
            {
                return null;
            }

            if (!allowEmpty)
            {
                while (index < str.Length)
                {
                    if (str[index] != separator)
                        break;
                    index++;
                }
            }

            // Reached when only separators remained, so a string that ends in separators gives no
            // trailing token.
            if (index >= str.Length)
                return null;

            int sepPos = str.IndexOf(separator, index);

            string result;
            if (sepPos < 0)
            {
                result = str.Substring(index);
                index = str.Length;
            }
            else if (sepPos == index)
            {
                result = "";
                index = sepPos + 1;
            }
            else
            {
                result = str.Substring(index, sepPos - index);
                index = sepPos;
            }

            return result;
        }

        /// <summary>
        /// Splits str into tokens and converts each with parseValue, which also receives the
        /// token's position. With a supplied array the result has exactly its length: surplus
        /// tokens are dropped and missing ones are filled with defaultValue, so "1 2" into a
        /// length-4 array gives 1, 2, default, default. Without an array, a list grows to fit every
        /// token. No tokens at all returns null, even when an array was supplied.
        /// </summary>
        private static T[] ParseValues<T>(
            string str, T[] parsedValues, char separator, Func<int, string, T> parseValue,
            T defaultValue = default(T))
        {
            int tokenPos = 0;
            string token;
            int numValues = 0;
            List<T> values = null;

            while ((token = NextNonEmptyToken(str, separator, ref tokenPos)) != null)
            {
                T value = parseValue(numValues, token);

                if (parsedValues != null)
                {
                    if (numValues == parsedValues.Length)
                        break;

                    parsedValues[numValues] = value;
                }
                else
                {
                    if (values == null)
                    {
                        values = new List<T>();
                    }

                    values.Add(value);
                }

                ++numValues;
            }

            if (numValues == 0)
                return null;

            if (parsedValues != null)
            {
                for (; numValues < parsedValues.Length; numValues++)
                {
                    parsedValues[numValues] = defaultValue;
                }
            }

            // values is only created when no array was passed in, so this returns either the
            // caller's array, filled in place, or a new array holding exactly the parsed tokens.
            return values == null ? parsedValues : values.ToArray();
        }

        /// <summary>
        /// Same tokenising and filling as the string overload, applied to the element's InnerText.
        /// When no array is supplied, it sizes one from the element's Count attribute, or failing
        /// that its Size attribute, at the first token. A Count of 3 with five tokens keeps three
        /// values; a Count of 5 with three tokens pads two slots with defaultValue. Without either
        /// attribute the values grow into a list.
        /// </summary>
        private static T[] ParseValues<T>(
            XmlNode xmlElement, T[] parsedValues, char separator, Func<int, string, T> parseValue,
            T defaultValue = default(T))
        {
            string elementText = xmlElement.InnerText;

            int tokenPos = 0;
            string token;
            int numValues = 0;
            List<T> values = null;

            while ((token = NextNonEmptyToken(elementText, separator, ref tokenPos)) != null)
            {
                // Done only once, at the first token, so an element with no tokens returns null
                // without reading either attribute.
                if (numValues == 0 && parsedValues == null)
                {
                    XmlAttribute attr = xmlElement.Attributes["Count"];
                    if (attr != null && attr.Value.Length != 0)
                    {
                        if (int.TryParse(attr.Value, out int size))
                        {
                            parsedValues = new T[size];
                        }
                        else
                        {
                            // An unparseable Count is only logged. Size is tried next, and the
                            // list fallback still remains.
                            Debug.LogError($"Error parsing Count attribute {attr.Value}");
                        }
                    }
                    if (parsedValues == null)
                    {
                        attr = xmlElement.Attributes["Size"];
                        if (attr != null && attr.Value.Length != 0)
                        {
                            if (int.TryParse(attr.Value, out int size))
                            {
                                parsedValues = new T[size];
                            }
                            else
                            {
                                Debug.LogError($"Error parsing Size attribute {attr.Value}");
                            }
                        }
                    }
                }

                T value = parseValue(numValues, token);

                if (parsedValues != null)
                {
                    if (numValues == parsedValues.Length)
                        break;

                    parsedValues[numValues] = value;
                }
                else
                {
                    if (values == null)
                    {
                        values = new List<T>();
                    }

                    values.Add(value);
                }

                ++numValues;
            }

            if (numValues == 0)
                return null;

            if (parsedValues != null)
            {
                for (; numValues < parsedValues.Length; numValues++)
                {
                    parsedValues[numValues] = defaultValue;
                }
            }

            return values == null ? parsedValues : values.ToArray();
        }

        /// <summary>
        /// Returns the frequency bins of a spectral channel, or null when neither form is usable. A
        /// non-empty Frequencies attribute is split into values, with unreadable entries becoming
        /// NaN. Otherwise FrequencyCount, StartFrequency and FrequencyStep build an evenly spaced
        /// list: count 3, start 1.5 and step 0.5 give 1.5, 2.0, 2.5.
        /// </summary>
        private static float[] ParseFrequencies(XmlNode xmlNode, char separator)
        {
            /* Option 1: Frequencies are listed as a separated list */
            float[] frequencies = null;
            XmlAttribute freqSpec = xmlNode.Attributes["Frequencies"];
            if (freqSpec != null && freqSpec.Value.Length != 0)
            {
                frequencies = ParseValues(freqSpec.Value, null, separator,
                    (i, s) => float.TryParse(s, out float f) ? f : float.NaN, float.NaN);
                // A Frequencies attribute made only of separators parses to null and falls through
                // to the count, start and step form.
                if (frequencies != null)
                {
                    return frequencies;
                }
            }

            /* Option 2: Frequencies specified by frequency count, start frequency and frequency step */
            XmlAttribute freqAttribute = xmlNode.Attributes["FrequencyCount"];
            if (freqAttribute == null)
                return null;
            if (freqAttribute.Value.Length == 0)
                return null;
            if (!int.TryParse(freqAttribute.Value, out int freqCount))
                return null;
            if (freqCount <= 0)
                return null;

            freqAttribute = xmlNode.Attributes["StartFrequency"];
            if (freqAttribute == null)
                return null;
            if (freqAttribute.Value.Length == 0)
                return null;
            if (!float.TryParse(freqAttribute.Value, out float startFreq))
                return null;

            freqAttribute = xmlNode.Attributes["FrequencyStep"];
            if (freqAttribute == null)
                return null;
            if (freqAttribute.Value.Length == 0)
                return null;
            if (!float.TryParse(freqAttribute.Value, out float freqStep))
                return null;
            // A negative step is rejected, and a zero step is accepted only for a single bin, so
            // multi-bin lists are built with a positive step.
            if (freqStep < 0)
                return null;
            if (freqStep == 0 && freqCount != 1)
                return null;

            // Built by repeated addition, so float rounding in each step carries into the later
            // bins.
            frequencies = new float[freqCount];
            frequencies[0] = startFreq;
            for (int freqIndex = 1; freqIndex < frequencies.Length; freqIndex++)
            {
                frequencies[freqIndex] = frequencies[freqIndex - 1] + freqStep;
            }

            return frequencies;
        }

        /// <summary>
        /// Reads exactly indexEntry.size bytes starting at byte indexEntry.pos, decodes them as
        /// UTF-8 and parses the text into the shared xmlDocument, replacing whatever it held. A
        /// file that ends early stops the loop, and whatever was read is parsed. LoadXml throws on
        /// malformed XML, and every caller wraps the load in try/catch.
        /// </summary>
        private void LoadXML(XMLElementIndexEntry indexEntry)
        {
            xmlBuffer.Clear();
            // Reserves about one character per byte. Multi-byte characters only make the decoded
            // text shorter than size.
            xmlBuffer.EnsureCapacity(indexEntry.size);
            utf8Decoder.Reset();
            fileStream.Seek(indexEntry.pos, SeekOrigin.Begin);

            // indexEntry is a struct copy, so counting size down here leaves the stored index
            // entry unchanged.
            while (indexEntry.size > 0)
            {
                int readCount = fileStream.Read(
                    fileStreamBuffer,
                    0,
                    System.Math.Min(fileStreamBuffer.Length, indexEntry.size));

                // Read returns 0 only at the end of the file, so this stops a fragment whose
                // recorded size runs past the file's end.
                if (readCount == 0)
                    break;

                indexEntry.size -= readCount;

                try
                {
                    // When decoderBuffer is too small for a chunk, GetChars throws
                    // ArgumentException. The handler below sizes the buffer with GetCharCount and
                    // decodes the same chunk again.
                    int decodeCount = utf8Decoder.GetChars(fileStreamBuffer, 0, readCount, decoderBuffer, 0);
                    xmlBuffer.Append(decoderBuffer, 0, decodeCount);
                }
                catch (ArgumentException)
                {
                    int charCount = utf8Decoder.GetCharCount(fileStreamBuffer, 0, readCount);
                    Array.Resize(ref decoderBuffer, charCount);
                    int decodeCount = utf8Decoder.GetChars(fileStreamBuffer, 0, readCount, decoderBuffer, 0);
                    xmlBuffer.Append(decoderBuffer, 0, decodeCount);
                }
            }

            xmlDocument.LoadXml(xmlBuffer.ToString());
        }

        /// <summary>
        /// Fills a scalar channel's Values, Low, High, SensorTypes and IndexRanges from its
        /// fragment. Values has one slot per timestamp. Each space-separated token is either a
        /// number, a number prefixed by '#' that is flagged as an error, or '#' alone or
        /// unparseable text meaning no data. Any failure leaves Values as an empty array rather
        /// than null, so callers that test for null do not retry the load.
        /// </summary>
        private void LoadDataChannel(ConcreteScalarDataChannel dataChannel)
        {
            // Reading TimeStampsInternal here forces the timestamp fragment to load before this
            // channel's fragment. Later uses of TimeStampsInternal in this method then come from
            // the cache and do not overwrite xmlDocument.
            if (fileStream == null || TimeStampsInternal.Length == 0)
            {
                dataChannel.Values = Array.Empty<DataChannelValue>();
                return;
            }

            if (!dataChannelXMLIndex.TryGetValue(dataChannel.MeasurementId, out XMLElementIndexEntry indexEntry))
            {
                dataChannel.Values = Array.Empty<DataChannelValue>();
                return;
            }

            try
            {
                LoadXML(indexEntry);
                XmlElement xmlElement = xmlDocument.DocumentElement;

                XmlAttribute attr = xmlElement.Attributes["IsSpectral"];
                // A missing IsSpectral attribute is treated as scalar, and any value other than
                // "0" rejects the channel.
                if (attr != null && attr.Value != "0")
                {
                    Debug.LogError($"Data channel {dataChannel.MeasurementId} is not scalar");
                    dataChannel.Values = Array.Empty<DataChannelValue>();
                    return;
                }

                // Low and High are optional and stay NaN when absent or unreadable.
                // GetMeasurementRange treats NaN in either one as no range.
                attr = xmlElement.Attributes["Low"];
                if (attr != null)
                {
                    if (attr.Value.Length != 0)
                    {
                        if (float.TryParse(attr.Value, out float low))
                        {
                            dataChannel.Low = low;
                        }
                        else
                        {
                            Debug.LogWarning($"Error parsing data channel {dataChannel.MeasurementId} Low attribute {attr.Value}");
                        }
                    }
                    else
                    {
                        Debug.LogWarning($"Data channel {dataChannel.MeasurementId} Low attribute is empty");
                    }
                }

                attr = xmlElement.Attributes["High"];
                if (attr != null)
                {
                    if (attr.Value.Length != 0)
                    {

                        if (float.TryParse(attr.Value, out float high))
                        {
                            dataChannel.High = high;
                        }
                        else
                        {
                            Debug.LogWarning($"Error parsing data channel {dataChannel.MeasurementId} High attribute {attr.Value}");
                        }
                    }
                    else
                    {
                        Debug.LogWarning($"Data channel {dataChannel.MeasurementId} High attribute is empty");
                    }
                }

                // Reads SensorType, then SensorType1, SensorType2 and so on, stopping at the first
                // missing numbered attribute; the unnumbered one may be absent. Names that do not
                // parse as a DeviceSensorType are logged and skipped, and the set drops
                // duplicates.
                HashSet<DeviceSensorType> sensorTypes = null;
                for (int i = 0;; ++i)
                {
                    string attrName = "SensorType";
                    if (i != 0)
                    {
                        attrName += i;
                    }

                    attr = xmlElement.Attributes[attrName];
                    if (attr == null)
                    {
                        if (i == 0)
                            continue;
                        break;
                    }
                    if (!string.IsNullOrEmpty(attr.Value))
                    {
                        try
                        {
                            DeviceSensorType sensorType = (DeviceSensorType)Enum.Parse(typeof(DeviceSensorType), attr.Value);
                            if (sensorTypes == null)
                            {
                                sensorTypes = new HashSet<DeviceSensorType>();
                            }

                            sensorTypes.Add(sensorType);
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }
                    }
                }
                dataChannel.SensorTypes = sensorTypes != null
                    ? new ReadOnlyCollectionView<DeviceSensorType>(sensorTypes)
                    : ReadOnlyCollectionView<DeviceSensorType>.Empty;

                // Runs of consecutive positions that either have data or lack it.
                // UpdateIndexRanges collects them as each token is converted, and
                // currentIndexRange is the run still open.
                List<IndexRange> indexRanges = null;
                IndexRange currentIndexRange = IndexRange.Empty;
                // Sized to the timestamp count so that ParseValues fills it in place. Surplus
                // tokens are dropped, and positions without a token get a default DataChannelValue
                // with no run recorded for them.
                dataChannel.Values = new DataChannelValue[TimeStampsInternal.Length];
                dataChannel.Values = ParseValues(xmlElement, dataChannel.Values, ' ',
                    (i, s) =>
                    {
                        bool isError = false;
                        // Trace for the token "#2.5": the '#' is stripped, 2.5 parses, and the
                        // value is returned with IsError set and counted as data in the runs. The
                        // token "#" alone returns a default value and counts as no data.
                        if (s[0] == '#')
                        {
                            if (s.Length == 1)
                            {
                                UpdateIndexRanges(ref currentIndexRange, ref indexRanges, i, true);
                                return default;
                            }
                            s = s.Substring(1);
                            isError = true;
                        }

                        if (!float.TryParse(s, out var value))
                        {
                            UpdateIndexRanges(ref currentIndexRange, ref indexRanges, i, true);
                            return default;
                        }

                        var result = new DataChannelValue(value) {IsError = isError};
                        UpdateIndexRanges(ref currentIndexRange, ref indexRanges, i, false);
                        return result;
                    }) ?? Array.Empty<DataChannelValue>();
                // Closes the open run. Trace for the tokens "1 # 2 3": position 0 opens a data
                // run, 1 closes it and opens a no-data run, 2 closes that and opens a data run,
                // and 3 extends it. This step then adds the last run, giving 0-0 data, 1-1 no data
                // and 2-3 data.
                if (!currentIndexRange.IsEmpty)
                {
                    if (indexRanges != null)
                    {
                        indexRanges.Add(currentIndexRange);
                        dataChannel.IndexRanges = indexRanges.ToArray();
                    }
                    else
                    {
                        dataChannel.IndexRanges = new[]{currentIndexRange};
                    }
                }
                else
                {
                    // IndexRanges is null when no token was converted at all.
                    dataChannel.IndexRanges = indexRanges != null ? indexRanges.ToArray() : null;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                dataChannel.Values = Array.Empty<DataChannelValue>();
            }
        }

        private void LoadDataChannel(ConcreteSpectralDataChannelV1 dataChannel)
        {
            if (fileStream == null || TimeStampsInternal.Length == 0)
            {
                dataChannel.Values = Array.Empty<ConcreteSpectralDataChannelV1.Value>();
                return;
            }

            if (!dataChannelXMLIndex.TryGetValue(dataChannel.MeasurementId, out XMLElementIndexEntry indexEntry))
            {
                dataChannel.Values = Array.Empty<ConcreteSpectralDataChannelV1.Value>();
                return;
            }

            try
            {
                LoadXML(indexEntry);
                XmlElement xmlElement = xmlDocument.DocumentElement;
                XmlAttribute attr = xmlElement.Attributes["IsSpectral"];

                if (attr == null)
                {
                    Debug.LogError($"Attribute IsSpectral not found for data channel {dataChannel.MeasurementId}");
                    dataChannel.Values = Array.Empty<ConcreteSpectralDataChannelV1.Value>();
                    return;
                }

                if (attr.Value != "1")
                {
                    Debug.LogError($"Data channel {dataChannel.MeasurementId} is not spectral");
                    dataChannel.Values = Array.Empty<ConcreteSpectralDataChannelV1.Value>();
                    return;
                }

                attr = xmlElement.Attributes["Low"];
                if (attr != null)
                {
                    if (attr.Value.Length != 0)
                    {
                        if (float.TryParse(attr.Value, out float low))
                        {
                            dataChannel.Low = low;
                        }
                        else
                        {
                            Debug.LogWarning($"Error parsing data channel {dataChannel.MeasurementId} Low attribute {attr.Value}");
                        }
                    }
                    else
                    {
                        Debug.LogWarning($"Data channel {dataChannel.MeasurementId} Low attribute is empty");
                    }
                }

                attr = xmlElement.Attributes["High"];
                if (attr != null)
                {
                    if (attr.Value.Length != 0)
                    {

                        if (float.TryParse(attr.Value, out float high))
                        {
                            dataChannel.High = high;
                        }
                        else
                        {
                            Debug.LogWarning($"Error parsing data channel {dataChannel.MeasurementId} High attribute {attr.Value}");
                        }
                    }
                    else
                    {
                        Debug.LogWarning($"Data channel {dataChannel.MeasurementId} High attribute is empty");
                    }
                }

                HashSet<DeviceSensorType> sensorTypes = null;
                for (int i = 0;; ++i)
                {
                    string attrName = "SensorType";
                    if (i != 0)
                    {
                        attrName += i;
                    }

                    attr = xmlElement.Attributes[attrName];
                    if (attr == null)
                    {
                        if (i == 0)
                            continue;
                        break;
                    }
                    if (!string.IsNullOrEmpty(attr.Value))
                    {
                        try
                        {
                            DeviceSensorType sensorType = (DeviceSensorType)Enum.Parse(typeof(DeviceSensorType), attr.Value);
                            if (sensorTypes == null)
                            {
                                sensorTypes = new HashSet<DeviceSensorType>();
                            }

                            sensorTypes.Add(sensorType);
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }
                    }
                }
                dataChannel.SensorTypes = sensorTypes != null
                    ? new ReadOnlyCollectionView<DeviceSensorType>(sensorTypes)
                    : ReadOnlyCollectionView<DeviceSensorType>.Empty;

                var xmlNodeList = xmlElement.ChildNodes;
                int index = 0;
                foreach (XmlNode xmlNode in xmlNodeList)
                {
                    if (xmlNode.Name != "Value")
                        continue;
                    if (xmlNode.InnerText.Length == 0)
                    {
                        if (index == TimeStampsInternal.Length - 1)
                            break;
                        index++;
                        continue;
                    }

                    if (dataChannel.Values == null)
                    {
                        dataChannel.Values = new ConcreteSpectralDataChannelV1.Value[TimeStampsInternal.Length];
                    }

                    ref var valueIndex = ref dataChannel.Values[index];
                    valueIndex.item = ParseValues<Vector2?>(xmlNode, null, '|',
                        (i, s) =>
                        {
                            int tokenPos = 0;
                            string token;
                            var value = Vector2.zero;
                            if ((token = NextNonEmptyToken(s, ':', ref tokenPos)) == null ||
                                !float.TryParse(token, out value.x))
                            {
                                return null;
                            }

                            if ((token = NextNonEmptyToken(s, ':', ref tokenPos)) == null ||
                                !float.TryParse(token, out value.y))
                            {
                                return null;
                            }

                            return value;
                        });

                    dataChannel.Values[index].numActualItems = 0;
                    if (dataChannel.Values[index].item != null)
                    {
                        for (int i = 0; i < dataChannel.Values[index].item.Length; ++i)
                        {
                            if (dataChannel.Values[index].item[i].HasValue)
                            {
                                dataChannel.Values[index].numActualItems++;
                            }
                        }
                    }

                    if (index == TimeStampsInternal.Length - 1)
                        break;
                    index++;
                }

                if (dataChannel.Values == null)
                {
                    dataChannel.Values = Array.Empty<ConcreteSpectralDataChannelV1.Value>();
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                dataChannel.Values = Array.Empty<ConcreteSpectralDataChannelV1.Value>();
            }
        }

        /// <summary>
        /// Extends the open run when position valueNodeIndex has the same data state as the run.
        /// Otherwise it pushes the open run onto indexRanges, creating the list on first use, and
        /// starts a new one-position run. An empty currentIndexRange means nothing has been seen
        /// yet, so the first position just opens a run. Callers pass positions in increasing order,
        /// and a run stores only Start and End, so a skipped position would be absorbed into the
        /// run.
        /// </summary>
        private static void UpdateIndexRanges(
            ref IndexRange currentIndexRange, ref List<IndexRange> indexRanges, int valueNodeIndex, bool noData)
        {
            if (currentIndexRange.IsEmpty)
            {
                currentIndexRange.Start = valueNodeIndex;
                currentIndexRange.End = valueNodeIndex;
                currentIndexRange.NoData = noData;
                return;
            }

            if (noData != currentIndexRange.NoData)
            {
                if (indexRanges == null)
                {
                    indexRanges = new List<IndexRange>();
                }

                indexRanges.Add(currentIndexRange);
                currentIndexRange.Start = valueNodeIndex;
                currentIndexRange.End = valueNodeIndex;
                currentIndexRange.NoData = noData;
                return;
            }

            currentIndexRange.End = valueNodeIndex;
        }

        /// <summary>
        /// Fills a spectral channel from its fragment. IsSpectral must be exactly "1" and the
        /// frequency bins must be found, otherwise the channel gets empty values. Each child
        /// element named Value maps to the next timestamp position in document order and holds one
        /// space-separated amplitude per frequency bin. Low, High and sensor types are read as for
        /// scalar channels.
        /// </summary>
        private void LoadDataChannel(ConcreteSpectralDataChannelV2 dataChannel)
        {
            if (fileStream == null || TimeStampsInternal.Length == 0)
            {
                dataChannel.Values = Array.Empty<ConcreteSpectralDataChannelV2.Value>();
                return;
            }

            if (!dataChannelXMLIndex.TryGetValue(dataChannel.MeasurementId, out XMLElementIndexEntry indexEntry))
            {
                dataChannel.Values = Array.Empty<ConcreteSpectralDataChannelV2.Value>();
                return;
            }

            try
            {
                LoadXML(indexEntry);
                XmlElement xmlElement = xmlDocument.DocumentElement;
                XmlAttribute attr = xmlElement.Attributes["IsSpectral"];

                if (attr == null)
                {
                    Debug.LogError($"Attribute IsSpectral not found for data channel {dataChannel.MeasurementId}");
                    dataChannel.Values = Array.Empty<ConcreteSpectralDataChannelV2.Value>();
                    return;
                }

                if (attr.Value != "1")
                {
                    Debug.LogError($"Data channel {dataChannel.MeasurementId} is not spectral");
                    dataChannel.Values = Array.Empty<ConcreteSpectralDataChannelV2.Value>();
                    return;
                }

                // Read before Low and High, so a channel without usable frequencies keeps NaN
                // bounds and gives no range in GetMeasurementRange.
                dataChannel.Frequencies = ParseFrequencies(xmlElement, ' ');
                if (dataChannel.Frequencies == null)
                {
                    Debug.LogError($"Error finding and parsing frequencies for data channel {dataChannel.MeasurementId}");
                    dataChannel.Values = Array.Empty<ConcreteSpectralDataChannelV2.Value>();
                    return;
                }

                attr = xmlElement.Attributes["Low"];
                if (attr != null)
                {
                    if (attr.Value.Length != 0)
                    {
                        if (float.TryParse(attr.Value, out float low))
                        {
                            dataChannel.Low = low;
                        }
                        else
                        {
                            Debug.LogWarning($"Error parsing data channel {dataChannel.MeasurementId} Low attribute {attr.Value}");
                        }
                    }
                    else
                    {
                        Debug.LogWarning($"Data channel {dataChannel.MeasurementId} Low attribute is empty");
                    }
                }

                attr = xmlElement.Attributes["High"];
                if (attr != null)
                {
                    if (attr.Value.Length != 0)
                    {

                        if (float.TryParse(attr.Value, out float high))
                        {
                            dataChannel.High = high;
                        }
                        else
                        {
                            Debug.LogWarning($"Error parsing data channel {dataChannel.MeasurementId} High attribute {attr.Value}");
                        }
                    }
                    else
                    {
                        Debug.LogWarning($"Data channel {dataChannel.MeasurementId} High attribute is empty");
                    }
                }

                HashSet<DeviceSensorType> sensorTypes = null;
                for (int i = 0;; ++i)
                {
                    string attrName = "SensorType";
                    if (i != 0)
                    {
                        attrName += i;
                    }

                    attr = xmlElement.Attributes[attrName];
                    if (attr == null)
                    {
                        if (i == 0)
                            continue;
                        break;
                    }
                    if (!string.IsNullOrEmpty(attr.Value))
                    {
                        try
                        {
                            DeviceSensorType sensorType = (DeviceSensorType)Enum.Parse(typeof(DeviceSensorType), attr.Value);
                            if (sensorTypes == null)
                            {
                                sensorTypes = new HashSet<DeviceSensorType>();
                            }

                            sensorTypes.Add(sensorType);
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }
                    }
                }
                dataChannel.SensorTypes = sensorTypes != null
                    ? new ReadOnlyCollectionView<DeviceSensorType>(sensorTypes)
                    : ReadOnlyCollectionView<DeviceSensorType>.Empty;

                var xmlNodeList = xmlElement.ChildNodes;
                List<IndexRange> indexRanges = null;
                int index = 0;
                IndexRange currentIndexRange = IndexRange.Empty;
                // Children with other names, such as text or comment nodes, are skipped without
                // using up a position.
                foreach (XmlNode xmlNode in xmlNodeList)
                {
                    if (xmlNode.Name != "Value")
                        continue;
                    // An empty Value element takes a position and records no data, but leaves that
                    // slot's item null. If every element is empty, Values stays null and becomes
                    // an empty array below.
                    if (xmlNode.InnerText.Length == 0)
                    {
                        UpdateIndexRanges(ref currentIndexRange, ref indexRanges, index, true);

                        // Stops at the last timestamp, so extra Value elements are ignored. Fewer
                        // elements leave the remaining slots with null items and no run recorded.
                        if (index == TimeStampsInternal.Length - 1)
                            break;
                        index++;
                        continue;
                    }

                    if (dataChannel.Values == null)
                    {
                        // Allocated on the first non-empty element and sized to the timestamp
                        // count.
                        dataChannel.Values = new ConcreteSpectralDataChannelV2.Value[TimeStampsInternal.Length];
                    }

                    // Each item has one slot per frequency bin, and '#', unreadable text and
                    // missing trailing amplitudes become NaN. With bins 10, 20, 30, the text "0.5
                    // # 0.7" gives 0.5, NaN, 0.7 and a numActualItems of 2.
                    dataChannel.Values[index].item = ParseValues(xmlNode, new float[dataChannel.Frequencies.Length], ' ',
                        (i, s) => s != "#" && float.TryParse(s, out var value)
                            ? value
                            : float.NaN, float.NaN);

                    dataChannel.Values[index].numActualItems = 0;
                    if (dataChannel.Values[index].item != null)
                    {
                        for (int i = 0; i < dataChannel.Values[index].item.Length; ++i)
                        {
                            if (!float.IsNaN(dataChannel.Values[index].item[i]))
                            {
                                dataChannel.Values[index].numActualItems++;
                            }
                        }
                    }

                    // A non-empty element whose text holds no tokens gets a null item and counts
                    // as no data. An item made only of NaN values still counts as data.
                    UpdateIndexRanges(ref currentIndexRange, ref indexRanges, index,
                        dataChannel.Values[index].item == null);

                    if (index == TimeStampsInternal.Length - 1)
                        break;
                    index++;
                }

                if (dataChannel.Values == null)
                {
                    dataChannel.Values = Array.Empty<ConcreteSpectralDataChannelV2.Value>();
                }

                if (!currentIndexRange.IsEmpty)
                {
                    if (indexRanges != null)
                    {
                        indexRanges.Add(currentIndexRange);
                        dataChannel.IndexRanges = indexRanges.ToArray();
                    }
                    else
                    {
                        dataChannel.IndexRanges = new[]{currentIndexRange};
                    }
                }
                else
                {
                    dataChannel.IndexRanges = indexRanges != null ? indexRanges.ToArray() : null;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                dataChannel.Values = Array.Empty<ConcreteSpectralDataChannelV2.Value>();
            }
        }
        #endregion

        /// <summary>
        /// Closing and nulling the stream sends every later load down its no-data path. Arrays,
        /// lists and channels already loaded stay cached and usable.
        /// </summary>
        public void Dispose()
        {
            if (fileStream != null)
            {
                fileStream.Dispose();
                fileStream = null;
            }
        }

        /// <summary>
        /// Loads the timestamp fragment on first access and caches the result. An empty array is
        /// cached on any failure or when no data file is open, so the load is attempted only once.
        /// Tokens that do not parse become NaN rather than being dropped, which keeps positions
        /// aligned with channel values. A Count or Size attribute, if present, fixes the array
        /// length, and missing entries are padded with NaN.
        /// </summary>
        private float[] TimeStampsInternal
        {
            get
            {
                if (timeStampsInternal == null)
                {
                    if (fileStream != null)
                    {
                        try
                        {
                            LoadXML(timeStampsXMLIndexEntry);
                            var xmlElement = xmlDocument.DocumentElement;
                            timeStampsInternal = ParseValues(xmlElement, null, ' ',
                                (i, s) => float.TryParse(s, out float f) ? f : float.NaN, float.NaN)
                                ?? Array.Empty<float>();
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                            timeStampsInternal = Array.Empty<float>();
                        }
                    }
                    else
                    {
                        timeStampsInternal = Array.Empty<float>();
                    }
                }

                return timeStampsInternal;
            }
        }

        /// <summary>
        /// Read-only view over the same cached array, created once. The empty view is used when
        /// there are no timestamps.
        /// </summary>
        public Collections.IReadOnlyList<float> TimeStamps
        {
            get
            {
                if (timeStampsPublic == null)
                {
                    timeStampsPublic = TimeStampsInternal.Length != 0 ?
                        new ReadOnlyArrayView<float>(TimeStampsInternal) :
                        ReadOnlyArrayView<float>.Empty;
                }
                return timeStampsPublic;
            }
        }

        /// <summary>
        /// Parses the comments fragment once and caches the list. A Comment child is kept only when
        /// it has a parseable, non-empty TimeStamp and a non-empty Text, and other children are
        /// skipped. A failure or a missing data file yields an empty list, which is cached as well.
        /// </summary>
        public Collections.IReadOnlyList<SessionComment> Comments
        {
            get
            {
                if (comments == null)
                {
                    if (fileStream != null)
                    {
                        try
                        {
                            LoadXML(commentsXMLIndexEntry);
                            var rootNodeChildren = xmlDocument.DocumentElement.ChildNodes;
                            List<SessionComment> parsedComments = null;
                            foreach (XmlNode xmlNode in rootNodeChildren)
                            {
                                if (xmlNode.Name != "Comment")
                                    continue;
                                XmlAttribute attr = xmlNode.Attributes["TimeStamp"];
                                if (attr == null)
                                {
                                    Debug.LogError("TimeStamp attribute not found");
                                    continue;
                                }
                                if (attr.Value.Length == 0)
                                {
                                    Debug.LogError("TimeStamp attribute is empty");
                                    continue;
                                }

                                var comment = new SessionComment();
                                if (!float.TryParse(attr.Value, out comment.TimeStamp))
                                {
                                    Debug.LogError($"Error parsing TimeStamp attribute {attr.Value}");
                                    continue;
                                }

                                attr = xmlNode.Attributes["Text"];
                                if (attr == null)
                                {
                                    Debug.LogError("Text attribute not found");
                                    continue;
                                }
                                if (attr.Value.Length == 0)
                                {
                                    Debug.LogError("Text attribute is empty");
                                    continue;
                                }

                                comment.Text = attr.Value;

                                if (parsedComments == null)
                                {
                                    parsedComments = new List<SessionComment>();
                                }

                                parsedComments.Add(comment);
                            }

                            comments = parsedComments != null
                                ? new ReadOnlyArrayView<SessionComment>(parsedComments.ToArray())
                                : ReadOnlyArrayView<SessionComment>.Empty;
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                            comments = ReadOnlyArrayView<SessionComment>.Empty;
                        }
                    }
                    else
                    {
                        comments = ReadOnlyArrayView<SessionComment>.Empty;
                    }
                }
                return comments;
            }
        }

        /// <summary>
        /// Returns the cached channel, or creates an unloaded one for an id listed in the data
        /// channel index. Unknown ids give null and are not cached. The channel's data is loaded
        /// later, on first use.
        /// </summary>
        private ConcreteScalarDataChannel DoGetScalarDataChannel(string measurementId)
        {
            ConcreteScalarDataChannel result;
            if (scalarDataChannels.TryGetValue(measurementId, out result))
            {
                return result;
            }
            else
            {
                if (!dataChannelXMLIndex.ContainsKey(measurementId))
                    return null;
                result = new ConcreteScalarDataChannel(this, measurementId);
                scalarDataChannels.Add(measurementId, result);
                return result;
            }
        }

        public IScalarDataChannel GetScalarDataChannel(string measurementId)
        {
            return DoGetScalarDataChannel(measurementId);
        }

        /// <summary>
        /// Same lookup as the scalar version but for the spectral channel cache. Both caches accept
        /// the same ids, so one id can have both kinds of channel object.
        /// </summary>
        private ConcreteSpectralDataChannelV2 DoGetSpectralDataChannel(string measurementId)
        {
            ConcreteSpectralDataChannelV2 result;
            if (spectralDataChannels.TryGetValue(measurementId, out result))
            {
                return result;
            }
            else
            {
                if (!dataChannelXMLIndex.ContainsKey(measurementId))
                    return null;
                result = new ConcreteSpectralDataChannelV2(this, measurementId);
                spectralDataChannels.Add(measurementId, result);
                return result;
            }
        }

        public ISpectralDataChannel GetSpectralDataChannel(string measurementId)
        {
            return DoGetSpectralDataChannel(measurementId);
        }

        /// <summary>
        /// Tries the id as a scalar channel, then as a spectral one, loading each if needed. Both
        /// lookups accept any indexed id, so a spectral measurement also gets a scalar channel
        /// object; its load logs a not-scalar error and leaves Low and High NaN, so the second
        /// block supplies the range. Returns default when neither channel has both bounds.
        /// </summary>
        public URange GetMeasurementRange(string measurementId)
        {
            {
                var dataChannelV2 = DoGetScalarDataChannel(measurementId);
                if (dataChannelV2 != null)
                {
                    // Values is non-null after any load attempt, including a failed one, so this
                    // load runs at most once per channel.
                    if (dataChannelV2.Values == null)
                    {
                        LoadDataChannel(dataChannelV2);
                    }

                    if (!float.IsNaN(dataChannelV2.Low) && !float.IsNaN(dataChannelV2.High))
                    {
                        return new URange(dataChannelV2.Low, dataChannelV2.High);
                    }
                }
            }
            {
                var dataChannelV2 = DoGetSpectralDataChannel(measurementId);
                if (dataChannelV2 != null)
                {
                    if (dataChannelV2.Values == null)
                    {
                        LoadDataChannel(dataChannelV2);
                    }

                    if (!float.IsNaN(dataChannelV2.Low) && !float.IsNaN(dataChannelV2.High))
                    {
                        return new URange(dataChannelV2.Low, dataChannelV2.High);
                    }
                }
            }
            return default;
        }

        /// <summary>
        /// Follows the same scalar-then-spectral order as GetMeasurementRange. It returns a
        /// channel's sensor types only when that channel also has both Low and High, and otherwise
        /// returns the empty collection.
        /// </summary>
        public Collections.IReadOnlyCollection<DeviceSensorType> GetMeasurementSensorTypes(string measurementId)
        {
            {
                var dataChannelV2 = DoGetScalarDataChannel(measurementId);
                if (dataChannelV2 != null)
                {
                    if (dataChannelV2.Values == null)
                    {
                        LoadDataChannel(dataChannelV2);
                    }

                    if (!float.IsNaN(dataChannelV2.Low) && !float.IsNaN(dataChannelV2.High))
                    {
                        return dataChannelV2.SensorTypes;
                    }
                }
            }
            {
                var dataChannelV2 = DoGetSpectralDataChannel(measurementId);
                if (dataChannelV2 != null)
                {
                    if (dataChannelV2.Values == null)
                    {
                        LoadDataChannel(dataChannelV2);
                    }

                    if (!float.IsNaN(dataChannelV2.Low) && !float.IsNaN(dataChannelV2.High))
                    {
                        return dataChannelV2.SensorTypes;
                    }
                }
            }
            return ReadOnlyCollectionView<DeviceSensorType>.Empty;
        }

        /// <summary>
        /// Loads the marker fragment for an id once and caches the result. Markers are separated by
        /// '|' and each one is time:value, so "1.5:3|2:4" gives a marker at 1.5 with value 3 and
        /// one at 2 with value 4. A marker missing either number becomes SessionMarker.Invalid and
        /// keeps its position.
        /// </summary>
        public Collections.IReadOnlyList<SessionMarker> GetMarkers(string measurementId)
        {
            Collections.IReadOnlyList<SessionMarker> result;
            if (markers.TryGetValue(measurementId, out result))
            {
                return result;
            }
            else
            {
                if (fileStream != null)
                {
                    if (markerXMLIndex.TryGetValue(measurementId, out XMLElementIndexEntry indexEntry))
                    {
                        try
                        {
                            LoadXML(indexEntry);
                            var xmlElement = xmlDocument.DocumentElement;
                            // A Count or Size attribute on the element fixes the list length, and
                            // the unused slots are filled with SessionMarker.Invalid.
                            var parsedMarkers = ParseValues(xmlElement, null, '|',
                                (i, s) =>
                                {
                                    string token;
                                    int tokenPos = 0;
                                    var marker = new SessionMarker();
                                    if ((token = NextNonEmptyToken(s, ':', ref tokenPos)) == null ||
                                        !float.TryParse(token, out marker.TimeStamp))
                                    {
                                        return SessionMarker.Invalid;
                                    }

                                    if ((token = NextNonEmptyToken(s, ':', ref tokenPos)) == null ||
                                        !float.TryParse(token, out marker.Value))
                                    {
                                        return SessionMarker.Invalid;
                                    }

                                    return marker;
                                }, SessionMarker.Invalid);
                            result = parsedMarkers != null
                                ? new ReadOnlyArrayView<SessionMarker>(parsedMarkers)
                                : ReadOnlyArrayView<SessionMarker>.Empty;
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                            result = ReadOnlyArrayView<SessionMarker>.Empty;
                        }
                    }
                    else
                    {
                        result = ReadOnlyArrayView<SessionMarker>.Empty;
                    }
                }
                else
                {
                    result = ReadOnlyArrayView<SessionMarker>.Empty;
                }
                // Reached on every branch after a cache miss, so empty and failed results are
                // cached too and never retried.
                markers.Add(measurementId, result);
            }

            return result;
        }

        /// <summary>
        /// Delegates to Utils with the shared timestamp array, loading that array first if needed.
        /// </summary>
        public IndexRange GetIndexRange(float timeStamp)
        {
            return Utils.GetIndexRange(timeStamp, TimeStampsInternal);
        }

        /// <summary>
        /// Lists the ids of the data channel entries read from the index, whether or not their data
        /// has been loaded.
        /// </summary>
        public Collections.IReadOnlyCollection<string> AllMeasurements
        {
            get
            {
                return allMeasurements;
            }
        }

        /// <summary>
        /// Holds one scalar measurement's parsed data and loads it through Parent on first use. Low
        /// and High start as NaN, so a channel whose fragment lacks them reports no range.
        /// </summary>
        private class ConcreteScalarDataChannel : IScalarDataChannel
        {
            public readonly DefaultSessionPlaybackDataProvider Parent;
            public readonly string MeasurementId;

            /// <summary>
            /// Null means not yet loaded. After a load it holds one entry per timestamp or is
            /// empty.
            /// </summary>
            public DataChannelValue[] Values;
            /// <summary>
            /// Runs of data and no-data positions built during loading; null when none were
            /// recorded.
            /// </summary>
            public IndexRange[] IndexRanges;
            public float Low = float.NaN;
            public float High = float.NaN;
            public ReadOnlyCollectionView<DeviceSensorType> SensorTypes = ReadOnlyCollectionView<DeviceSensorType>.Empty;

            public ConcreteScalarDataChannel(DefaultSessionPlaybackDataProvider parent, string measurementId)
            {
                Parent = parent;
                MeasurementId = measurementId;
            }

            /// <summary>
            /// Triggers the load if needed, so it returns either the timestamp count or 0.
            /// </summary>
            public int NumValuesTotal
            {
                get
                {
                    if (Values == null)
                    {
                        Parent.LoadDataChannel(this);
                    }

                    return Values.Length;
                }
            }

            /// <summary>
            /// Finds the timestamp nearest to timeStamp, returns that position's value and
            /// overwrites timeStamp with the matched time. Trace with timestamps 0, 1, 2 and a
            /// query of 1.4: the search returns the complement of 2, t0 is 1 and t1 is 2, and since
            /// 0.4 is less than 0.6, position 1 and time 1 are used. An exact tie picks the later
            /// position, and queries outside the timestamps clamp to the first or last one.
            /// </summary>
            public DataChannelValue GetValue(ref float timeStamp)
            {
                if (Parent.TimeStampsInternal.Length == 0)
                {
                    return default;
                }

                int index = Array.BinarySearch(Parent.TimeStampsInternal, timeStamp);
                if (index >= 0)
                {
                    return GetValue(index, out timeStamp);
                }

                index = ~index;
                if (index == 0)
                {
                    return GetValue(index, out timeStamp);
                }

                if (index == Parent.TimeStampsInternal.Length)
                {
                    return GetValue(index - 1, out timeStamp);
                }

                float t0 = Parent.TimeStampsInternal[index - 1];
                float t1 = Parent.TimeStampsInternal[index];
                return timeStamp - t0 < t1 - timeStamp
                    ? GetValue(index - 1, out timeStamp)
                    : GetValue(index, out timeStamp);
            }

            /// <summary>
            /// Loads the channel first so that IndexRanges is filled before Utils uses it.
            /// </summary>
            public IndexRangeComplex GetIndexRangeComplex(float timeStamp)
            {
                if (Values == null)
                {
                    Parent.LoadDataChannel(this);
                }

                return Utils.GetIndexRangeComplex(timeStamp, Parent.TimeStampsInternal, IndexRanges);
            }

            /// <summary>
            /// Returns the value at a position together with its timestamp. An out-of-range
            /// position logs an error and returns a default value with a NaN timestamp. Values is
            /// empty when loading failed, so every position is then out of range.
            /// </summary>
            public DataChannelValue GetValue(int index, out float timeStamp)
            {
                timeStamp = float.NaN;

                if (Values == null)
                {
                    Parent.LoadDataChannel(this);
                }

                if (index < 0 || index >= Values.Length)
                {
                    Debug.LogError($"index {index} out of range");
                    return default;
                }

                timeStamp = Parent.TimeStampsInternal[index];
                return Values[index];
            }
        }

        private class ConcreteSpectralDataChannelV1 : ISpectralDataChannel
        {
            public struct Value
            {
                public Vector2?[] item;
                public int numActualItems;
            }

            public readonly DefaultSessionPlaybackDataProvider Parent;
            public readonly string MeasurementId;
            public Value[] Values;

            public float Low = float.NaN;
            public float High = float.NaN;
            public ReadOnlyCollectionView<DeviceSensorType> SensorTypes = ReadOnlyCollectionView<DeviceSensorType>.Empty;

            public ConcreteSpectralDataChannelV1(DefaultSessionPlaybackDataProvider parent, string measurementId)
            {
                Parent = parent;
                MeasurementId = measurementId;
            }

            public int NumValuesTotal
            {
                get
                {
                    if (Values == null)
                    {
                        Parent.LoadDataChannel(this);
                    }

                    return Values.Length;
                }
            }

            public IndexRangeComplex GetIndexRangeComplex(float timeStamp)
            {
                return default;
            }

            public int GetValue<T>(ref float timeStamp, T value) where T : ICollection<Vector2>
            {
                if (Parent.TimeStampsInternal.Length == 0)
                {
                    return 0;
                }

                int index = Array.BinarySearch(Parent.TimeStampsInternal, timeStamp);
                if (index >= 0)
                {
                    return GetValue(index, out timeStamp, value);
                }

                index = ~index;
                if (index == 0)
                {
                    return GetValue(index, out timeStamp, value);
                }

                if (index == Parent.TimeStampsInternal.Length)
                {
                    return GetValue(index - 1, out timeStamp, value);
                }

                float t0 = Parent.TimeStampsInternal[index - 1];
                float t1 = Parent.TimeStampsInternal[index];
                return timeStamp - t0 < t1 - timeStamp
                    ? GetValue(index - 1, out timeStamp, value)
                    : GetValue(index, out timeStamp, value);
            }

            public int GetValue<T>(int index, out float timeStamp, T value)
                where T : ICollection<Vector2>
            {
                timeStamp = float.NaN;

                if (Values == null)
                {
                    Parent.LoadDataChannel(this);
                }

                if (index < 0 || index >= Values.Length)
                {
                    Debug.LogError($"index {index} out of range");
                    return 0;
                }

                timeStamp = Parent.TimeStampsInternal[index];
                if (value == null)
                    return Values[index].numActualItems;
                int initialCount = value.Count;
                Value v = Values[index];
                if (v.item != null)
                {
                    for (int i = 0; i < v.item.Length; ++i)
                    {
                        if (v.item[i].HasValue)
                        {
                            value.Add(v.item[i].Value);
                        }
                    }
                }
                return value.Count - initialCount;
            }
        }

        /// <summary>
        /// Holds one spectral measurement. Frequencies lists the bins, each Value's item holds one
        /// amplitude per bin with NaN where there is none, and numActualItems counts the non-NaN
        /// entries.
        /// </summary>
        private class ConcreteSpectralDataChannelV2 : ISpectralDataChannel
        {
            public struct Value
            {
                public float[] item;
                public int numActualItems;
            }

            public readonly DefaultSessionPlaybackDataProvider Parent;
            public readonly string MeasurementId;
            /// <summary>
            /// Set by the loader from the fragment's attributes. It stays null if the load stopped
            /// before the frequencies were read.
            /// </summary>
            public float[] Frequencies;
            public Value[] Values;
            /// <summary>
            /// Runs of data and no-data positions collected while the Value elements are read.
            /// </summary>
            public IndexRange[] IndexRanges;

            public float Low = float.NaN;
            public float High = float.NaN;
            public ReadOnlyCollectionView<DeviceSensorType> SensorTypes = ReadOnlyCollectionView<DeviceSensorType>.Empty;

            public ConcreteSpectralDataChannelV2(DefaultSessionPlaybackDataProvider parent, string measurementId)
            {
                Parent = parent;
                MeasurementId = measurementId;
            }

            public int NumValuesTotal
            {
                get
                {
                    if (Values == null)
                    {
                        Parent.LoadDataChannel(this);
                    }

                    return Values.Length;
                }
            }

            /// <summary>
            /// Loads first so that IndexRanges is filled before Utils uses it.
            /// </summary>
            public IndexRangeComplex GetIndexRangeComplex(float timeStamp)
            {
                if (Values == null)
                {
                    Parent.LoadDataChannel(this);
                }

                return Utils.GetIndexRangeComplex(timeStamp, Parent.TimeStampsInternal, IndexRanges);
            }

            /// <summary>
            /// Uses the same nearest-timestamp lookup as the scalar channel. The matched time
            /// replaces timeStamp, and that position's bins are appended to value.
            /// </summary>
            public int GetValue<T>(ref float timeStamp, T value) where T : ICollection<Vector2>
            {
                if (Parent.TimeStampsInternal.Length == 0)
                {
                    return 0;
                }

                int index = Array.BinarySearch(Parent.TimeStampsInternal, timeStamp);
                if (index >= 0)
                {
                    return GetValue(index, out timeStamp, value);
                }

                index = ~index;
                if (index == 0)
                {
                    return GetValue(index, out timeStamp, value);
                }

                if (index == Parent.TimeStampsInternal.Length)
                {
                    return GetValue(index - 1, out timeStamp, value);
                }

                float t0 = Parent.TimeStampsInternal[index - 1];
                float t1 = Parent.TimeStampsInternal[index];
                return timeStamp - t0 < t1 - timeStamp
                    ? GetValue(index - 1, out timeStamp, value)
                    : GetValue(index, out timeStamp, value);
            }

            /// <summary>
            /// Appends a (frequency, amplitude) vector for each non-NaN bin at the position. It
            /// returns how many were added, counted from the collection's size on entry, so earlier
            /// contents are kept. Trace with bins 10, 20, 30 and amplitudes 0.5, NaN, 0.7: (10,
            /// 0.5) and (30, 0.7) are added and 2 is returned. A null collection just returns
            /// numActualItems, and an out-of-range position returns 0 with a NaN timestamp.
            /// </summary>
            public int GetValue<T>(int index, out float timeStamp, T value)
                where T : ICollection<Vector2>
            {
                timeStamp = float.NaN;

                if (Values == null)
                {
                    Parent.LoadDataChannel(this);
                }

                if (index < 0 || index >= Values.Length)
                {
                    Debug.LogError($"index {index} out of range");
                    return 0;
                }

                timeStamp = Parent.TimeStampsInternal[index];
                if (value == null)
                    return Values[index].numActualItems;
                int initialCount = value.Count;
                Value v = Values[index];
                if (v.item != null)
                {
                    for (int i = 0; i < v.item.Length; ++i)
                    {
                        if (!float.IsNaN(v.item[i]))
                        {
                            value.Add(new Vector2(Frequencies[i], v.item[i]));
                        }
                    }
                }
                return value.Count - initialCount;
            }
        }
    }
}
