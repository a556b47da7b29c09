using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Provides a shared interval timer service as a singleton MonoBehaviour. Subscribed handlers are invoked
/// each time their interval elapses.
/// </summary>
public class SVTimer : MonoBehaviour
{
    private static SVTimer instance;
    private static GameObject instanceObject;
    private bool isActiveInstance = false;

    private SVTimer()
    {
    }

    /// <summary>
    /// Use this for initialization.
    /// </summary>

    void Start()
    {
    }

    /// <summary>
    /// Update is called once per frame.
    /// </summary>
    void Update()
    {
        for (int i = 0; i < subscribers.Count; i++)
        {
            var subscriber = subscribers[i];

            subscriber.Timer += Time.deltaTime;
            if (subscriber.Timer >= subscriber.Interval)
            {
                // A handler returning false is unsubscribed; i steps back so the next subscriber,
                // now at this index, is not skipped.
                if (!subscriber.EventHandler(this, EventType.IntervalElapsed))
                {
                    subscribers.RemoveAt(i);
                    i--;
                    continue;
                }

                // Resetting to zero rather than subtracting the interval drops any overshoot, so
                // long frames stretch the period.
                subscriber.Timer = 0f;
            }

            // Subscriber is a struct, so the updated timer must be written back into the list or
            // it would be lost.
            subscribers[i] = subscriber;
        }
    }

    private struct Subscriber
    {
        private float interval;
        private TimerEventHandler eventHandler;
        private float timer;

        public Subscriber(float _interval, TimerEventHandler _eventHandler)
        {
            interval = _interval;
            eventHandler = _eventHandler;
            timer = 0f;
        }

        public bool Valid
        {
            get
            {
                // A non-positive interval or a null handler is rejected, so AddSubscriber returns
                // null for it.
                return (interval > 0f && eventHandler != null);
            }

            private set
            {
            }
        }

        public float Interval
        {
            get
            {
                return this.interval;
            }

            set
            {
                this.interval = value;
            }
        }

        public TimerEventHandler EventHandler
        {
            get
            {
                return this.eventHandler;
            }

            set
            {
                this.eventHandler = value;
            }
        }
        public float Timer
        {
            get
            {
                return this.timer;
            }

            set
            {
                this.timer = value;
            }
        }
    }

    public enum EventType
    {
        IntervalElapsed,
        TimerDisabled
    }

    /// <summary>
    /// Defines a delegate type for handling timer interval elapsed events.
    /// It takes the SVTimer singleton as a sender, and an enum identifying the event type.
    /// Return true to subscribe to this event type, and false to unsubscribe.
    /// </summary>
    public delegate bool TimerEventHandler(SVTimer sender, EventType eventType);

    private List<Subscriber> subscribers = new List<Subscriber>();

    /// <summary>
    /// Adds a subscriber to receive interval elapsed events on the given delegate.
    /// </summary>
    public object AddSubscriber(float interval, TimerEventHandler eventHandler)
    {
        var subscriber = new Subscriber(interval, eventHandler);

        object result = null;
        if (subscriber.Valid)
        {
            subscribers.Add(subscriber);
            // The returned id is the list index at the time of adding. Removing an earlier
            // subscriber shifts later indexes, so a stale id can remove a different subscriber.
            result = subscribers.Count - 1;
        }

        return result;
    }

    public void RemoveSubscriber(object subscriber)
    {
        // Anything that is not a boxed int, including the null returned for an invalid
        // subscription, is ignored.
        if (subscriber != null && subscriber is int)
        {
            int subscriberID = (int)subscriber;
            if (subscriberID >= 0 && subscriberID < subscribers.Count)
            {
                subscribers.RemoveAt(subscriberID);
            }
        }
    }

    /// <summary>
    /// Notifies all subscribers that the timer has been disabled.
    /// </summary>
    private void OnDisable()
    {
        // Return values are ignored here; subscribers stay registered and keep their timers after
        // the disabled notice.
        for (int i = 0; i < subscribers.Count; i++)
        {
            subscribers[i].EventHandler(this, EventType.TimerDisabled);
        }
    }

    //================================================================
    #region Singleton
    //================================================================

    /// <summary>
    /// Provides singleton access to the timer's instance. Construction is on demand. If the object doesn't
    /// exist, it's brought into existence by Instance construction.
    /// </summary>
    public static SVTimer Instance
    {
        get
        {
            // Construct a timer object only if the singleton has not been constructed.

            if (instanceObject == null)
            {
                // Instantiate the timer game object and mark it as non-destroyable.
                instanceObject = new GameObject("TeldeTix Timer Object");

                DontDestroyOnLoad(instanceObject);

                // Instantiate the SVTimer component and mark it as the active one.
                instance = instanceObject.AddComponent(typeof(SVTimer)) as SVTimer;
                instance.isActiveInstance = true;
            }

            return instance;
        }
    }

    /// <summary>
    /// Awake is called to set up the instance, so it shouldn't be called to access the instance. Use the Instance property instead.
    /// </summary>
    private void Awake()
    {
        if (instance == null)
        {
            instanceObject = gameObject;
            DontDestroyOnLoad(instanceObject);

            instance = this;
            isActiveInstance = true;
        }
        else if (!isActiveInstance)
        {
            Debug.Log("Destroying duplicated SVTimer object");

            Destroy(gameObject);
        }
    }
    #endregion Singleton
}
