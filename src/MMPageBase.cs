/*
 * Base class for main-menu pages, holding the layout state and default behaviour that pages share.
 * A host calls LayoutAll with new content and background rectangles. LayoutAll only stores them,
 * runs the OnMainContentRectChanged hook and marks the page dirty. The next PassOnGUI performs
 * that deferred layout once, in the order LayoutGUIAll, LayoutPage, LayoutGUIPostPage, and then
 * draws through PassOnGUIPage. Part and the part methods let shared layouts query and set which
 * status items a page shows, and OneShotEvents lets callers wait for a page's next layout or ready
 * signal.
 */
using System;
using System.Collections.Generic;
using System.Linq;



using IntPtr = System.IntPtr;
using Color = UnityEngine.Color;
using Rect = UnityEngine.Rect;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using GUI = UnityEngine.GUI;
using GUIContent = UnityEngine.GUIContent;
using Vector4 = UnityEngine.Vector4;
using Behaviour = UnityEngine.Behaviour;
using GameObject = UnityEngine.GameObject;
using Light = UnityEngine.Light;
using Time = UnityEngine.Time;
using Input = UnityEngine.Input;
using GUILayout = UnityEngine.GUILayout;
using File = System.IO.File;
using Path = System.IO.Path;
using Directory = System.IO.Directory;
using Debug = UnityEngine.Debug;
using PlayerPrefs = UnityEngine.PlayerPrefs;
using AudioSource = UnityEngine.AudioSource;
using TeldeTix.Biofeedback;

public abstract partial class MMPageBase
{
	public enum Orientation
	{
		Portrait,
		Landscape,
	}

	// Public properties

	public string												Tag { get; protected set; }
	public Orientation											PreferredOrientation { get; protected set; }
	public abstract void										LayoutPage();
	/// <summary>
	/// Runs the shared step, then the subclass's LayoutPage, then the post-page step. It is called
	/// only from PassOnGUI.
	/// </summary>
	private void												LayoutGUI()
																{
																	LayoutGUIAll();
																	LayoutPage();
																	LayoutGUIPostPage();
																}
	public abstract void										PassOnGUIPage();

	public void													PassOnGUI()
																{
																	// The flag is cleared before layout runs, so a
																	// LayoutAll call made during LayoutPage sets it
																	// again and causes another layout on the next pass
																	// instead of being lost.
																	if (guiNeedsLayout)
																	{
																		guiNeedsLayout = false;
																		LayoutGUI();
																	}

																	PassOnGUIPage();
																}

	public virtual void											InitPage(MainMenuNav.MMPage page)
																{
																}

	public virtual void											CleanupPage()
																{
																}

	public virtual void											PassUpdate()
																{
																}

	public virtual bool											Refresh()
																{
																	return false;
																}

	/// <summary>
	/// By default, re-creating a page tears it down the same way as leaving it.
	/// </summary>
	public virtual void											CleanupPageBeforeReCreate()
																{
																	CleanupPage();
																}
	

	public virtual bool											Enabled
																{
																	get { return enabled; }
																	set { enabled = value; }
																}

	/// <summary>
	/// The defaults describe a page that is ready at once, never locks input and does not allow
	/// sensor errors to be shown. Subclasses override whichever of these differ.
	/// </summary>
	public virtual bool											Ready
																{
																	get { return true; }
																}

	public virtual bool											UserInputLocked
																{
																	get { return false; }
																}

	public virtual bool											SensorErrorShowingAllowed
																{
																	get { return false; }
																}

	// These functions all relate to getting/setting individual status items in shared page layouts

	public struct Part
	{
		/// <summary>
		/// id and description back each other up: Description falls back to the text of id, and Id
		/// falls back to a non-empty description, so a Part built from either value answers both
		/// properties.
		/// </summary>
		private object id;
		private string description;
		public string											Description
																{
																	get
																	{
																		if (description != null)
																		{
																			return description;
																		}
																		if (id == null)
																		{
																			return "";
																		}
																		// Example: id 7 with no description gives "7", and a
																		// Part with both values null gives an empty string.
																		return id.ToString() ?? "";
																	}
																	set { description = value; }
																}
		public object											Id
																{
																	get
																	{
																		if (id != null)
																		{
																			return id;
																		}
																		// An empty description does not count, so a Part
																		// with neither value has a null Id.
																		if (!string.IsNullOrEmpty(description))
																		{
																			return description;
																		}
																		return null;
																	}
																	set { id = value; }
																}
	}

