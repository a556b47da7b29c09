/*
 * Measures elapsed real time in seconds, with pause and resume, from Time.realtimeSinceStartup,
 * which keeps running when Time.timeScale is zero. Elapsed time is folded into time lazily,
 * whenever Pause or the Time getter runs, and lastTimeStamp marks how far it has been counted.
 */
using UnityEngine;

namespace TeldeTix.Diagnostics
{
    public class StopWatch
    {
        private bool isPaused;
        private float time;
        private float lastTimeStamp;
        private float startTime;

        public StopWatch()
        {
            this.Start(0f);
        }

        /// <summary>
        /// startTime is an offset: after Start(5f), Time reads about 7 two seconds later.
        /// </summary>
        public void Start(float startTime = 0f)
        {
            this.isPaused = false;
            this.time = startTime;
            this.lastTimeStamp = global::UnityEngine.Time.realtimeSinceStartup;
            this.startTime = startTime;
        }

        public void Pause()
        {
            if (this.isPaused)
            {
                return;
            }

            this.time += global::UnityEngine.Time.realtimeSinceStartup - this.lastTimeStamp;
            this.lastTimeStamp = global::UnityEngine.Time.realtimeSinceStartup;
            this.isPaused = true;
        }

        public void Resume()
        {
            if (!this.isPaused)
            {
                return;
            }

            // Only the stamp moves forward, so the paused interval is never added to time.
            this.lastTimeStamp = global::UnityEngine.Time.realtimeSinceStartup;
            this.isPaused = false;
        }

        public bool IsPaused
        {
            get { return this.isPaused; }
        }

        public float Time
        {
            get
            {
                if (!this.isPaused)
                {
                    this.time += global::UnityEngine.Time.realtimeSinceStartup - this.lastTimeStamp;
                    this.lastTimeStamp = global::UnityEngine.Time.realtimeSinceStartup;
                }

                return this.time;
            }
        }

        public float StartTime
        {
            get { return this.startTime; }
        }
    }
}
