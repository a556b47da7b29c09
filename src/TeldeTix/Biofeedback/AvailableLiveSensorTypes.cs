/*
 * Wraps an optional set of sensor types that the feedback class registry reports as available, and
 * checks whether a requested list of sensor types can be served. A null set is the All value and
 * accepts any non-null request. An empty set is the None value and accepts only requests it is a
 * superset of, which means empty ones. Collect builds the set through the registry and falls back
 * to None when the registry leaves it null. Equality compares set contents, and a null set equals
 * only another null set.
 */
using System;
using System.Collections.Generic;
using TeldeTix.Activation;
using TeldeTix.Extensions;
using UnityEngine;

namespace TeldeTix.Biofeedback
{
	public struct AvailableLiveSensorTypes : IEquatable<AvailableLiveSensorTypes>
	{
		public static readonly AvailableLiveSensorTypes All = new AvailableLiveSensorTypes(null);
		public static readonly AvailableLiveSensorTypes None = new AvailableLiveSensorTypes(new HashSet<DeviceSensorType>());
		
		/// <summary>
		/// Null means no restriction; otherwise holds the available types.
		/// </summary>
		private readonly HashSet<DeviceSensorType> set;

		private AvailableLiveSensorTypes(HashSet<DeviceSensorType> set)
		{
			this.set = set;
		}
		
		public static AvailableLiveSensorTypes Collect (IFeedbackClassRegistry feedbackClassRegistry, IFeedbackActivationManager feedbackActivationManager)
		{
			HashSet<DeviceSensorType> set = null;
			// The registry fills the set through the ref argument and may leave it null, which is
			// treated as None rather than All.
			feedbackClassRegistry.AllAvailableSensorTypes (feedbackActivationManager, ref set);
			
			if (set == null)
				return None;
			
			return new AvailableLiveSensorTypes (set);
		}
		
		public static AvailableLiveSensorTypes Collect (IFeedbackActivationManager feedbackActivationManager)
		{
			HashSet<DeviceSensorType> set = null;
			feedbackActivationManager.FeedbackClassRegistry.AllAvailableSensorTypes (feedbackActivationManager, ref set);
			
			if (set == null)
				return None;
			
			return new AvailableLiveSensorTypes (set);
		}
		
		/// <summary>
		/// A request of {HeartRate} against an available set of {BVP} is not a subset, so the code
		/// falls through to the heart-rate rule and returns true because BVP is present. With
		/// strict set, the same request returns false.
		/// </summary>
		public bool Include (IEnumerable<DeviceSensorType> other, bool strict = false)
		{
			if (other == null)
				return false;
			
			if (set == null)
				return true;
			
			if (set.IsSupersetOf (other))
				return true;
			
			if (set.Count == 0 | strict) {
				return false;
			}
			
			bool
				hasBase = false,
				hasECG = false,
				hasHR = false;
			
			// Any requested type other than BVP, ECG or HeartRate rejects the whole request at
			// once.
			foreach (DeviceSensorType item in other) {
				switch (item) {
					case DeviceSensorType.BVP:
						hasBase = true;
						break;
					case DeviceSensorType.ECG:
						hasECG = true;
						break;
					case DeviceSensorType.HeartRate:
						hasHR = true;
						break;
					default:
						return false;
				}
			}
			
			if (hasBase && hasECG) {
				Debug.LogError ("Conflict detected!");
				
				return false;
			}
			
			// Only a request that includes HeartRate is accepted here, and then any one of the
			// three types in the available set serves it. For example, {BVP, HeartRate} against
			// {ECG} returns true, while {BVP} alone returns false.
			if (hasHR) {
				return set.Contains (DeviceSensorType.BVP)
					|| set.Contains (DeviceSensorType.ECG)
					|| set.Contains (DeviceSensorType.HeartRate);
			}
			
			return false;
		}
		
		public override bool Equals (object obj)
		{
			if (obj == null)
				return false;
			
			if (!(obj is AvailableLiveSensorTypes))
				return false;
			
			var other = (AvailableLiveSensorTypes)obj;
			
			return Equals (other);
		}
		
		public bool Equals (AvailableLiveSensorTypes other)
		{
			if (set == other.set)
				return true;
			
			if (set == null || other.set == null)
				return false;
			
			return set.SetEquals (other.set);
		}
		
		public override int GetHashCode ()
		{
			return set == null ? 0 : set.GetHashCode ();
		}
		
		public static bool operator == (AvailableLiveSensorTypes a, AvailableLiveSensorTypes b)
		{
			return a.Equals (b);
		}
		
		public static bool operator != (AvailableLiveSensorTypes a, AvailableLiveSensorTypes b)
		{
			return !a.Equals (b);
		}
	}
}
