/*
 * Keeps a status alert in step with the client's connection, device and session state. Each Update
 * computes a status code and message and compares them with the last ones seen. On a change it
 * closes the current message box, stores the new values and clears the message data's dirty flag.
 * Screen size changes trigger Layout, and the static BecameShown and BecameHidden events fire when
 * the box's presence changes. IgnoreSessionStatus suppresses session stopped and paused alerts and
 * forces an immediate recheck.
 */
using System;
using TeldeTix;
using SVBiofeedback = TeldeTix.Biofeedback;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TeldeTix
{
public struct StatusAlertCustomMessage
{
	/// <summary>
	/// Lets attached data force a refresh of an unchanged message by setting Dirty; Update clears
	/// the flag once handled.
	/// </summary>
	public interface IData
	{
		bool Dirty { get; set; }
	}

	private string text;
	/// <summary>
	/// A null text reads as empty, so default messages compare equal to string.Empty.
	/// </summary>
	public string Text { get { return text != null ? text : ""; } set { text = value; } }
	public IData Data;

	public static implicit operator string(StatusAlertCustomMessage msg)
	{
		return msg.Text;
	}

	public static implicit operator StatusAlertCustomMessage(string text)
	{
		return new StatusAlertCustomMessage { Text = text };
	}
}

public class StatusAlert : Singleton<StatusAlert>
{
	private interface MessageBoxHandle
	{
		void Close();
		void Layout();
	}

	private int? lastGlobalStatusCode;
	private string lastGlobalStatusMessage = string.Empty;
	private MessageBoxHandle messageBox;
	private int screenWidth;
	private int screenHeight;
	private static bool ignoreSessionStatus;

	public static event Action BecameShown, BecameHidden;

#region Session/device status look-up properties
	private int GlobalStatusCode
	{
		get
		{
			// A device pausing error counts regardless of IgnoreSessionStatus, while a missing or
			// paused session counts only when session status is not ignored. Both cases return -1.
			if((SVClient.instance.GenericDevice.LastErrorKind ==
				SVBiofeedback.DeviceErrorKind.PausingError) || (!ignoreSessionStatus &&
						((SVClient.instance.CurrentSession == null)
						|| SVClient.instance.CurrentSession.IsPaused)))
			{
				return -1;
			}
			StatusAlertCustomMessage customMessage = default(StatusAlertCustomMessage);
			if(!string.IsNullOrEmpty(customMessage.Text))
			{
				return -1;
			}
			return 1;
		}
	}

	private StatusAlertCustomMessage GlobalStatusMessage
	{
		get
		{
			// Same priority as GlobalStatusCode: the device's error message wins over the session
			// messages.
			if(SVClient.instance.GenericDevice.LastErrorKind ==
				SVBiofeedback.DeviceErrorKind.PausingError)
			{
				return SVClient.instance.GenericDevice.LastErrorMessage;
			}
			var msg = default(StatusAlertCustomMessage);
			if(ignoreSessionStatus) { return msg; }

			if(SVClient.instance.CurrentSession == null)
			{
				return "Session Stopped";
			}
			if(SVClient.instance.CurrentSession.IsPaused)
			{
				return "Session Paused";
			}
			return msg;
		}
	}

	private static string GlobalStatusDevice
	{
		get
		{
			if(SVClient.instance.GenericDevice.LastErrorKind ==
				SVBiofeedback.DeviceErrorKind.PausingError)
			{
				// A few device names map to fixed titles; any other device shows its user-friendly
				// name.
				string name = SVClient.instance.GenericDevice.Name;
				if(name == "WD")
				{
					return "Finger Sensor Error";
				}
				if(name == "GP8")
				{
					return "GP8 Amp Error";
				}
				else if(name == "ER")
				{
					return "Connection Status";
				}
				return SVClient.instance.GenericDevice.UserFriendlyName;
			}
			if(ignoreSessionStatus)
			{
				return "";
			}
			if((SVClient.instance.CurrentSession == null) ||
				(SVClient.instance.CurrentSession.IsPaused))
			{
				return "Session Status";
			}
			return "";
		}
	}
#endregion

	private void Update()
	{
		bool messageBoxChanged = false;
		if((SVClient.instance == null) || (!SVClient.instance.IsConnected()))
		{
			if(messageBox != null)
			{
				messageBox.Close();
				messageBox = null;
				messageBoxChanged = true;
			}
		}
		else
		{
			var statusCode = this.GlobalStatusCode;
			var statusMessage = this.GlobalStatusMessage;

			// A null last code means nothing has been recorded yet, as after OnDisable or an
			// IgnoreSessionStatus change, so that check always counts as a change.
			if(!lastGlobalStatusCode.HasValue || (statusCode != lastGlobalStatusCode.Value) ||
				(statusMessage.Text != lastGlobalStatusMessage) ||
				((statusMessage.Data != null) && statusMessage.Data.Dirty))
			{
				var oldMessageBox = messageBox != null;
				if(messageBox != null)
				{
					messageBox.Close();
					messageBox = null;
					messageBoxChanged = true;
				}
				if((statusCode < 0) && (messageBox != null))
				{
					messageBoxChanged = !oldMessageBox;
					messageBox.Layout();
				}
				lastGlobalStatusCode = statusCode;
				// Stored through the implicit string conversion, so null text is kept as empty.
				lastGlobalStatusMessage = statusMessage;
				if(statusMessage.Data != null)
				{
					statusMessage.Data.Dirty = false;
				}
			}
		}
		if((screenWidth != Screen.width) || (screenHeight != Screen.height))
		{
			screenWidth = Screen.width;
			screenHeight = Screen.height;
			if(messageBox != null)
			{
				messageBox.Layout();
			}
		}
		if(messageBoxChanged)
		{
			if(messageBox != null)
			{
				if(BecameShown != null) { BecameShown(); }
			}
			else
			{
				if(BecameHidden != null) { BecameHidden(); }
			}
		}
	}

	public static bool IsShown
	{
		get { return IsAlive && (Instance.messageBox != null); }
	}

	private void OnDisable()
	{
		lastGlobalStatusCode = null;
		lastGlobalStatusMessage = string.Empty;
		// Zero sizes make the next Update see a size change and record the screen size again.
		screenWidth = 0;
		screenHeight = 0;
		if(messageBox != null)
		{
			messageBox.Close();
			messageBox = null;
			if(BecameHidden != null) { BecameHidden(); }
		}
	}

	public static bool IgnoreSessionStatus
	{
		get { return ignoreSessionStatus; }
		set
		{
			if(ignoreSessionStatus == value) { return; }
			ignoreSessionStatus = value;
			// IsAlive guards Instance, so the flag can be set while no instance is alive; it takes
			// effect when one next runs Update.
			if(IsAlive)
			{
				Instance.lastGlobalStatusCode = null;
				Instance.lastGlobalStatusMessage = string.Empty;
				Instance.Update();
			}
		}
	}
}
}
