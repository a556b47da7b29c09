/*
 * Holds a pair of recording and paused flags compared field by field; ChangeFlag gives each field
 * its own bit so the two can be combined.
 */
using System;

namespace TeldeTix.Session {
public struct SessionStatus : IEquatable<SessionStatus> {

	public bool IsRecording {
		get;
		set;
	}

	public bool IsPaused {
		get;
		set;
	}

	[Flags]
	public enum ChangeFlag {
		IsRecording = 1,
		IsPaused = 1 << 1
	}

	public override bool Equals(object obj)
	{
		if (obj == null) {
			return false;
		}
		if (!(obj is SessionStatus)) {
			return false;
		}
		SessionStatus other = (SessionStatus) obj;
		return Equals (other);
	}

	public bool Equals(SessionStatus p) {
		return IsRecording == p.IsRecording && IsPaused == p.IsPaused;
	}

	/// <summary>
	/// Packs the flags into 0–3 with recording as the high bit, so recording and not paused gives
	/// 2, and equal statuses always hash alike.
	/// </summary>
	public override int GetHashCode() {
		int ret = IsRecording ? 1 : 0;
		ret <<= 1;
		ret += IsPaused ? 1 : 0;
		return ret;
	}

	public static bool operator == (SessionStatus a, SessionStatus b) {
		return a.Equals (b);
	}
	public static bool operator != (SessionStatus a, SessionStatus b) {
		return ! a.Equals (b);
	}
}
}
