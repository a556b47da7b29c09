/*
 * Optionally shuffles a list of objects once in Start, so the order in which they are revealed
 * differs each run. While Feedback.instance exists, Update sets the first manipulator of each top
 * building from a link value. When the activation link is SessionProgress, it also switches the
 * objects on or off against evenly spaced thresholds of session progress.
 */
using System;
using System.Collections.Generic;
using ParticlePlayground;
using UnityEngine;

public class HolographicCity : MonoBehaviour
{
    public Feedback.Links linkToAttractorStrength;
    public PlaygroundParticlesC[] topBuildings;
    public GameObject[] objectsToActivate;
    public Feedback.Links linkToActivtateObjects = Feedback.Links.SessionProgress;
    public bool shuffleObjects = true;
    public float minStrength;
    public float maxStrength = 20;

    // Start is called before the first frame update
    void Start()
    {
        if (shuffleObjects && objectsToActivate.Length > 1)
        {
            List<int> randomIndexes = new List<int>();
            // Reads come from this copy because the loop overwrites objectsToActivate in place,
            // which would otherwise duplicate entries.
            GameObject[] objectsToActivateTemp = (GameObject[])objectsToActivate.Clone();
            for (int i = 0; i < objectsToActivate.Length; i++)
            {
                randomIndexes.Add(i);
            }
            
            int curObj = 0;
            int listIdx = 0;
            while(randomIndexes.Count > 0)
            {
                // The integer Range excludes its upper bound, so the picked index is always valid;
                // removing it prevents repeats.
                listIdx = UnityEngine.Random.Range(0, randomIndexes.Count);
                objectsToActivate[curObj] = objectsToActivateTemp[randomIndexes[listIdx]];
                randomIndexes.RemoveAt(listIdx);
                ++curObj;
            }
        }
    }

    // Update is called once per frame
    void Update()
    {
        if (Feedback.instance != null)
        {
            if (linkToAttractorStrength != Feedback.Links.None)
            {
                float strength = Mathf.Lerp(minStrength, maxStrength, Feedback.linkValues[(int)linkToAttractorStrength]);
                // Lerp already keeps the value between min and max; the clamp also stops a
                // negative minStrength going below 0.
                strength = Mathf.Clamp(strength, 0, maxStrength);
                for (int i = 0; i < topBuildings.Length; i++)
                {
                    
                    // Each top building needs at least one manipulator. Size and strength receive
                    // the same value.
                    topBuildings[i].manipulators[0].strength = strength;
                    topBuildings[i].manipulators[0].size = strength;
                }
            }

            // Any other link value leaves the objects as they are.
            if (linkToActivtateObjects == Feedback.Links.SessionProgress)
            {
                SetActiveObjects();
            }
        }
    }

    void SetActiveObjects()
    {
        if (objectsToActivate != null && objectsToActivate.Length > 0)
        {
            // Example: 4 objects give thresholds of 0.2, 0.4, 0.6 and 0.8, so all are active from
            // 80% of the session. Objects switch off again if the ratio drops below their
            // threshold.
            float fact = 1.0f / (objectsToActivate.Length + 1);
            float ratio = Feedback.instance.GetRatioSessionTimeToDuration();
            for (int i = 0; i < objectsToActivate.Length; i++)
            {
                float threshold = (i + 1) * fact;
                if (objectsToActivate[i] != null)
                {
                    if (ratio >= threshold)
                    {
                        // Checking activeSelf first avoids calling SetActive every frame.
                        if (objectsToActivate[i].activeSelf == false)
                        {
                            objectsToActivate[i].SetActive(true);
                        }
                    }
                    else
                    {
                        if (objectsToActivate[i].activeSelf == true)
                        {
                            objectsToActivate[i].SetActive(false);
                        }
                    }
                }
            }
        }
    }
}
