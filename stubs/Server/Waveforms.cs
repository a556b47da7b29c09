// Stand-in of the biofeedback server (the host program the client connects to), not the real one.
// No sensors here: a small physiological model computes every measurement each tick. A breath
// pacer sets the breathing rate, breathing follows it, heart rate swings with each breath (more
// near six breaths a minute), beats come from the heart rate, and the derived values (smoothness,
// range, averages) are computed from the recent samples, as a sensor server would compute them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BiofeedbackServerStandIn
{
    public sealed class MeasurementInfo
    {
        public string Id, Name, Units, ShortUnits, SensorType;
        public double Low, High;

        public MeasurementInfo(string id, string name, string units, string shortUnits, double low, double high, string sensorType)
        {
            Id = id;
            Name = name;
            Units = units;
            ShortUnits = shortUnits;
            Low = low;
            High = high;
            SensorType = sensorType;
        }
    }

    /// <summary>What the generator measures; the ids are the ones the client's graphs and reviews ask for.</summary>
    public static class Measurements
    {
        public static readonly MeasurementInfo[] All =
        {
            new MeasurementInfo("WDHRS", "Heart Rate", "beats per minute", "bpm", 40, 120, "HeartRate"),
            new MeasurementInfo("WDHR", "Heart Rate (beat to beat)", "beats per minute", "bpm", 40, 120, "HeartRate"),
            new MeasurementInfo("WDHRA", "Average Heart Rate", "beats per minute", "bpm", 40, 120, "HeartRate"),
            new MeasurementInfo("WDHRPA", "Heart Rate (percent of range)", "percent", "%", 0, 100, "HeartRate"),
            new MeasurementInfo("WDHRR", "Heart Rate Range", "beats per minute", "bpm", 0, 40, "HeartRate"),
            new MeasurementInfo("WDHRVLFP", "Heart Rhythm Smoothness", "percent", "%", 0, 1, "HeartRate"),
            new MeasurementInfo("WDHRVLFPABS", "Heart Rhythm Smoothness (absolute)", "bpm squared", "bpm²", 0, 100, "HeartRate"),
            new MeasurementInfo("WDHRVLFHFRATIO", "LF/HF Ratio", "", "", 0, 20, "HeartRate"),
            new MeasurementInfo("WDZ41", "Heart Rate Error", "percent", "%", 0, 100, "HeartRate"),
            new MeasurementInfo("WDBVP", "Pulse", "", "", 0, 1, "BVP"),
            new MeasurementInfo("WDRAWBVP", "Raw Pulse", "", "", 0, 1, "BVP"),
            new MeasurementInfo("WDZ17", "Pulse Amplitude", "", "", 100, 4000, "BVP"),
            new MeasurementInfo("WDBVPERROR", "Pulse Error", "percent", "%", 0, 100, "BVP"),
            new MeasurementInfo("BREATHPACER", "Breath Pacer", "", "", 0, 1, null),
            new MeasurementInfo("WDZ00SECONDSPERBREATH", "Pacer Seconds per Breath", "seconds per breath", "s", 2, 20, null),
            new MeasurementInfo("REALBREATHPACER", "Respiration", "", "", 0, 1, "Respiration"),
            new MeasurementInfo("REALSECONDSPERBREATH", "Respiration Rate", "seconds per breath", "s", 2, 20, "Respiration"),
            new MeasurementInfo("WDZ55", "Respiration Error", "percent", "%", 0, 100, "Respiration"),
            new MeasurementInfo("WDSCL", "Skin Conductance", "microsiemens", "µS", 0, 20, "SCL"),
            new MeasurementInfo("WDSCLST", "Skin Conductance (short term)", "microsiemens", "µS", -2, 2, "SCL"),
            new MeasurementInfo("WDSCLRAWX", "Skin Resistance", "kiloohms", "kΩ", 0, 2000, "SCL"),
            new MeasurementInfo("GP8TEMP", "Temperature", "degrees Fahrenheit", "°F", 70, 100, "Temperature"),
            new MeasurementInfo("GP8TEMP_CELSIUS", "Temperature", "degrees Celsius", "°C", 20, 38, "Temperature"),
            new MeasurementInfo("GP8EMG", "Muscle Tension", "microvolts", "µV", 0, 30, "EMG"),
            new MeasurementInfo("GP8EMGRMS", "Muscle Tension (RMS)", "microvolts", "µV", 0, 30, "EMG"),
            new MeasurementInfo("GP8EMGRAW", "Muscle Signal", "microvolts", "µV", -60, 60, "EMG"),
            new MeasurementInfo("SPO2", "Blood Oxygen", "percent", "%", 80, 100, "SpO2"),
            new MeasurementInfo("WDZ28", "Pulse Amplitude - Auto", "", "", 0, 1, "BVP"),
            new MeasurementInfo("WDHRVLFPRANGED", "Heart Rhythm Smoothness - Auto", "", "", 0, 1, "HeartRate"),
            new MeasurementInfo("WDHRAR", "Average Heart Rate - Auto", "", "", 0, 1, "HeartRate"),
            new MeasurementInfo("WDAROUSALEXCITEMENT", "Arousal", "", "", 0, 1, null),
            new MeasurementInfo("RELAXATION", "Relaxation", "", "", 0, 1, null),
            new MeasurementInfo("HR_HF_TO_OTHER_RATIO", "HF / Other Ratio", "", "", 0, 10, "HeartRate"),
            new MeasurementInfo("WDZ27", "Skin Conductance Stability - Auto", "", "", 0, 1, "SCL"),
            new MeasurementInfo("GP8EMGS", "Muscle Tension (smoothed)", "microvolts", "µV", 0, 30, "EMG"),
            new MeasurementInfo("GP8EMGSR", "Muscle Tension - Auto", "", "", 0, 1, "EMG"),
            new MeasurementInfo("GP8EMGSRR", "Muscle Tension - Auto (tense)", "", "", 0, 1, "EMG"),
            new MeasurementInfo("GP8EMG2CHSUM", "Muscle Tension (sum of channels)", "microvolts", "µV", 0, 60, "EMG"),
            new MeasurementInfo("GP8EMG2CHDIFF", "Muscle Tension (difference of channels)", "microvolts", "µV", -30, 30, "EMG"),
            // Percent to target of a feedback class: from the starting and target levels the client set (FeedbackLevels).
            new MeasurementInfo("WDSCLR", "Skin Conductance % To Target", "", "", 0, 1, "SCL"),
            new MeasurementInfo("WDHRAP", "Average Heart Rate % To Target", "", "", 0, 1, "HeartRate"),
            new MeasurementInfo("WDHRRP", "Heart Rate Range % To Target", "", "", 0, 1, "HeartRate"),
            new MeasurementInfo("WDBVPRANGEP", "Pulse Amplitude % To Target", "", "", 0, 1, "BVP"),
            new MeasurementInfo("WDHRVLFPRAW", "LF / HF % To Target", "", "", 0, 1, "HeartRate"),
            new MeasurementInfo("HR_HF_TO_OTHER_RATIO_MANUAL_RANGED", "HF / Other % To Target", "", "", 0, 1, "HeartRate"),
            new MeasurementInfo("WDSCLSTP", "Skin Conductance Stability % To Target", "", "", 0, 1, "SCL"),
            new MeasurementInfo("GP8TEMPP", "Temperature % To Target", "", "", 0, 1, "Temperature"),
            new MeasurementInfo("GP8EMGSP", "Muscle Tension % To Target", "", "", 0, 1, "EMG"),
            new MeasurementInfo("GP8EMG2CHSUMP", "Muscle Tension (sum) % To Target", "", "", 0, 1, "EMG"),
            new MeasurementInfo("GP8EMG2CHDIFFP", "Muscle Tension (difference) % To Target", "", "", 0, 1, "EMG"),
            // The second EMG channel of the amplifier and the second user's sensors: another body (Physiology's second).
            new MeasurementInfo("GP8EMGS_CH2", "Muscle Tension (smoothed), channel 2", "microvolts", "µV", 0, 30, "EMG"),
            new MeasurementInfo("GP8EMGSR_CH2", "Muscle Tension - Auto, channel 2", "", "", 0, 1, "EMG"),
            new MeasurementInfo("GP8EMGSRR_CH2", "Muscle Tension - Auto (tense), channel 2", "", "", 0, 1, "EMG"),
            new MeasurementInfo("GP8EMGRAW_CH2", "Muscle Signal, channel 2", "microvolts", "µV", -60, 60, "EMG"),
            new MeasurementInfo("GP8EMGSP_CH2", "Muscle Tension % To Target, channel 2", "", "", 0, 1, "EMG"),
            new MeasurementInfo("WDHRS_D2", "Heart Rate, user 2", "beats per minute", "bpm", 40, 120, "HeartRate"),
            new MeasurementInfo("WDZ41_D2", "Heart Rate Error, user 2", "percent", "%", 0, 100, "HeartRate"),
            new MeasurementInfo("WDHRVLFP_D2", "Heart Rhythm Smoothness, user 2", "percent", "%", 0, 1, "HeartRate"),
            new MeasurementInfo("WDSCL_D2", "Skin Conductance, user 2", "microsiemens", "µS", 0, 20, "SCL"),
            new MeasurementInfo("GP8TEMP_D2", "Temperature, user 2", "degrees Fahrenheit", "°F", 70, 100, "Temperature"),
        };

        public static MeasurementInfo Find(string id)
        {
            return All.FirstOrDefault(m => m.Id == id);
        }
    }

    /// <summary>A beat or a breath that happened during a step (times in seconds of generator time).</summary>
    public struct PhysiologyEvent
    {
        public bool IsBeat;
        public double Time;
        public double Value;
    }

    public sealed class Physiology
    {
        const double TwoPi = 2 * Math.PI;
        const int WindowSamples = 300;          // 30 s at 10 Hz
        const double SampleRate = 10;

        readonly Random random;
        readonly Physiology second;

        /// <summary>The starting and target levels the client set per feedback class.</summary>
        public readonly FeedbackLevels Levels = new FeedbackLevels();

        /// <summary>Whether a second user's sensors (ids ending _D2) and the amplifier's second EMG channel (_CH2, GP8EMG2CH...) are connected.</summary>
        public bool SecondUser, SecondEmgChannel;

        /// <summary>What is measured: the connected sensors' measurements.</summary>
        public IEnumerable<MeasurementInfo> Measured
        {
            get { return Measurements.All.Where(m => (SecondUser || !m.Id.EndsWith("_D2")) && (SecondEmgChannel || !(m.Id.EndsWith("_CH2") || m.Id.StartsWith("GP8EMG2CH")))); }
        }

        public Physiology() : this(20204, 88.5)
        {
            second = new Physiology(1306, 87.6);
        }

        /// <summary>Another body (the second user, or the second EMG channel's muscle), from its own seed and hand temperature.</summary>
        Physiology(int seed, double handTemperature)
        {
            random = new Random(seed);
            this.handTemperature = handTemperature;
        }

        readonly double handTemperature;
        readonly Queue<double> hrWindow = new Queue<double>();
        readonly Queue<double> breathPhaseWindow = new Queue<double>();
        readonly Queue<double> emgWindow = new Queue<double>();
        readonly Queue<double> hrMinute = new Queue<double>();

        double time;
        double pacerPhase, breathPhase, beatPhase;
        double hrNoise, hrSmooth = 68, lastBeatTime = -1, beatHr = 68, lastBreathStart = -1, realSecondsPerBreath = 7.5;
        double sclTonic = 5.5, sclPhasic, sclSlow = 5.5, nextResponse = 15, emgTension, nextTension = 40;
        double hrRange, emgSmooth;

        public double SecondsPerBreath = 7.5;

        /// <summary>Current value of every measurement, by id.</summary>
        public readonly Dictionary<string, double> Values = new Dictionary<string, double>();

        public double Time { get { return time; } }

        public double Smoothness { get { return Values.TryGetValue("WDHRVLFP", out double v) ? v : 0; } }

        public List<PhysiologyEvent> Step(double dt)
        {
            var events = new List<PhysiologyEvent>();
            time += dt;

            // Pacer and breathing: breathing keeps to the pacer with a little drift of its own.
            double pacerRate = 1 / Math.Max(2, SecondsPerBreath);
            pacerPhase += dt * pacerRate;
            double pull = Wrap(pacerPhase - 0.06 - breathPhase);
            double oldBreath = breathPhase;
            breathPhase += dt * (pacerRate * (1 + 0.04 * Math.Sin(TwoPi * time / 47)) + 0.08 * pull);
            if (Math.Floor(breathPhase) > Math.Floor(oldBreath))
            {
                if (lastBreathStart >= 0)
                    realSecondsPerBreath = time - lastBreathStart;
                lastBreathStart = time;
                events.Add(new PhysiologyEvent { IsBeat = false, Time = time, Value = realSecondsPerBreath });
            }
            double respiration = 0.5 - 0.5 * Math.Cos(TwoPi * breathPhase) + 0.01 * Gaussian();

            // Heart rate: drift, a swing with each breath (largest near 10 s per breath) and noise.
            double rsa = 1.5 + 5 * Math.Exp(-Math.Pow((realSecondsPerBreath - 10) / 3, 2));
            hrNoise = 0.95 * hrNoise + 0.45 * Gaussian();
            double hr = 68 + 3 * Math.Sin(TwoPi * time / 180) + rsa * Math.Sin(TwoPi * breathPhase - 0.8) + hrNoise;
            hrSmooth += (hr - hrSmooth) * Math.Min(1, dt / 0.8);

            double oldBeat = beatPhase;
            beatPhase += dt * hr / 60;
            if (Math.Floor(beatPhase) > Math.Floor(oldBeat))
            {
                double beatTime = time - (beatPhase - Math.Floor(beatPhase)) / (hr / 60);
                if (lastBeatTime >= 0)
                    beatHr = 60 / (beatTime - lastBeatTime);
                lastBeatTime = beatTime;
                events.Add(new PhysiologyEvent { IsBeat = true, Time = beatTime, Value = beatHr });
            }
            double p = beatPhase - Math.Floor(beatPhase);
            double pulseAmplitude = 1000 + 160 * Math.Sin(TwoPi * breathPhase) + 80 * Math.Sin(TwoPi * time / 240);   // on a WD device's scale, 100..4000
            double pulse = Math.Exp(-Math.Pow((p - 0.15) / 0.08, 2)) + 0.35 * Math.Exp(-Math.Pow((p - 0.45) / 0.1, 2));

            Push(hrWindow, hrSmooth, WindowSamples);
            Push(breathPhaseWindow, breathPhase, WindowSamples);
            Push(hrMinute, hrSmooth, 600);

            // Smoothness: the share of heart-rate variance at the breathing frequency (one DFT bin
            // over the last 30 s), and its absolute power.
            double[] h = hrWindow.ToArray();
            double[] ph = breathPhaseWindow.ToArray();
            double mean = h.Average();
            double variance = h.Sum(x => (x - mean) * (x - mean)) / h.Length;
            double re = 0, im = 0;
            for (int i = 0; i < h.Length; i++)
            {
                re += (h[i] - mean) * Math.Cos(TwoPi * ph[i]);
                im += (h[i] - mean) * Math.Sin(TwoPi * ph[i]);
            }
            double power = 2 * (re * re + im * im) / ((double)h.Length * h.Length);
            double coherence = variance > 1e-6 ? Math.Min(1, power / variance) : 0;
            double breathFrequency = 1 / Math.Max(2, realSecondsPerBreath);
            double rest = Math.Max(0.05, variance - power);
            double lfHf = breathFrequency < 0.15 ? power / rest : rest / Math.Max(0.05, power);

            int breathSamples = (int)Math.Min(h.Length, Math.Max(10, realSecondsPerBreath * SampleRate));
            double range = h.Skip(h.Length - breathSamples).Max() - h.Skip(h.Length - breathSamples).Min();
            hrRange += (range - hrRange) * Math.Min(1, dt / 5);

            // Skin conductance: a slow tonic level with responses now and then.
            sclTonic += dt * ((4 + 1.2 * Math.Sin(TwoPi * time / 400)) - sclTonic) / 120;
            if (time >= nextResponse)
            {
                sclPhasic += 0.3 + 0.5 * random.NextDouble();
                nextResponse = time + 15 + 30 * random.NextDouble();
            }
            sclPhasic *= Math.Exp(-dt / 6);
            double scl = sclTonic + sclPhasic + 0.005 * Gaussian();
            sclSlow += (scl - sclSlow) * Math.Min(1, dt / 30);

            // Temperature warms slowly as the hands relax.
            double tempF = handTemperature + 3 * (1 - Math.Exp(-time / 300)) + 0.15 * Math.Sin(TwoPi * time / 90);

            // Muscle signal: noise whose size follows a resting level and short tension episodes.
            if (time >= nextTension)
            {
                emgTension = 6 + 6 * random.NextDouble();
                nextTension = time + 30 + 40 * random.NextDouble();
            }
            emgTension *= Math.Exp(-dt / 3);
            double emgLevel = 2.5 + 0.8 * Math.Sin(TwoPi * time / 60) + emgTension;
            double emgRaw = emgLevel * 1.41 * Gaussian();
            Push(emgWindow, emgRaw, 10);
            double emgRms = Math.Sqrt(emgWindow.Average(x => x * x));

            Values["WDHRS"] = hrSmooth;
            Values["WDHR"] = beatHr;
            Values["WDHRA"] = hrMinute.Average();
            Values["WDHRPA"] = Clamp((hrSmooth - 40) / 80, 0, 1) * 100;
            Values["WDHRR"] = hrRange;
            Values["WDHRVLFP"] = coherence;
            Values["WDHRVLFPABS"] = power;
            Values["WDHRVLFHFRATIO"] = lfHf;
            Values["WDZ41"] = Math.Abs(hrNoise) / 10 * 100 / 4;
            Values["WDBVP"] = pulse;
            Values["WDRAWBVP"] = pulse + 0.05 * Math.Sin(TwoPi * breathPhase);
            Values["WDZ17"] = pulseAmplitude;
            Values["WDBVPERROR"] = 0;
            Values["BREATHPACER"] = 0.5 - 0.5 * Math.Cos(TwoPi * pacerPhase);
            Values["WDZ00SECONDSPERBREATH"] = SecondsPerBreath;
            Values["REALBREATHPACER"] = respiration;
            Values["REALSECONDSPERBREATH"] = realSecondsPerBreath;
            Values["WDZ55"] = 0;
            Values["WDSCL"] = scl;
            Values["WDSCLST"] = scl - sclSlow;
            Values["WDSCLRAWX"] = 1000 / Math.Max(0.1, scl);
            Values["GP8TEMP"] = tempF;
            Values["GP8TEMP_CELSIUS"] = (tempF - 32) * 5 / 9;
            Values["GP8EMG"] = emgLevel;
            Values["GP8EMGRMS"] = emgRms;
            Values["GP8EMGRAW"] = emgRaw;
            Values["SPO2"] = 97.5 + 0.6 * Math.Sin(TwoPi * time / 120) + 0.1 * Gaussian();

            // Automatic (0 = away from, 1 = at the target state) and derived measurements.
            double hf = breathFrequency >= 0.15 ? power : 0.1 * rest;
            emgSmooth += (emgRms - emgSmooth) * Math.Min(1, dt / 1.5);
            Values["WDZ28"] = Clamp((pulseAmplitude - 840) / 320, 0, 1);
            Values["WDHRVLFPRANGED"] = Clamp((coherence - 0.2) / 0.6, 0, 1);
            Values["WDHRAR"] = Clamp((Values["WDHRA"] - 62) / 12, 0, 1);
            Values["WDAROUSALEXCITEMENT"] = Clamp(0.5 * (hrSmooth - 60) / 20 + 0.5 * (scl - 2) / 8, 0, 1);
            Values["RELAXATION"] = Clamp(0.5 * coherence + 0.5 * (1 - (scl - 2) / 8), 0, 1);
            Values["HR_HF_TO_OTHER_RATIO"] = hf / Math.Max(0.05, variance - hf);
            Values["WDZ27"] = Clamp(1 - Math.Abs(scl - sclSlow) / 0.5, 0, 1);
            Values["GP8EMGS"] = emgSmooth;
            Values["GP8EMGSR"] = Clamp(1 - (emgSmooth - 2) / 8, 0, 1);
            Values["GP8EMGSRR"] = Clamp((emgSmooth - 2) / 8, 0, 1);
            if (second != null)
            {
                second.Step(dt);
                foreach (var id in SecondEmgChannel ? new[] { "GP8EMGS", "GP8EMGSR", "GP8EMGSRR", "GP8EMGRAW" } : new string[0])
                    Values[id + "_CH2"] = second.Values[id];
                foreach (var id in SecondUser ? new[] { "WDHRS", "WDZ41", "WDHRVLFP", "WDSCL", "GP8TEMP" } : new string[0])
                    Values[id + "_D2"] = second.Values[id];
                if (SecondEmgChannel)
                {
                    Values["GP8EMG2CHSUM"] = emgSmooth + second.emgSmooth;
                    Values["GP8EMG2CHDIFF"] = emgSmooth - second.emgSmooth;
                }
                Levels.AddPercentToTarget(Values);
            }
            return events;
        }

        static void Push(Queue<double> q, double v, int max)
        {
            q.Enqueue(v);
            while (q.Count > max)
                q.Dequeue();
        }

        static double Wrap(double phase)
        {
            return phase - Math.Round(phase);
        }

        public static double Clamp(double v, double lo, double hi)
        {
            return v < lo ? lo : (v > hi ? hi : v);
        }

        double Gaussian()
        {
            double u1 = 1 - random.NextDouble();
            double u2 = random.NextDouble();
            return Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(TwoPi * u2);
        }
    }

    /// <summary>
    /// Starting and target levels of each feedback class, as the client sets them on the device
    /// (SetStartingLevel.../SetTargetLevel..., Recalibrate... returns to the measurement's own range),
    /// and the percent-to-target measurements computed from them: 0 at the starting level, 1 at the target.
    /// </summary>
    public sealed class FeedbackLevels
    {
        static readonly string[,] PercentToTarget =
        {
            // feedback class, measurement its levels are on, percent-to-target measurement
            { "SCL", "WDSCL", "WDSCLR" }, { "HRAverage", "WDHRA", "WDHRAP" }, { "HRRange", "WDHRR", "WDHRRP" },
            { "BVPRange", "WDZ17", "WDBVPRANGEP" }, { "HRVRaw", "WDHRVLFHFRATIO", "WDHRVLFPRAW" },
            { "HRHFOverOther", "HR_HF_TO_OTHER_RATIO", "HR_HF_TO_OTHER_RATIO_MANUAL_RANGED" }, { "SCLStability", "WDSCLST", "WDSCLSTP" },
            { "Temp", "GP8TEMP", "GP8TEMPP" }, { "EMG", "GP8EMGS", "GP8EMGSP" }, { "EMGCH2", "GP8EMGS_CH2", "GP8EMGSP_CH2" },
            { "EMGSum", "GP8EMG2CHSUM", "GP8EMG2CHSUMP" }, { "EMGDiff", "GP8EMG2CHDIFF", "GP8EMG2CHDIFFP" },
        };

        public readonly Dictionary<string, double> Starting = new Dictionary<string, double>(), Target = new Dictionary<string, double>();

        /// <summary>Takes a level command for a feedback class; false when the command is not one.</summary>
        public bool Command(string command, string feedback, string value)
        {
            if (command == null || feedback == null)
                return false;
            bool starting = command.StartsWith("SetStartingLevel"), target = command.StartsWith("SetTargetLevel");
            if ((starting || target) && double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double level))
            {
                (starting ? Starting : Target)[feedback] = level;
                return true;
            }
            if (!command.StartsWith("Recalibrate"))
                return false;
            if (!command.StartsWith("RecalibrateTarget"))
                Starting.Remove(feedback);
            if (!command.StartsWith("RecalibrateStarting"))
                Target.Remove(feedback);
            return true;
        }

        public void AddPercentToTarget(Dictionary<string, double> values)
        {
            for (int i = 0; i < PercentToTarget.GetLength(0); i++)
            {
                var measured = Measurements.Find(PercentToTarget[i, 1]);
                if (!values.ContainsKey(measured.Id))
                    continue;
                double start = Starting.TryGetValue(PercentToTarget[i, 0], out double s) ? s : measured.Low;
                double target = Target.TryGetValue(PercentToTarget[i, 0], out double t) ? t : measured.High;
                values[PercentToTarget[i, 2]] = target == start ? 0 : Physiology.Clamp((values[measured.Id] - start) / (target - start), 0, 1);
            }
        }
    }
}
