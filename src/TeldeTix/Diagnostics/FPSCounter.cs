/*
 * Measures frames per second over a sliding window of roughly the last second. Each Update records
 * a real-time stamp and drops old ones, and MeasuredValue divides the number of frame intervals by
 * the time they span. A second stopwatch raises LastSecondFPSCalculated about once per second with
 * that value. Start resets both stopwatches to zero and Stop clears the stamps, so a restart
 * begins a fresh window.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TeldeTix.Diagnostics
{
    public class FPSCounter
    {
        public delegate void LastSecondFPSCalculatedDelegate(float fps);

        public event LastSecondFPSCalculatedDelegate LastSecondFPSCalculated;

        private StopWatch eventStopWatch = new StopWatch();
        private StopWatch measuredValueStopWatch = new StopWatch();

        private LinkedList<float> frameTimeStampHistory = new LinkedList<float>();

        public void Start()
        {
            this.eventStopWatch.Start(0f);
            this.measuredValueStopWatch.Start(0f);
        }

        public void Stop()
        {
            Debug.LogWarning("FPS can't be calculated while the FPS counter is disabled");
            this.frameTimeStampHistory.Clear();
        }

        public void Update()
        {
            this.frameTimeStampHistory.AddLast(this.measuredValueStopWatch.Time);

            var current = this.frameTimeStampHistory.First;
            // Drops the oldest stamp only while the next one is still at least one second older
            // than the newest, so one stamp just over a second old is kept. For example, stamps
            // 0.0, 0.4, 0.9 and 1.5 lose 0.0 and keep 0.4 onward.
            while (this.frameTimeStampHistory.Last.Value - current.Value > 1f)
            {
                var next = current.Next;
                if (this.frameTimeStampHistory.Last.Value - next.Value < 1f)
                {
                    break;
                }

                this.frameTimeStampHistory.Remove(current);
                current = next;
            }

            if (this.eventStopWatch.Time >= 1f)
            {
                LastSecondFPSCalculated?.Invoke(this.MeasuredValue);
                this.eventStopWatch.Start(0f);
            }
        }

        public float MeasuredValue
        {
            get
            {
                if (this.frameTimeStampHistory.Count < 2)
                {
                    return 0f;
                }

                // With 0.4, 0.9 and 1.5 left, this gives 2 intervals / 1.1 s, about 1.8 FPS.
                return (this.frameTimeStampHistory.Count - 1) /
                       (this.frameTimeStampHistory.Last.Value - this.frameTimeStampHistory.First.Value);
            }
        }
    }
}
