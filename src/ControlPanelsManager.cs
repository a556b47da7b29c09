/*
 * Keeps one instance of each control panel type in a static dictionary and tracks at most one of
 * them as the current panel. The host calls PassUpdate and PassOnGUI every frame. The back-quote
 * key forces the clinical panel open; otherwise the current panel gets its own update. After
 * either pass, a panel that has hidden itself is dropped from currentPanel, so later passes skip
 * it until it is shown again.
 */
using UnityEngine;

public class ControlPanelsManager
{
    public enum ControlPanel
    {
        Options,
        Clinical,
        Pioneer,
        BioSignals,
        GP8Amp
    }

    /// <summary>
    /// Filled once in the static constructor with one panel per enum value, so showing a type again
    /// reuses the same panel object and whatever state it holds.
    /// </summary>
    private static System.Collections.Generic.Dictionary<ControlPanel, ControlPanelBase> controlPanels;
    private static ControlPanelBase currentPanel;
    private static ControlPanel currentPanelType;

    public static bool Enabled { get; set; }

    static ControlPanelsManager()
    {
        Enabled = true;

        controlPanels = new System.Collections.Generic.Dictionary<ControlPanel, ControlPanelBase>
        {
            { ControlPanel.Options, new OptionsControlPanel() },
            { ControlPanel.Clinical, new ClinicalControlPanel() },
            { ControlPanel.Pioneer, new PioneerControlPanel() },
            { ControlPanel.BioSignals, new BioSignalsControlPanel() },
            { ControlPanel.GP8Amp, new GP8AmpControlPanel() }
        };
    }

    public static void PassUpdate()
    {
        if (!Enabled)
        {
            return;
        }

        if (Input.GetKeyDown(KeyCode.BackQuote))
        {
            ShowControlPanel(ControlPanel.Clinical, true);
        }
        else if (currentPanel != null)
        {
            currentPanel.PassUpdate(false);
        }

        // A panel can clear its own Visible flag during its update, so the reference is dropped
        // here to stop further passes to it.
        if (currentPanel != null && !currentPanel.Visible)
        {
            currentPanel = null;
        }
    }

    public static void PassOnGUI()
    {
        if (currentPanel != null)
        {
            currentPanel.PassOnGUI();
        }

        if (currentPanel != null && !currentPanel.Visible)
        {
            currentPanel = null;
        }
    }

    public static void ShowControlPanel(ControlPanel type, bool forceShow = false)
    {
        // Hiding first means a new panel always replaces the previous one, even when the same type
        // is shown again.
        HideControlPanel();
        if (controlPanels.ContainsKey(type))
        {
            currentPanel = controlPanels[type];
            currentPanel.Visible = true;
            currentPanelType = type;
            if (forceShow)
            {
                // With forceShow set, the panel gets one update right away, before the next
                // frame's pass.
                currentPanel.PassUpdate(true);
            }
        }
    }

    public static void HideControlPanel()
    {
        if (currentPanel != null)
        {
            currentPanel.Visible = false;
            currentPanel = null;
        }
    }

    public static void HideControlPanel(ControlPanel type)
    {
        // currentPanelType is not reset when a panel hides. This stays harmless because
        // HideControlPanel() does nothing when no panel is current.
        if (currentPanelType == type)
        {
            HideControlPanel();
        }
    }

    public static bool IsPanelVisible()
    {
        return currentPanel != null && currentPanel.Visible;
    }

    public static void ExportMultisession()
    {
        if (controlPanels.ContainsKey(ControlPanel.Clinical))
        {
            ((ClinicalControlPanel)controlPanels[ControlPanel.Clinical]).ExportMultisession();
        }
    }
}
