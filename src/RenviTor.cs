/*
 * Reassembles text messages from a stream of char buffers in which a zero char ends each frame,
 * and queues each finished message for a consumer. RenviTor holds the one-letter codes for packet
 * types, attributes and values, plus the SOCKET_ markers that the assembler reads from frame
 * headers. ProcessNullTerminated carries a partial frame across calls and joins split fragments in
 * shared fields before enqueueing. The consumer calls HasMorePackets, then NextPacket.
 * PostQuitPacket puts a null sentinel at the head of the queue, which stops both further
 * enqueueing and reading.
 */
using System.Collections.Generic;

// XML TYPE MEANS CATEGORY OF XML PACKET
//    EXAMPLES - STATUS, DATA, CMD, REQ
// XML ATTRIBUTE MEANS A VARIABLE OF XML PACKET


public static class RenviTor
{
    /// <summary>
    /// The same letters are reused across the TYPE, ATT and VAL groups, so a char only has meaning
    /// together with the group it is compared against; these fields are static but not const.
    /// </summary>
    public static char TYPE_DATA = 'a';
    public static char TYPE_STATUS = 'b';
    public static char TYPE_CMD = 'c';
    public static char TYPE_REQ = 'd';
    public static char TYPE_AUTH_REQ_CLIENT = 'e';
    public static char TYPE_AUTH_RESP_CLIENT = 'f';
    public static char TYPE_AUTH_RESP_SERVER = 'g';
    public static char TYPE_FEEDBACK_MEASUREMENT = 'h';
    public static char TYPE_CLOSE_SERVER = 'i';
    public static char TYPE_ADVANCED_CONFIG = 'j';
    public static char TYPE_RESET_DATA = 'k';
    public static char TYPE_MEASUREMENT_DATA = 'l';
    public static char TYPE_MEASUREMENT_LIST = 'm';
    public static char TYPE_USER_LIST = 'n';
    public static char TYPE_SESSION_START = 'o';
    public static char TYPE_SESSION_STOP = 'p';
    public static char TYPE_SESSION_PAUSE = 'q';
    public static char TYPE_SESSION_OPEN = 'r';
    public static char TYPE_SESSION = 's';
    public static char TYPE_SESSION_COMMENT = 't';
    public static char TYPE_SESSION_LIST = 'u';
    public static char TYPE_SESSION_SUMMARY = 'v';
    public static char TYPE_SESSION_DIRECTORY = 'w';
    public static char TYPE_SESSION_FILENAME = 'x';
    public static char TYPE_SUMMARY_LIST = 'y';
    public static char TYPE_STATISTIC_START = 'z';
    public static char TYPE_STATISTIC_STOP = 'A';
    public static char TYPE_STATISTIC_DATA = 'B';
    public static char TYPE_DATABASE_DIRECTORY = 'C';
    public static char TYPE_CUSTOM_DATA = 'D';
    public static char TYPE_GUI_SETTING = 'E';
    public static char TYPE_SERVER_SETTING = 'F';
    public static char TYPE_SUMMARY_FILENAME = 'G';
    public static char TYPE_REQ_STAT = 'H';
    public static char TYPE_SUMMARY_STAT = 'I';
    public static char TYPE_TEST = 'J';
    public static char TYPE_TEST_LIST = 'K';
    public static char TYPE_COACH_PAGE = 'M';
    public static char TYPE_COACH_END = 'N';
    public static char TYPE_SUMMARY = 'O';
    public static char TYPE_USERDATA = 'P';
    public static char TYPE_SREVIEW_DATA = 'R';
    public static char TYPE_GRAPHING_SCREEN = 'S';
    public static char TYPE_FEATURE_VERIF_RESPONSE = 'T';
    public static char TYPE_LIST = 'Q';
    public static char TYPE_DIFFICULTY_LEVEL = 'U';
    public static char TYPE_ROOT_DATA_DIRECTORY = 'V';
    public static char TYPE_NOTIFICATION = 'W';
    public static char TYPE_JOYSTICK_DATA = 'Y';
    public static char TYPE_URL_RESPONSE = 'Z';
    public static char TYPE_KEYSTROKE = 'L';

