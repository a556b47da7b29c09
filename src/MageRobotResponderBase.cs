/*
 * Gives the mage robot's responders shared skeleton paths. HierarchyPath holds bone paths relative
 * to the character, which are passed to Transform.Find on the implant's transform to reach mounts
 * such as the right wrist.
 */
using UnityEngine;

public abstract class MageRobotResponderBase : EffectResponderRMFX 
{ 
	#region Hierarchical Paths

	public class HierarchyPath
	{
		#region Mage Skeleton

		public static string BaseAnchor = ""; 														// offset through character's pivot
		/// <summary>
		/// MidBody and Ribs hold the same path, so either finds the same bone.
		/// </summary>
		public static string MidBody = "Root/Ribs"; 
		public static string Ribs = "Root/Ribs"; 

		/// <summary>
		/// These are public static and not readonly, so a change at runtime affects every responder
		/// that looks them up.
		/// </summary>
		public static string LeftHandMount = "Root/Ribs/Left_Shoulder_Joint_01/Left_Upper_Arm_Joint_01/Left_Forearm_Joint_01/Left_Wrist_Joint_01"; 
		public static string LeftFoot = "Root/Hip/Left_Thigh_Joint_01/Left_Knee_Joint_01/Left_Ankle_Joint_01";
		public static string LeftFootToe = "Root/Hip/Left_Thigh_Joint_01/Left_Knee_Joint_01/Left_Ankle_Joint_01/Left_Toe_Joint_01"; 


		public static string RightHandMount = "Root/Ribs/Right_Shoulder_Joint_01/Right_Upper_Arm_Joint_01/Right_Forearm_Joint_01/Right_Wrist_Joint_01"; 
		public static string RightFoot = "Root/Hip/Right_Thigh_Joint_01/Right_Knee_Joint_01/Right_Ankle_Joint_01";
		public static string RightFootToe = "Root/Hip/Right_Thigh_Joint_01/Right_Knee_Joint_01/Right_Ankle_Joint_01/Right_Toe_Joint_01"; 

		#endregion
	}
	#endregion
} 
