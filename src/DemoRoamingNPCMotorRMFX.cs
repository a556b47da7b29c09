/*
 * Moves an NPC around a loop of waypoints by setting direction and jump input on a
 * CharacterMotor_CS each LateUpdate, and switches between walk and jump-pose animations in
 * response to OnLand, OnFall and OnJump calls. If the inspector gives no usable waypoints, Start
 * claims the nearest unclaimed "WaypointGroup" object that has a DemoWaypointGroupRMFX and uses
 * its "Waypoint"-tagged children, sorted by name. Start then targets the nearest waypoint, or the
 * one after it if the NPC already stands within the threshold. All waypoint distances ignore
 * height. While suspended, the motor is disabled and movement input is zeroed every frame.
 */
using UnityEngine;

[AddComponentMenu("ReadyMade FX/RMFX Demo/Demo Roaming NPC Motor"), RequireComponent (typeof (CharacterMotor_CS))]
public class DemoRoamingNPCMotorRMFX : MonoBehaviour, IMotorRMFX
{
    public AnimationClip            walkAnimation;
    public AnimationClip            jumpPoseAnimation;
    /// <summary>
    /// Visited in array order, wrapping from the last entry back to the first.
    /// </summary>
    public Transform[]              roamingWaypoints;

    /// <summary>
    /// Horizontal (XZ) distance at which a waypoint counts as reached and the goal advances.
    /// </summary>
    public float                    waypointThresholdDistance = 0.5f;

    private bool                    isSuspended = false;
    private bool                    isAirborne = false;
    private bool                    inJumpPose = false;
    private CharacterMotor_CS       motor;
    private Animation               anim;
    /// <summary>
    /// Index into roamingWaypoints of the waypoint currently being walked toward.
    /// </summary>
    private int                     goalWaypoint;

    private int GetNextWaypoint(int whichWaypoint)
    {
        // Example: with 4 waypoints, index 3 wraps to 0.
        return (whichWaypoint + 1) % roamingWaypoints.Length;
    }

    /// <summary>
    /// Compares only X and Z, so a waypoint above or below the NPC still counts as reached once it
    /// is horizontally close.
    /// </summary>
    private float DistanceToWaypoint(int whichWaypoint)
    {
        Vector2 position;
        position.x = transform.position.x;
        position.y = transform.position.z;

        Vector2  wayPosition;
        wayPosition.x = roamingWaypoints[whichWaypoint].position.x;
        wayPosition.y = roamingWaypoints[whichWaypoint].position.z;

        return Vector2.Distance(position, wayPosition);
    }

    void Start()
    {
        // Must run first, because the nearest-waypoint search below reads the list it may fill.
        initWaypoints();

        motor = GetComponent<CharacterMotor_CS>();

        anim = GetComponent<Animation>();

        if (anim != null && walkAnimation != null)
        {
            anim.Play(walkAnimation.name);
        }

        if (roamingWaypoints.Length > 0)
        {
            int closestWaypoint = 0;

            float closestDist = DistanceToWaypoint(0);

            for (int i = 1; i < roamingWaypoints.Length; ++i)
            {
                float wDist = DistanceToWaypoint(i);

                if (wDist < closestDist)
                {
                    closestDist = wDist;
                    closestWaypoint = i;
                }
            }

            // If the NPC already stands on its nearest waypoint, it heads for the next one instead
            // of aiming at its own position.
            if (closestDist < waypointThresholdDistance)
            {
                goalWaypoint = GetNextWaypoint(closestWaypoint);
            }
            else
            {
                goalWaypoint = closestWaypoint;
            }
        }
    }

    void LateUpdate()
    {
        // Jump input is cleared every frame, so it only lasts for the frame it is set.
        motor.inputJump = false;

        if (isSuspended)
        {
            // Zeroes leftover velocity and input each frame, so the motor resumes from rest when
            // suspension ends.
            motor.movement.velocity = Vector3.zero;
            motor.inputMoveDirection = Vector3.zero;
            return;
        }

        if (roamingWaypoints.Length > 0)
        {
            if (DistanceToWaypoint(goalWaypoint) < waypointThresholdDistance)
            {
                goalWaypoint = GetNextWaypoint(goalWaypoint);

                motor.inputJump = Random.Range(0, 10) > 9;
            }

            Vector3 goalPos = roamingWaypoints[goalWaypoint].position;

            // Flattening the goal to the NPC's own height keeps LookAt a pure turn, with no pitch.
            goalPos.y = transform.position.y;

            transform.LookAt(goalPos);

            Vector3 lookVec = transform.forward;

            // The move direction is the NPC's new forward, so it always walks straight at the
            // goal.
            motor.inputMoveDirection = lookVec.normalized;
        }
    }

    public bool IsSuspended()
    {
        return isSuspended;
    }

    /// <summary>
    /// Acts only on a change of state: leaving suspension re-enables the motor and restores the
    /// walk animation, and entering it disables the motor.
    /// </summary>
    public void SetSuspendedState(bool flag)
    {
        if (isSuspended && !flag)
        {
            SwitchToWalkAnimation();

            motor.enabled = true;
        }
        else
        if (!isSuspended && flag)
        {
            motor.enabled = false;
        }

        isSuspended = flag;
    }

