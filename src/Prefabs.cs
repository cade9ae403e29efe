/*
 * Name constants and builders for the mod's prefabs, with case-insensitive prefix tests.
 */
using System;

namespace BeltaRa
{
    // Prefab names used by the mod.
    internal static class Prefabs
    {
        internal const string Coins = "Coins";
        internal const string Sign = "sign";
        internal const string Workbench = "piece_workbench";
        internal const string Hammer = "Hammer";
        internal const string Leaderboard = "YAMM_Leaderboard";
        internal const string MerchantPrefix = "YAMM_Merchant_";
        internal const string LocationPrefix = "YAMM_Location_";
        internal const string DevelopmentSuffix = "_UpgradeStation";
        internal const string MerchantGroup = "YAMM_Merchant";
        internal const string TrophyPrefix = "Trophy";

        internal static string Merchant(string name, bool development = false)
        {
            // Merchant("Woodland", true) gives "YAMM_Merchant_Woodland_UpgradeStation".
            return MerchantPrefix + name + (development ? DevelopmentSuffix : string.Empty);
        }

        internal static string Location(string name)
        {
            return LocationPrefix + name;
        }

        internal static bool IsMerchant(string prefab)
        {
            // A null name is never a merchant; the prefix test ignores case.
            return prefab != null && prefab.StartsWith(MerchantPrefix, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool RequiresAdmin(string prefab)
        {
            // Every merchant prefab requires admin, upgrade stations included.
            return IsMerchant(prefab);
        }

        internal static bool IsTrophy(string prefab)
        {
            return prefab != null && prefab.StartsWith(TrophyPrefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
