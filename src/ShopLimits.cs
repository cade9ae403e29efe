/*
 * Accepts a unit price from 1 to 1,000,000 and a base stock from 0 to 10,000, both inclusive;
 * price 0 or stock 10,001 fails.
 */
namespace BeltaRa
{
    internal static class ShopLimits
    {
        internal const int MaximumUnitPrice = 1000000;
        internal const int MaximumBaseStock = 10000;

        internal static bool Valid(int price, int stock)
        {
            return price > 0 && price <= MaximumUnitPrice && stock >= 0
                && stock <= MaximumBaseStock;
        }
    }
}
