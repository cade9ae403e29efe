/*
 * Encodes parts of ZPackage messages. Name/amount lists are written as a count followed by
 * alternating string and int, and they are read back with bounds checks that throw
 * InvalidDataException. Create starts a message with the wire name of a request or reply and a
 * long token.
 */
using System.IO;

namespace BeltaRa
{
    internal static class Packet
    {
        internal static void WriteAmounts(ZPackage pkg, string[] names, int[] amounts)
        {
            // A null names array is written as count 0 and reads back as two empty arrays; amounts
            // must be at least as long as names.
            pkg.Write(names == null ? 0 : names.Length);
            if (names == null)
            {
                return;
            }
            for (int index = 0; index < names.Length; index++)
            {
                pkg.Write(names[index]);
                pkg.Write(amounts[index]);
            }
        }

        internal static void ReadAmounts(ZPackage pkg, out string[] names, out int[] amounts,
            int maxItems = 24, int maxAmount = 1000000)
        {
            int count = pkg.ReadInt();
            // The count is checked before allocating, so a negative value or one above maxItems
            // (24 by default) is rejected.
            if (count < 0 || count > maxItems)
            {
                throw new InvalidDataException("Invalid item count");
            }
            names = new string[count];
            amounts = new int[count];
            for (int index = 0; index < count; index++)
            {
                names[index] = pkg.ReadString();
                amounts[index] = pkg.ReadInt();
                // Each name may be at most 100 characters, and each amount must be between 0 and
                // maxAmount; with the default, 1,000,001 throws.
                if (names[index].Length > 100 || amounts[index] < 0 || amounts[index] > maxAmount)
                {
                    throw new InvalidDataException("Invalid item amount");
                }
            }
        }

        internal static ZPackage Create(Request request, long token)
        {
            return Create(Protocol.Name(request), token);
        }

        internal static ZPackage Create(Reply reply, long token)
        {
            return Create(Protocol.Name(reply), token);
        }

        /// <summary>
        /// The header is the name and then the token; callers append the body after it.
        /// </summary>
        private static ZPackage Create(string name, long token)
        {
            ZPackage result = new ZPackage();
            result.Write(name);
            result.Write(token);
            return result;
        }
    }
}
