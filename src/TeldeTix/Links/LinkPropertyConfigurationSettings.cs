/*
 * Carries the settings for one link property, covering what it measures, which control signal
 * drives it, and how its values are labelled, formatted, smoothed and defaulted. The struct does
 * no validation of its own, and the copy constructor duplicates every member of another instance.
 */
using System;
using UnityEngine;

namespace TeldeTix.Links {
    public struct LinkPropertyConfigurationSettings {
        public MeasurementId MeasurementId { get; set; }
        public Type ControlSignalType;
        public PerFeedbackControlSignalDescriptor ControlSignalDescriptor;
        public string LabelText { get; set; }
        public string ShortLabelText { get; set; }
        public Func<float, string> DataFormatter { get; set; }

        /// <summary>
        /// These are nullable, so null can mean that no value was supplied, which is distinct from
        /// zero.
        /// </summary>
        public float? SmoothAmount { get; set; }
        public LinkPropertyRangedResultChangeMethod ChangeMethod;
        public float? DefaultRangedResult { get; set; }
        public float? DefaultNonRangedResult { get; set; }
        public Math.Range RangedResultOutputRange;

        /// <summary>
        /// Each member is copied across, but the Type and Func members still refer to the same
        /// objects as in other.
        /// </summary>
        public LinkPropertyConfigurationSettings(LinkPropertyConfigurationSettings other) {
            MeasurementId = other.MeasurementId;
            ControlSignalType = other.ControlSignalType;
            ControlSignalDescriptor = other.ControlSignalDescriptor;
            LabelText = other.LabelText;
            ShortLabelText = other.ShortLabelText;
            DataFormatter = other.DataFormatter;
            SmoothAmount = other.SmoothAmount;
            ChangeMethod = other.ChangeMethod;
            DefaultRangedResult = other.DefaultRangedResult;
            DefaultNonRangedResult = other.DefaultNonRangedResult;
            RangedResultOutputRange = other.RangedResultOutputRange;
        }
    }
}
