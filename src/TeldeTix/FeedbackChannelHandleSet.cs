/*
 * Ordered, duplicate-free collection of feedback channel handles that always holds a primary and a
 * fallback handle, neither of which can be removed. Handles enter only through DoAdd, which
 * validates them, skips ones already present and counts those whose channel number id is a raw
 * channel index. IsNormalized is true when that count is zero. Clear is unsupported, and equality
 * compares read-only state, handle order and the two special handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeldeTix
{
public class FeedbackChannelHandleSet : ICollection<FeedbackChannelHandle>,
	IEquatable<FeedbackChannelHandleSet>
{
	#region Construction
	private readonly List<FeedbackChannelHandle> handleList = new List<FeedbackChannelHandle>();
	private readonly FeedbackChannelHandle primaryFeedbackChannelHandle;
	private readonly FeedbackChannelHandle fallbackFeedbackChannelHandle;
	/// <summary>
	/// Starts true, so the private constructor yields a read-only set. Each public constructor sets
	/// it to false after adding the two required handles.
	/// </summary>
	private readonly bool isReadonly = true;
	/// <summary>
	/// Number of listed handles whose ChannelNumberId is a ChannelNumberIndex; DoAdd and Remove
	/// keep it in step with the list.
	/// </summary>
	private int numNonNormalizedChannels = 0;

	private FeedbackChannelHandleSet()
	{
	}
	/// <summary>
	/// The primary doubles as the fallback, and DoAdd skips the duplicate, so the new set has Count
	/// 1.
	/// </summary>
	public FeedbackChannelHandleSet(FeedbackChannelHandle primaryFeedbackChannelHandle)
		:this(primaryFeedbackChannelHandle, primaryFeedbackChannelHandle)
	{
	}
	public FeedbackChannelHandleSet(FeedbackChannelHandle primaryFeedbackChannelHandle,
		FeedbackChannelHandle fallbackFeedbackChannelHandle)
	{
		if(string.IsNullOrEmpty(primaryFeedbackChannelHandle.ClassName))
		{
			throw new ArgumentException("Must have primary feedback class name");
		}
		if(!primaryFeedbackChannelHandle.ChannelNumberId.IsValid)
		{
			throw new ArgumentException("Primary feedback channel number id is not valid");
		}
		if(string.IsNullOrEmpty(fallbackFeedbackChannelHandle.ClassName))
		{
			throw new ArgumentException("Fallback feedback class name is null or empty");
		}
		if(!fallbackFeedbackChannelHandle.ChannelNumberId.IsValid)
		{
			throw new ArgumentException("Fallback feedback channel number id is not valid");
		}
		// The primary goes in first and the fallback second, so both lead the enumeration order.
		DoAdd(primaryFeedbackChannelHandle);
		DoAdd(fallbackFeedbackChannelHandle);
		this.isReadonly = false;
		this.primaryFeedbackChannelHandle = primaryFeedbackChannelHandle;
		this.fallbackFeedbackChannelHandle = fallbackFeedbackChannelHandle;
	}
	/// <summary>
	/// The primary and fallback are added first, then the rest of the other set's list is appended
	/// with duplicates skipped. The copy therefore holds the same handles in the same order.
	/// </summary>
	public FeedbackChannelHandleSet(FeedbackChannelHandleSet other)
	{
		if(other == null) { throw new NullReferenceException(); }
		DoAdd(other.primaryFeedbackChannelHandle);
		DoAdd(other.fallbackFeedbackChannelHandle);
		this.isReadonly = false;
		this.primaryFeedbackChannelHandle = other.primaryFeedbackChannelHandle;
		this.fallbackFeedbackChannelHandle = other.fallbackFeedbackChannelHandle;
		for(int i = 0; i < other.handleList.Count; ++i)
		{
			DoAdd(other.handleList[i]);
		}
	}
	#endregion

	#region ICollection<FeedbackChannelHandle>
	public int Count { get { return handleList.Count; } }
	public bool IsReadOnly { get { return isReadonly; } }

	public IEnumerator<FeedbackChannelHandle> GetEnumerator()
	{
		return handleList.GetEnumerator();
	}

	private void DoAdd(FeedbackChannelHandle item)
	{
		if(!item.IsValid) { throw new ArgumentException("Item is not valid"); }
		// Duplicates are ignored silently, which keeps the non-normalized count from rising twice
		// for one handle.
		if(Contains(item)) { return; }
		if(item.ChannelNumberId.ValueType == FeedbackChannelNumberIdValueType.ChannelNumberIndex)
		{
			++numNonNormalizedChannels;
		}
		handleList.Add(item);
	}

	public void Add(FeedbackChannelHandle item)
	{
		if(isReadonly) { throw new InvalidOperationException("Read only"); }
		DoAdd(item);
	}
	public void Clear()
	{
		throw new InvalidOperationException("Not supported");
	}

	public bool Contains(FeedbackChannelHandle item)
	{
		return handleList.Contains(item);
	}

	public void CopyTo(FeedbackChannelHandle[] array, int arrayIndex)
	{
		handleList.CopyTo(array, arrayIndex);
	}

	public bool Remove(FeedbackChannelHandle item)
	{
		if(isReadonly) { throw new InvalidOperationException("Read only"); }
		if(!item.IsValid) { throw new ArgumentException("Item is not valid"); }
		// The two required handles are rejected before the list is touched, so the set never loses
		// them.
		if(primaryFeedbackChannelHandle == item)
		{
			throw new InvalidOperationException(
				"Can not remove the primary feedback channel handle");
		}
		if(fallbackFeedbackChannelHandle == item)
		{
			throw new InvalidOperationException(
				"Can not remove the fallback feedback channel handle");
		}
		// The count drops only when the handle was actually in the list.
		if(handleList.Remove(item))
		{
			if(item.ChannelNumberId.ValueType == FeedbackChannelNumberIdValueType.ChannelNumberIndex)
			{
				--numNonNormalizedChannels;
			}
			return true;
		}
		return false;
	}
	#endregion

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	{
		return this.handleList.GetEnumerator();
	}

	public FeedbackChannelHandle PrimaryFeedbackChannelHandle
	{
		get { return primaryFeedbackChannelHandle; }
	}

	public FeedbackChannelHandle FallbackFeedbackChannelHandle
	{
		get { return fallbackFeedbackChannelHandle; }
	}

	public bool IsNormalized
	{
		get { return numNonNormalizedChannels == 0; }
	}

	#region IEquatable<FeedbackChannelHandleSet>
	public bool Equals(FeedbackChannelHandleSet other)
	{
		if(other == null) { return false; }
		if(object.ReferenceEquals(this, other)) { return true; }
		if(isReadonly != other.isReadonly) { return false; }
		// SequenceEqual compares in order, so two sets holding the same handles added in a
		// different order are not equal.
		if(!this.SequenceEqual(other)) { return false; }
		if(primaryFeedbackChannelHandle != other.primaryFeedbackChannelHandle) { return false; }
		if(fallbackFeedbackChannelHandle != other.fallbackFeedbackChannelHandle) { return false; }
		return true;
	}
	#endregion
}
}