    public bool IsAirborne()
    {
        return isAirborne;
    }

    public void OnLand()
    {
        // Passes the landing on to other components on this object; if none handles it, no error
        // is raised.
        SendMessage("OnLandingEvent", SendMessageOptions.DontRequireReceiver);

        if (inJumpPose)
        {
            SwitchToWalkAnimation();
        }

        isAirborne = false;
    }

    public void OnFall()
    {
        isAirborne = true;
    }

    public void OnJump()
    {
        if (!inJumpPose)
        {
            SwitchToJumpPoseAnimation();
        }

        isAirborne = true;
    }

    /// <summary>
    /// Clears inJumpPose only when the walk clip can actually play.
    /// </summary>
    private void SwitchToWalkAnimation()
    {
        if (anim != null && walkAnimation != null)
        {
            anim.CrossFade(walkAnimation.name, 0.3f);

            inJumpPose = false;
        }
    }

    private void SwitchToJumpPoseAnimation()
    {
        if (anim != null && jumpPoseAnimation != null)
        {
            // ClampForever holds the jump pose's last frame until the walk animation replaces it.
            anim[jumpPoseAnimation.name].wrapMode = WrapMode.ClampForever;

            anim.CrossFade(jumpPoseAnimation.name, 0.2f);

            inJumpPose = true;
        }
    }

    /// <summary>
    /// Culture-sensitive name comparison, used to order waypoints taken from a group.
    /// </summary>
    static int CompareTransformsByName(Transform a, Transform b)
    {
        return System.String.Compare(a.name, b.name);
    }

    /// <summary>
    /// True only if at least one entry is non-null; an array made entirely of nulls counts as
    /// undefined.
    /// </summary>
    private bool RoamingWaypointsAreDefined()
    {
        if (roamingWaypoints.Length > 0)
        {
            foreach (Transform waypoint in roamingWaypoints)
            {
                if (waypoint != null)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the smallest squared distance from position to any "Waypoint"-tagged child, or
    /// PositiveInfinity if the group has none.
    /// </summary>
    private float closestWaypointDistanceSqr(GameObject waypointGroup, Vector3 position)
    {
        float result = float.PositiveInfinity;

        foreach (Transform child in waypointGroup.transform)
        {
            if (child != null && child.CompareTag("Waypoint"))
            {
                float d = (position - child.transform.position).sqrMagnitude;

                if (d < result)
                {
                    result = d;
                }
            }
        }

        return result;
    }

    private void initWaypoints()
    {
        if (RoamingWaypointsAreDefined())
        {
            return;
        }


        GameObject[] waypointGroups = null;

        // FindGameObjectsWithTag throws a UnityException when the tag is not defined in the
        // project. That case is logged, and the NPC keeps its current waypoints.
        try
        {
            waypointGroups = GameObject.FindGameObjectsWithTag("WaypointGroup");
        }
        catch (UnityException exception)
        {
            Debug.LogWarning(GetType().Name + ": " + exception.Message + ". => " + name); 
        }

        GameObject closestWaypointGroup = null;

        if (waypointGroups != null)
        {
            System.Collections.Generic.List<GameObject> candidates = new System.Collections.Generic.List<GameObject>();

            for (int i = 0; i < waypointGroups.Length; ++i)
            {
                DemoWaypointGroupRMFX group = waypointGroups[i].GetComponent<DemoWaypointGroupRMFX>();

                // A null waypointFollower marks a group that no NPC has claimed yet.
                if (group != null && group.waypointFollower == null)
                {
                    candidates.Add(group.gameObject);
                }
            }

            if (candidates.Count == 1)
            {
                closestWaypointGroup = candidates[0];
            }
            else
            if (candidates.Count > 1)
            {
                float closestSqrDist = float.PositiveInfinity;

                foreach (GameObject group in candidates)
                {
                    // Squared distances rank the groups the same way real distances would, without
                    // a square root.
                    float dist = closestWaypointDistanceSqr(group, transform.position);

                    if (dist < closestSqrDist)
                    {
                        closestSqrDist = dist;

                        closestWaypointGroup = group;
                    }
                }
            }
        }

        if (closestWaypointGroup != null)
        {
            DemoWaypointGroupRMFX group = closestWaypointGroup.GetComponent<DemoWaypointGroupRMFX>();

            if (group != null)
            {
                // Claiming the group excludes it from later NPCs' searches, so the order in which
                // NPCs run Start decides who gets which group.
                group.waypointFollower = gameObject;
            }

            System.Collections.Generic.List<Transform> waypoints = new System.Collections.Generic.List<Transform>();

            foreach (Transform child in closestWaypointGroup.transform)
            {
                if (child != null && child.CompareTag("Waypoint"))
                {
                    waypoints.Add(child);
                }
            }

            // A claimed group with no tagged children leaves roamingWaypoints as it was.
            if (waypoints.Count > 0)
            {
                // Sorting by name makes the route order follow child names rather than hierarchy
                // order.
                waypoints.Sort(CompareTransformsByName);

                roamingWaypoints = waypoints.ToArray();
            }
        }
    }
}
