/*
 * Runs an FPSCounter from a Unity component. Enabling and disabling the component starts and stops
 * the counter, each frame's Update adds one stamp, and the measured value and the event are passed
 * through.
 */
using UnityEngine;

namespace TeldeTix.Diagnostics
{
    public class FPSCounterBehaviour : Singleton<FPSCounterBehaviour>
    {
        private FPSCounter impl;

        protected override void OnAwake()
        {
            this.impl = new FPSCounter();
        }

        private void OnEnable()
        {
            this.impl.Start();
        }

        private void OnDisable()
        {
            this.impl.Stop();
        }

        private void Update()
        {
            this.impl.Update();
        }

        public float MeasuredValue
        {
            get { return this.impl.MeasuredValue; }
        }

        public event FPSCounter.LastSecondFPSCalculatedDelegate LastSecondFPSCalculated
        {
            // Handlers are stored on the inner counter, so subscribing needs OnAwake to have
            // created it first.
            add { this.impl.LastSecondFPSCalculated += value; }
            remove { this.impl.LastSecondFPSCalculated -= value; }
        }
    }
}
