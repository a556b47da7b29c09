/*
 * Holds sample strings and their GUIContent wrappers for GetWhiteSpaceSize, which measures S1
 * alone and S1, a space and S1 to find the width of a space.
 */
using TeldeTix;
using TeldeTix.Biofeedback;
using UnityEngine;

public sealed partial class MeditationBell
{
    private static class WhiteSpaceSizeFixDetails
    {
        public static readonly string S1 = "acemnorsuvwxz";
        public static readonly string S2 = S1 + " " + S1;
        public static readonly UnityEngine.GUIContent G1 = new UnityEngine.GUIContent(S1);
        public static readonly UnityEngine.GUIContent G2 = new UnityEngine.GUIContent(S2);
    }
}
