/*
 * Defines private enums nested in the partial Plugin class, naming cases for coin layouts, scroll
 * styles, leaderboard metrics, purchase and payment outcomes, and notices.
 */
using BepInEx;

namespace BeltaRa
{
public partial class Plugin : BaseUnityPlugin
{
private enum CoinAmountLayout
{
Price,
Wallet,
Total
}

private enum ScrollStyle
{
Default,
Shop,
Contributions,
Ranking,
CommodityList
}

private enum LeaderMetric
{
Coins,
Items,
Bounties,
Upgrades,
Commodity,
Favourite,
Player,
Rank
}

private enum PurchaseStatus
{
/// <summary>
/// Ready has value zero, so an unassigned PurchaseStatus field reads as Ready.
/// </summary>
Ready,
Waiting,
InvalidListing,
NotOffered,
BountyReserved,
OutOfStock,
QuantityTooLarge,
MissingCoins,
InsufficientCoins
}

private enum HostPurchaseStatus
{
Pending,
Blocked,
PaymentChanged,
Retry,
Delivered,
Refunded
}

private enum PaymentResult
{
Paid,
Changed,
Interrupted
}

private enum Notice
{
OrdersRefreshed,
BountyReady,
MerchantUpgraded
}
}
}
