/*
 * One named trend with an identifier and a float value.
 */
namespace TeldeTix.SessionReview
{
    public struct SessionTrend
    {
        public string ID;
        public string Name;
        public float Value;
    }
}
