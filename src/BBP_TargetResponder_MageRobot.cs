/*
 * Supplies per-foot footprint settings for the mage robot to an effect that asks for them by
 * constraint name. It also turns the robot away while an effect of the same name is already active
 * on it. The left and right settings are set in the inspector. On each request they are copied
 * into a new BasicBootprints.ExtendedConstraintData, with the toe anchor looked up under the
 * implant and the Euler angles converted to a rotation.
 */
using UnityEngine;

[AddComponentMenu("")]
public class BBP_TargetResponder_MageRobot : MageRobotResponderBase
{
    #region Inspector-Defined Classes

    [System.Serializable]
    public class FootstepProperties
    {
        public BBP_StepFX footstepFX;
        public Vector3 footPositionOffset;
        /// <summary>
        /// Euler angles in degrees, converted to a quaternion only when a config is built.
        /// </summary>
        public Vector3 footAnglesOffset;

        /// <summary>
        /// GetExtendedConstraintData does not fill these two fields; it puts the anchor and
        /// rotation into the returned config instead.
        /// </summary>
        [System.NonSerialized]
        public Transform footAnchor;

        [System.NonSerialized]
        public Quaternion footRotationOffset;
    }

    #endregion

    #region Public Parameters

    public FootstepProperties leftFootProperties;
    public FootstepProperties rightFootProperties;

    #endregion

    #region IEffectResponder

    public override bool IsValidEffectResponder(EffectResponderImplantRMFX implant, GameObject target)
    {
        // True only when zero effects named effectName are active on the implant, so a second copy
        // is refused while one is still running.
        return implant.GetActiveEffectCountByName(effectName) == 0;
    }

    public override Object GetExtendedConstraintData(EffectResponderImplantRMFX implant, string constraintName)
    {
        // Stays null for any name other than the exact strings "Left Foot" or "Right Foot", so
        // unknown constraints yield null.
        BasicBootprints.ExtendedConstraintData footprintConfig = null;

        switch (constraintName)
        {
            case "Left Foot":
                footprintConfig = new BasicBootprints.ExtendedConstraintData();
                footprintConfig.footstepFX = leftFootProperties.footstepFX;
                // Find returns null if the path is absent, so footAnchor can be null.
                footprintConfig.footAnchor = implant.transform.Find(MageRobotResponderBase.HierarchyPath.LeftFootToe);
                footprintConfig.footPositionOffset = leftFootProperties.footPositionOffset;
                // For example, angles (0, 90, 0) become a quarter turn about the Y axis.
                footprintConfig.footRotationOffset = Quaternion.Euler(leftFootProperties.footAnglesOffset);
                break;

            case "Right Foot":
                footprintConfig = new BasicBootprints.ExtendedConstraintData();
                footprintConfig.footstepFX = rightFootProperties.footstepFX;
                footprintConfig.footAnchor = implant.transform.Find(MageRobotResponderBase.HierarchyPath.RightFootToe);
                footprintConfig.footPositionOffset = rightFootProperties.footPositionOffset;
                footprintConfig.footRotationOffset = Quaternion.Euler(rightFootProperties.footAnglesOffset);
                break;
        }

        return footprintConfig;
    }

    #endregion
}