	/// <summary>
	/// The base adds nothing to the collection and returns 0.
	/// </summary>
	public virtual int											GetAllParts(ICollection<Part> parts)
																{
																	return 0;
																}

	public virtual int											GetShownParts(ICollection<object> parts)
																{
																	return 0;
																}

	/// <summary>
	/// A page without parts has nothing to show or hide, so the base ignores the set.
	/// </summary>
	public virtual void											SetShownParts(IEnumerable<object> parts)
																{
																}
	
	public virtual bool											IsPartEntirelyVisible(object part)
																{
																	return false;
																}

	
	/// <summary>
	/// Collects the shown parts into a temporary list and keeps those that IsPartEntirelyVisible
	/// accepts. Pass null for parts to get only the count. With the base defaults the shown list is
	/// empty, so the result is 0.
	/// </summary>
	public virtual int											GetEntirelyVisibleParts(ICollection<object> parts)
																{
																	var shown = new List<object>();
																	GetShownParts(shown);
																	int count = 0;
																	for (int i = 0; i < shown.Count; ++i)
																	{
																		if (IsPartEntirelyVisible(shown[i]))
																		{
																			++count;
																			if (parts != null)
																			{
																				parts.Add(shown[i]);
																			}
																		}
																	}
																	return count;
																}
        public virtual void											ShowAllParts()
																{
																	var parts = new List<Part>();
																	GetAllParts(parts);
																	if (parts.Count > 0)
																	{
																		// Passes the Id of every part, so a part keyed only
																		// by its description is identified by that text.
																		// Nothing is set when the page lists no parts.
																		SetShownParts(parts.Select(p => p.Id));
																	}
																}



	// Page status events

	public abstract class Events
	{
		public abstract event System.Action						Layout;
		public abstract event System.Action						Ready;
		protected											Events()
																{
																}
	}

	public Events												OneShotEvents { get { return oneShotEvents; } }
	protected void												FireOneShotLayoutEvent() { oneShotEvents.FireLayoutEvent(); }
	protected void												FireOneShotReadyEvent() { oneShotEvents.FireReadyEvent(); }

	/// <summary>
	/// Created with OneShot set, so each Layout or Ready handler runs at most once and must
	/// subscribe again to hear the next signal.
	/// </summary>
	private readonly ConcreteEvents								oneShotEvents = new ConcreteEvents { OneShot = true };

	private class ConcreteEvents : Events
	{
		public override event System.Action						Layout;
		public override event System.Action						Ready;
		public bool												OneShot { get; set; }
		public void												FireLayoutEvent()
																{
																	if (Layout != null)
																	{
																		Layout();
																		if (OneShot)
																		{
																			// Clearing after the invocation also drops any
																			// handler that subscribed while the event was
																			// running.
																			Layout = null;
																		}
																	}
																}
		public void												FireReadyEvent()
																{
																	if (Ready != null)
																	{
																		Ready();
																		if (OneShot)
																		{
																			Ready = null;
																		}
																	}
																}
	}

#region new

	// Public status

	public bool													NeedsLayout { get { return guiNeedsLayout; } }

#endregion

	// Subclasses only

	protected Rect												mainContentRect = new Rect(0, 0, 0, 0);
	protected Rect												mainBackgroundRect = new Rect(0, 0, 0, 0);
	protected bool												guiNeedsLayout;
	protected bool												enabled;
	
	protected												MMPageBase()
																{
																}

	protected virtual void										OnMainContentRectChanged()
																{
																}

	/// <summary>
	/// Only stores the rectangles and marks the page dirty, and the layout itself waits for the
	/// next PassOnGUI. OnMainContentRectChanged runs before the flag is set.
	/// </summary>
	public void													LayoutAll(Rect _mainContentRect, Rect _mainBackgroundRect)
																{
																	mainContentRect = _mainContentRect;
																	mainBackgroundRect = _mainBackgroundRect;

																	OnMainContentRectChanged();

																	guiNeedsLayout = true;
																}
	
	private void												LayoutGUIAll()
																{
																}

	public void													LayoutGUIPostPage()
																{
																}
}
