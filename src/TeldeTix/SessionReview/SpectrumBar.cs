/*
 * One spectrum bar: an amplitude at a frequency.
 */
namespace TeldeTix.SessionReview
{
    public struct SpectrumBar
    {
        public float Frequency;
        public float Amplitude;
    }
}
