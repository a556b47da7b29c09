// Stand-in for the iTween plug-in: MoveBy tweens a game object's position over time, with easing, delay and looping, from a component added to it.
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// A running tween. MoveBy adds one to the target; it moves the target's position by the amount
/// over the time after the delay, then stops, restarts ("loop") or returns ("pingPong").
/// </summary>
public class iTween : MonoBehaviour
{
    public enum EaseType
    {
        linear,
        easeInOutSine,
        easeInOutCirc,
    }

    private Vector3 amount;
    private float time = 1f;
    private float delay;
    private EaseType easeType = EaseType.linear;
    private string loopType = "none";
    private Vector3 startPosition;
    private bool started;
    private bool returning;
    private float elapsed;

    /// <summary>
    /// Builds the argument table from name, value pairs.
    /// </summary>
    public static Hashtable Hash(params object[] args)
    {
        var hashTable = new Hashtable(args.Length / 2);
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            hashTable[args[i]] = args[i + 1];
        }
        return hashTable;
    }

    /// <summary>
    /// Moves target by args["amount"] (Vector3) over args["time"] seconds, after args["delay"]
    /// seconds, eased by args["easeType"], looping by args["loopType"] ("none", "loop", "pingPong").
    /// </summary>
    public static void MoveBy(GameObject target, Hashtable args)
    {
        iTween tween = target.AddComponent<iTween>();
        if (args["amount"] is Vector3)
        {
            tween.amount = (Vector3)args["amount"];
        }
        if (args["time"] != null)
        {
            tween.time = Convert.ToSingle(args["time"]);
        }
        if (args["delay"] != null)
        {
            tween.delay = Convert.ToSingle(args["delay"]);
        }
        if (args["easeType"] is EaseType)
        {
            tween.easeType = (EaseType)args["easeType"];
        }
        else if (args["easeType"] is string)
        {
            tween.easeType = (EaseType)Enum.Parse(typeof(EaseType), (string)args["easeType"], true);
        }
        if (args["loopType"] != null)
        {
            tween.loopType = args["loopType"].ToString();
        }
    }

    private void Update()
    {
        if (delay > 0f)
        {
            delay -= Time.deltaTime;
            return;
        }
        if (!started)
        {
            startPosition = transform.position;
            started = true;
        }

        elapsed += Time.deltaTime;
        float percentage = time > 0f ? Mathf.Clamp01(elapsed / time) : 1f;
        float value = Ease(easeType, percentage);
        transform.position = startPosition + amount * (returning ? 1f - value : value);

        if (percentage < 1f)
        {
            return;
        }
        if (string.Equals(loopType, "pingPong", StringComparison.OrdinalIgnoreCase))
        {
            returning = !returning;
            elapsed = 0f;
        }
        else if (string.Equals(loopType, "loop", StringComparison.OrdinalIgnoreCase))
        {
            transform.position = startPosition;
            elapsed = 0f;
        }
        else
        {
            Destroy(this);
        }
    }

    private static float Ease(EaseType easeType, float t)
    {
        switch (easeType)
        {
            case EaseType.easeInOutSine:
                return -0.5f * (Mathf.Cos(Mathf.PI * t) - 1f);
            case EaseType.easeInOutCirc:
                return t < 0.5f
                    ? (1f - Mathf.Sqrt(1f - 4f * t * t)) / 2f
                    : (Mathf.Sqrt(1f - (2f - 2f * t) * (2f - 2f * t)) + 1f) / 2f;
            default:
                return t;
        }
    }
}