    /// <summary>
    /// Declared const, unlike most fields here, so these can serve as switch case labels; the two
    /// string codes are two letters long.
    /// </summary>
    public const string TYPE_REQUEST_RESULT = "aa";
    public const char ATT_AUTH_QUERY = 'a';
    public const char ATT_AUTH_RESPONSE = 'b';
    public const char ATT_AUTH_PROCESS_ID = 'c';
    public const string ATT_REQUEST_ID = "ab";
    public const char ATT_PROPERTY = 'b';

    /// <summary>
    /// Within this group letters repeat: ATT_TIME2 and ATT_USERNAME share 'I', the lower-case run
    /// restarts at 'a' twice, and 'A' to 'D' are used again from ATT_HEART_RATE_ERROR on, so a
    /// letter alone does not pick out one attribute.
    /// </summary>
    public static char ATT_TYPE = 'A';
    public static char ATT_STATUS = 'B';
    public static char ATT_DEVICE = 'C';
    public static char ATT_DESCRIPTION = 'D';
    public static char ATT_TEXT = 'E';
    public static char ATT_REQ = 'F';
    public static char ATT_CMD = 'G';
    public static char ATT_TIME = 'H';
    public static char ATT_TIME2 = 'I';
    public static char ATT_USERNAME = 'I';
    public static char ATT_FILENAME = 'J';
    public static char ATT_DIRECTORY = 'K';
    public static char ATT_VALUE = 'L';
    public static char ATT_DISPLAY = 'M';
    public static char ATT_FEEDBACK = 'N';
    public static char ATT_VALUE_2 = 'O';
    public static char ATT_SUB_DISPLAY = 'P';
    public static char ATT_SESSION_TYPE = 'Q';
    public static char ATT_SESSION_SUBTYPE = 'R';
    public static char ATT_TESTNAME = 'S';
    public static char ATT_SEMICOLON_SEPARATED_VALUELIST = 'T';
    public static char ATT_SESSION_NAME = 'U';
    public static char ATT_FEATURE_NAME = 'V';
    public static char ATT_SESSION_CATEGORY = 'W';
    public static char ATT_SESSION_SUBCATEGORY = 'X';
    public static char ATT_ICON = 'a';
    public static char ATT_AGE = 'b';
    public static char ATT_SEX = 'c';
    public static char ATT_LEVEL = 'd';
    public static char ATT_POINTS = 'e';
    public static char ATT_STAGE = 'f';
    public static char ATT_BREATH_PACER = 'a';
    public static char ATT_CAR_THROTTLE = 'b';
    public static char ATT_AUTOPILOT = 'c';
    public static char ATT_METER_1 = 'd';
    public static char ATT_METER_2 = 'e';
    public static char ATT_FOG = 'f';
    public static char ATT_VOLUME = 'g';
    /// <summary>
    /// The only const in this run, so it alone can be a case label.
    /// </summary>
    public const char ATT_HEART_RATE = 'h';
    public static char ATT_CAR_REVERSE = 'i';
    public static char ATT_BALL_SPEED = 'j';
    public static char ATT_BVP = 'k';
    public static char ATT_ABS_HEART_RATE = 'l';
    public static char ATT_HRV = 'm';
    public static char ATT_TIMESCALE = 'n';
    public static char ATT_HEALTH = 'o';
    public static char ATT_SUITPOWER = 'p';
    public static char ATT_OVERLAY = 'q';
    public static char ATT_HEALTHLOSS = 'r';
    public static char ATT_SECONDS_PER_BREATH = 's';
    public static char ATT_SHOW_HUD = 't';
    public static char ATT_JOYSTICK_X = 'u';
    public static char ATT_SCL = 'v'; // electrodermal activity skin cond level
    public static char ATT_SCLST = 'w'; // electrodermal activity skin cond level short term
    public static char ATT_HRAVERAGE = 'x'; // average HR for metersession for BRS (last 1-5 min)
    public static char ATT_BVPAMPLITUDE = 'y'; // peak to valley BVP value for BRS
    public static char ATT_HRVAVERAGE = 'z'; // average HRV for metersession for BRS (last 1-5 min)
    public static char ATT_HEART_RATE_ERROR = 'A'; // A measure of the heart rate accuracy.  Expressed as a percentage of (HRmax - HR).
    public static char ATT_BREATH_PACER_TIME_PERCENT = 'B'; // The percent of breath cycle to observe. 0 is 50% exhale/50% inhale. 100 is 100% exhale and 0% inhale.
    public static char ATT_REWARD = 'C';
    public static char ATT_INHIBIT = 'D';

