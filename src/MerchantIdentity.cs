/*
 * Converts between merchant names and MerchantId values by position in a fixed array.
 */
using System;

namespace BeltaRa
{
    // Maps merchant names to their ids.
    internal static class MerchantIdentity
    {
        internal const string Woodland = "Woodland";
        internal const string Agricultural = "Agricultural";
        internal const string Beastmaster = "Beastmaster";
        internal const string Industrial = "Industrial";
        internal const string Mountaineer = "Mountaineer";

        /// <summary>
        /// The array order must match MerchantId: Mountaineer is 3 and Industrial is 4, unlike the
        /// constant order above.
        /// </summary>
        private static readonly string[] Keys = { Woodland, Agricultural, Beastmaster, Mountaineer, Industrial };

        internal static bool TryParse(string name, out MerchantId id)
        {
            int index = Array.IndexOf(Keys, name);
            // An unknown name yields Woodland (0) with a false result, so callers must check the
            // return value.
            id = (MerchantId)(index >= 0 ? index : 0);
            return index >= 0;
        }

        internal static MerchantId Parse(string name)
        {
            MerchantId id;
            if (!TryParse(name, out id))
            {
                throw new FormatException("Unknown merchant: " + name);
            }
            return id;
        }

        internal static string Name(MerchantId id)
        {
            // An id outside 0–4 throws IndexOutOfRangeException.
            return Keys[(int)id];
        }

        internal static string[] Names()
        {
            // A copy is returned, so callers cannot reorder the shared array.
            return (string[])Keys.Clone();
        }
    }

    internal enum MerchantId
    {
        Woodland,
        Agricultural,
        Beastmaster,
        Mountaineer,
        Industrial
    }
}
