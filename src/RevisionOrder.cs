/*
 * Orders revision numbers so that comparison still works after they wrap around int.MaxValue.
 */
namespace BeltaRa
{
    internal static class RevisionOrder
    {
        /// <summary>
        /// Example: a candidate of int.MinValue against a current value of int.MaxValue gives a
        /// difference of 1, so it counts as newer.
        /// </summary>
        internal static bool IsNewer(int candidate, int current)
        { return unchecked(candidate - current) > 0; }
    }
}