    public static char VAL_USERLIST = 'a';
    public static char VAL_SESSIONLIST = 'b';
    public static char VAL_MEASUREMENTLIST = 'c';
    public static char VAL_MEASUREMENTS = 'd';
    public static char VAL_MEASUREMENTSSTOP = 'e';
    public static char VAL_SUMMARYLIST = 'f';
    public static char VAL_TEST = 'g';
    public static char VAL_TESTLIST = 'h';
    public static char VAL_TEST_TOTALS = 'i';
    public static char VAL_TEST_RESULTS = 'j';
    public static char VAL_COACH_PAGE = 'k';
    public static char VAL_COACH_END = 'l';
    public static char VAL_LAST_SESSION = 'm';
    public static char VAL_COACH_SECTION = 'n';
    public static char VAL_SUMMARY = 'o';
    public static char VAL_PACED_BREATHING_SERIES = 'p';
    public static char VAL_FEATURE_VERIF_REQUEST = 'q';
    public static char VAL_CATEGORY = 'r';
    public static char VAL_CATEGORY_ITEM = 's';
    public static char VAL_PROMPT_USER = 't';
    public static char VAL_PROPERTY = 'u';
    public static char VAL_SUBSESSION_REVIEW_DATA = 'v';
    public static char VAL_SUBSESSION = 'w';
    public static char VAL_MEASUREMENT = 'x';
    public static char VAL_DISPLAY = 'y';
    public static char VAL_FEEDBACK = 'z';
    public static char VAL_DIFFICULTY_LEVEL = 'A';
    public static char VAL_INACTIVE_CATEGORY_ITEM = 'B';
    public static char VAL_CURRENT_HRV_SESSION_STATS = 'C';
    public static char VAL_COMPLETE_LEVEL = 'D';
    public static char VAL_DEVICE = 'E';
    public static char VAL_USERIMPORTLIST = 'F';
    public static char VAL_PER_FEEDBACK_CONTROL_SIGNALS = 'G';
    /// <summary>
    /// XMLPacketAssembler reads two of these: a frame starting with SOCKET_SPECIAL has a two-char
    /// header, and SOCKET_SPLIT as its second char means more fragments follow; any other second
    /// char, such as SOCKET_SPECIAL_END, closes the message.
    /// </summary>
    public static char SOCKET_SPECIAL = 'X';
    public static char SOCKET_SPECIAL_END = '0';
    public static char SOCKET_SPLIT = '1';
    public static char SOCKET_SPECIAL_DELIM = '|';
}

public class XMLPacketAssembler
{
    /// <summary>
    /// Message text built from one or more frames; it persists across calls until posted, so split
    /// fragments accumulate here.
    /// </summary>
    string assembledData = string.Empty;
    /// <summary>
    /// Text of the current frame; chars after the last terminator in one buffer stay here so a
    /// frame cut across two calls is joined.
    /// </summary>
    string zeroTerminatedPacket = string.Empty;
    /// <summary>
    /// Finished messages in arrival order; a null entry at the head is the quit sentinel.
    /// </summary>
    Queue<string> packetQueue = new Queue<string>();

