/*
 * Turns each target object on, off, or alternately on and off after per-object intervals measured
 * with Time.time. Start sizes two timestamp arrays to the target count and stamps them with the
 * start time. Update dispatches on the chosen mode, and each pass compares the time elapsed since
 * an object's last stamp with that object's interval.
 */
using UnityEngine;

public class ObjectActivatorByTimer : MonoBehaviour
{
    public enum ActivationMode { Activate, Deactivate, Activate_Deactivate }
    public ActivationMode action = ActivationMode.Activate_Deactivate;
    public GameObject[] targetObjects;
    public float[] activationIntervals;
    public float[] deactivationIntervals;
    float[] activationTimes;
    float[] deactivationTimes;

    void Start()
    {
        if (action == ActivationMode.Activate || action == ActivationMode.Activate_Deactivate)
        {
            // A size mismatch is only logged; Start continues, and the interval arrays are still
            // indexed by target position.
            if (targetObjects.Length != activationIntervals.Length)
            {
                Debug.LogError("Wrong array size!");
            }
        }

        if (action == ActivationMode.Deactivate || action == ActivationMode.Activate_Deactivate)
        {
            if (targetObjects.Length != deactivationIntervals.Length)
            {
                Debug.LogError("Wrong array size!");
            }
        }

        activationTimes = new float[targetObjects.Length];
        deactivationTimes = new float[targetObjects.Length];

        for (int i = 0; i < targetObjects.Length; i++)
        {
            activationTimes[i] = Time.time;
            deactivationTimes[i] = Time.time;
        }
    }

    void Update()
    {
        switch (action)
        {
            case ActivationMode.Activate:
                ActivateObjects();
                break;

            case ActivationMode.Deactivate:
                DeactivateObjects();
                break;

            case ActivationMode.Activate_Deactivate:
                ActivateDeactivateObjects();
                break;
        }
    }

    void ActivateObjects(bool setDeactivationTime = false)
    {
        for (int i = 0; i < targetObjects.Length; i++)
        {
            if (Time.time - activationTimes[i] > activationIntervals[i])
            {
                // The stamp resets whenever the interval passes, even if the object is already
                // active, so activation is checked only once per interval.
                activationTimes[i] = Time.time;

                if (!targetObjects[i].activeSelf)
                {
                    targetObjects[i].SetActive(true);
                }
            }
        }
    }

    void DeactivateObjects(bool setActivationTime = false)
    {
        for (int i = 0; i < targetObjects.Length; i++)
        {
            if (Time.time - deactivationTimes[i] > deactivationIntervals[i])
            {
                deactivationTimes[i] = Time.time;

                if (targetObjects[i].activeSelf)
                {
                    targetObjects[i].SetActive(false);
                }
            }
        }
    }

    void ActivateDeactivateObjects(bool setActivationTime = false)
    {
        for (int i = 0; i < targetObjects.Length; i++)
        {
            // Both stamps reset on every toggle so each state lasts its own interval; e.g.
            // activation 2 s and deactivation 5 s on an active object turn it off after 5 s, then
            // on again 2 s later.
            if (targetObjects[i].activeSelf)
            {
                if (Time.time - deactivationTimes[i] > deactivationIntervals[i])
                {
                    activationTimes[i] = Time.time;
                    deactivationTimes[i] = Time.time;

                    targetObjects[i].SetActive(false);
                }
            }
            else
            {
                if (Time.time - activationTimes[i] > activationIntervals[i])
                {
                    activationTimes[i] = Time.time;
                    deactivationTimes[i] = Time.time;

                    targetObjects[i].SetActive(true);
                }
            }
        }
    }


}