    /// <summary>
    /// Scans only the first count chars, so count must not exceed symbols.Length; start marks where
    /// the current frame begins inside this buffer.
    /// </summary>
    public void ProcessNullTerminated(char[] symbols, int count, object locker)
    {
        int start = 0;

        for (int i = 0; i < count; i++)
        {
            if (symbols[i] == 0)
            {
                bool postPacket = true;
                this.zeroTerminatedPacket += new string(symbols, start, i - start);

                // An empty frame, such as two terminators in a row with nothing carried over,
                // posts nothing and leaves assembledData as it was.
                if (string.IsNullOrEmpty(this.zeroTerminatedPacket))
                {
                    postPacket = false;
                }
                else if (this.zeroTerminatedPacket[0] == RenviTor.SOCKET_SPECIAL)
                {

                    // Frames "X1hel" then "X0lo" build one message: the first is held back, the
                    // second completes "hello" and posts it.
                    if (this.zeroTerminatedPacket[1] == RenviTor.SOCKET_SPLIT)
                    {
                        postPacket = false;
                    }

                    // The two header chars are dropped whether or not the frame is the last
                    // fragment.
                    this.assembledData += this.zeroTerminatedPacket.Substring(2);
                }
                else
                {
                    this.assembledData += this.zeroTerminatedPacket;
                }

                // Cleared before the next scan so the following frame starts fresh at the char
                // after this terminator.
                this.zeroTerminatedPacket = string.Empty;
                start = i + 1;

                if (postPacket)
                {
                    // When a locker is given, only the enqueue runs under it; the quit check is
                    // repeated inside so a sentinel posted under the same lock is respected.
                    if (locker != null)
                    {
                        lock (locker)
                        {
                            if (!this.IsQuitPacketPosted)
                            {
                                this.packetQueue.Enqueue(this.assembledData);
                            }
                        }
                    }
                    else if (!this.IsQuitPacketPosted)
                    {
                        this.packetQueue.Enqueue(this.assembledData);
                    }

                    // Reset even when the enqueue was skipped because of the sentinel, so the
                    // message is discarded rather than kept.
                    this.assembledData = string.Empty;
                }
            }
            else if (i == count - 1)
            {
                this.zeroTerminatedPacket += new string(symbols, start, i - start + 1);
            }
        }
    }

    public void ProcessNullTerminated(char[] symbols)
    {
        // Uses the whole array and takes no lock.
        this.ProcessNullTerminated(symbols, symbols.Length, null);
    }

    public void ProcessNullTerminated(char[] symbols, object locker)
    {
        // Uses the whole array; the locker guards only the enqueue.
        this.ProcessNullTerminated(symbols, symbols.Length, locker);
    }

    /// <summary>
    /// Stays false once the sentinel sits at the head, even though the queue is not empty. This
    /// member takes no lock itself.
    /// </summary>
    public bool HasMorePackets
    {
        get
        {
            return !this.IsQuitPacketPosted && this.packetQueue.Count > 0;
        }
    }

    /// <summary>
    /// Returns string.Empty when nothing is available. Because a posted message can itself be empty
    /// (frame "X0"), check HasMorePackets first to tell the two apart.
    /// </summary>
    public string NextPacket
    {
        get
        {
            string result = string.Empty;

            if (this.HasMorePackets)
            {
                result = this.packetQueue.Dequeue();
            }

            return result;
        }
    }

    /// <summary>
    /// True only when the head of the queue is the null entry added by PostQuitPacket; normal
    /// messages are never null.
    /// </summary>
    public bool IsQuitPacketPosted
    {
        get
        {
            bool result = false;

            if (this.packetQueue.Count != 0)
            {
                result = this.packetQueue.Peek() == null;
            }

            return result;
        }
    }

    /// <summary>
    /// Pending messages are dropped, then null is enqueued; NextPacket never dequeues it and
    /// ProcessNullTerminated stops enqueueing, so the sentinel stays in place for good. No lock is
    /// taken here.
    /// </summary>
    public void PostQuitPacket()
    {
        this.packetQueue.Clear();
        this.packetQueue.Enqueue(null);
    }
}
