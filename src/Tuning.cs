/*
 * Loads the economy's tuning from embedded XML resources into immutable settings objects and
 * validates them. The static constructor reads each resource once through Load, picks named
 * sections with Section, and hands each section to a settings class; those classes parse their
 * rows with the shared private helpers. Parsing rejects malformed structure and missing attributes
 * at once. Cross-value rules that depend on the tier count are applied only when a caller invokes
 * Check(maximumTier), so code should call Check before trusting any value.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml;

namespace BeltaRa
{
    internal static class Tuning
    {
        internal static CommoditiesSettings Commodities { get; }
        internal static ShopSettings Shop { get; }
        internal static MonstrumSettings Monstrum { get; }
        internal static UpgradesSettings Upgrades { get; }
        internal static BountyRewardsSettings BountyRewards { get; }
        internal static GenerationSettings Generation { get; }
        internal static MailSettings Mail { get; }
        internal static ElevationSettings Elevation { get; }
        internal static EpicLootSettings EpicLoot { get; }
        internal static JewelcraftingSettings Jewelcrafting { get; }
        internal static AppearanceSettings Appearance { get; }
        internal static ProgressionSettings Progression { get; }
        internal static DialogueSettings Dialogue { get; }

        /// <summary>
        /// Runs once, before the first access to any member of Tuning. Any exception here,
        /// including FormatException from a bad file, surfaces as a TypeInitializationException,
        /// and every later access to the class fails the same way. Compatibility.xml, Upgrades.xml
        /// and Merchants.xml each hold several sections, so they are loaded once into locals and
        /// shared.
        /// </summary>
        static Tuning()
        {
            Commodities = new CommoditiesSettings(Section(Load("Commodities.xml"), "Commodities"));
            Shop = new ShopSettings(Section(Load("Shop.xml"), "Shop"));
            XmlElement compatibility = Load("Compatibility.xml");
            Monstrum = new MonstrumSettings(Section(compatibility, "Monstrum"));
            XmlElement upgrades = Load("Upgrades.xml");
            Upgrades = new UpgradesSettings(Section(upgrades, "Upgrades"));
            BountyRewards = new BountyRewardsSettings(Section(Load("Bounties.xml"), "BountyRewards"));
            Generation = new GenerationSettings(Section(Load("Generation.xml"), "Generation"));
            Mail = new MailSettings(Section(Load("Mail.xml"), "Mail"));
            XmlElement merchants = Load("Merchants.xml");
            Elevation = new ElevationSettings(Section(merchants, "Elevation"));
            EpicLoot = new EpicLootSettings(Section(compatibility, "EpicLoot"));
            Jewelcrafting = new JewelcraftingSettings(Section(compatibility, "Jewelcrafting"));
            Appearance = new AppearanceSettings(Section(merchants, "Appearance"));
            Progression = new ProgressionSettings(Section(upgrades, "Progression"));
            Dialogue = new DialogueSettings(Section(Load("Dialogue.xml"), "Dialogue"));
        }

        private static XmlElement Load(string resource)
        {
            // A null XmlResolver stops the parser from fetching external DTDs or entities, so a
            // resource can only read its own content.
            XmlDocument document = new XmlDocument { XmlResolver = null };
            // The resource name is passed unchanged and must match the manifest name exactly;
            // GetManifestResourceStream returns null rather than throwing when no resource
            // matches.
            using (Stream stream = typeof(Tuning).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("Missing embedded tuning file "
                        + resource + ".");
                }

                document.Load(stream);
            }

            // Every tuning resource shares the same root element name, and the sections are looked
            // up beneath it.
            if (document.DocumentElement == null
                || document.DocumentElement.Name != "EconomyTuning")
            {
                throw new FormatException(resource + " must have an EconomyTuning root.");
            }

            return document.DocumentElement;
        }

        private static XmlElement Section(XmlElement root, string name)
        {
            // Only direct children count, so a section nested deeper is not found. A missing
            // section and a duplicate section both fail here rather than one copy being silently
            // picked.
            XmlElement[] sections = Children(root, name).ToArray();
            if (sections.Length != 1)
            {
                throw new FormatException("Tuning: expected exactly one " + name + " section.");
            }

            return sections[0];
        }

        private static IEnumerable<XmlElement> Children(XmlElement parent, string name)
        {
            // OfType skips text, comment and whitespace nodes. The name comparison is ordinal and
            // case-sensitive, so "tier" does not match "Tier".
            return parent.ChildNodes.OfType<XmlElement>().Where(x => x.Name == name);
        }

        /// <summary>
        /// Unlike CatalogChildren, this ignores sibling elements with other names. The result is
        /// built eagerly, so a row parse error is thrown here and not on later enumeration.
        /// </summary>
        private static IReadOnlyList<T> ReadRows<T>(
            XmlElement parent, string name, Func<XmlElement, T> read)
        {
            return Array.AsReadOnly(Children(parent, name).Select(read).ToArray());
        }

        /// <summary>
        /// Strict variant of Children: every child element must be named either name or additional.
        /// Because this is an iterator, the FormatException for a stray element is raised only
        /// while the caller enumerates, which happens inside the settings constructors' ToArray
        /// calls. With additional left null, any other name fails, since an element name is never
        /// null.
        /// </summary>
        private static IEnumerable<XmlElement> CatalogChildren(
            XmlElement parent, string name, string additional = null)
        {
            foreach (XmlElement child in parent.ChildNodes.OfType<XmlElement>())
            {
                if (child.Name == name)
                {
                    yield return child;
                }
                else if (child.Name != additional)
                {
                    throw new FormatException("Tuning: unexpected element "
                        + child.Name + " in " + parent.Name + ".");
                }
            }
        }

        /// <summary>
        /// Flattens a list of Tier groups into items, passing each item the level attribute of its
        /// enclosing group. For example, an Item inside Tier level="3" is read with level 3. Any
        /// child that is not Tier, or any Tier child that is not Item, throws.
        /// </summary>
        private static IEnumerable<T> TierItems<T>(
            XmlElement parent, Func<int, XmlElement, T> read)
        {
            foreach (XmlElement group in CatalogChildren(parent, "Tier"))
            {
                int level = Int(group, "level");
                foreach (XmlElement item in CatalogChildren(group, "Item"))
                {
                    yield return read(level, item);
                }
            }
        }

        /// <summary>
        /// HasAttribute separates a missing attribute, which throws, from an attribute present but
        /// empty, which returns "".
        /// </summary>
        private static string Text(XmlElement row, string name)
        {
            if (!row.HasAttribute(name)) throw new FormatException("Tuning: missing " + row.Name + "." + name);
            return row.GetAttribute(name);
        }

        private static int Int(XmlElement row, string name)
        {
            // XmlConvert parses the XML Schema lexical form independent of the current culture, so
            // "1,5" or "1 000" fails with FormatException. A value outside int range throws
            // OverflowException.
            return XmlConvert.ToInt32(Text(row, name));
        }

        private static float Float(XmlElement row, string name)
        {
            // XmlConvert.ToSingle also accepts "INF", "-INF" and "NaN", which is why Check tests
            // floating values with Finite.
            return XmlConvert.ToSingle(Text(row, name));
        }

        private static double Double(XmlElement row, string name)
        {
            return XmlConvert.ToDouble(Text(row, name));
        }

        private static bool Bool(XmlElement row, string name)
        {
            // XmlConvert.ToBoolean accepts "true", "false", "1" and "0", possibly surrounded by
            // whitespace; any other spelling throws.
            return XmlConvert.ToBoolean(Text(row, name));
        }

        /// <summary>
        /// Only a missing attribute falls back to the default; a present but unparsable value still
        /// throws.
        /// </summary>
        private static bool Bool(XmlElement row, string name, bool defaultValue)
        {
            return row.HasAttribute(name) ? Bool(row, name) : defaultValue;
        }

        /// <summary>
        /// The row's own attribute takes precedence; otherwise the defaults element must carry it.
        /// If neither does, the error names the defaults element.
        /// </summary>
        private static string Text(XmlElement row, XmlElement defaults, string name)
        {
            return row.HasAttribute(name) ? Text(row, name) : Text(defaults, name);
        }

        private static MerchantId Merchant(XmlElement row, string name)
        {
            return MerchantIdentity.Parse(Text(row, name));
        }

        /// <summary>
        /// Scales a reward by GrandNumerator/GrandDenominator and rounds up for non-negative
        /// amounts. Example with numerator 3, denominator 2 and amount 5: (15 + 2 - 1) / 2 = 8, the
        /// ceiling of 7.5. Check requires both multipliers to be positive.
        /// </summary>
        internal static long GrandAmount(long amount)
        {
            return (amount * BountyRewards.GrandNumerator
                + BountyRewards.GrandDenominator - 1)
                / BountyRewards.GrandDenominator;
        }

        private static bool Finite(double value)
        {
            // A float widened to double keeps NaN and infinity, so this check also serves the
            // float settings.
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private static bool Unique(IEnumerable<string> names)
        {
            // Comparison ignores case, so "Wood" and "wood" count as duplicates. A null or blank
            // name also fails, and All stops at the first failure. An empty sequence passes.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return names.All(name => !string.IsNullOrWhiteSpace(name) && seen.Add(name));
        }

        /// <summary>
        /// Validates relationships the constructors cannot check alone, against the caller's tier
        /// count. Checks run in order and throw FormatException at the first broken rule. A
        /// maximumTier below 1 makes Enumerable.Range throw ArgumentOutOfRangeException first.
        /// </summary>
        internal static void Check(int maximumTier)
        {
            if (BountyRewards.GrandDenominator <= 0 || BountyRewards.GrandNumerator <= 0)
            {
                throw new FormatException("Tuning: Grand reward multipliers must be positive.");
            }

            // The sorted FromTier values must be exactly 1..maximumTier-1, so every tier but the
            // last has one stage and none repeats. Example: maximumTier 5 needs stages 1, 2, 3 and
            // 4; with maximumTier 1 no stage is allowed.
            if (!Upgrades.Stages.Select(x => x.FromTier).OrderBy(x => x)
                .SequenceEqual(Enumerable.Range(1, maximumTier - 1)))
            {
                throw new FormatException("Tuning: invalid upgrade stages.");
            }

            var expectedTiers = Enumerable.Range(1, maximumTier);
            // Each reward table must have every tier from 1 to maximumTier and no others.
            // Duplicate levels have already failed with ArgumentException when the dictionaries
            // were built.
            if (!BountyRewards.ByTier.Keys.OrderBy(x => x).SequenceEqual(expectedTiers)
                || !EpicLoot.ByTier.Keys.OrderBy(x => x).SequenceEqual(expectedTiers)
                || !Jewelcrafting.ByTier.Keys.OrderBy(x => x).SequenceEqual(expectedTiers))
            {
                throw new FormatException("Tuning: missing or invalid reward tiers.");
            }

            foreach (BountyTier tier in BountyRewards.ByTier.Values)
            {
                // The sum is done in long so a minimum near int.MaxValue cannot overflow. Example:
                // minimum 100 and padding 50 need a maximum of at least 150. Both slot counts must
                // lie between 2 and 6 inclusive.
                if (tier.MinimumReward < 0 || tier.MaximumReward == int.MaxValue
                    || tier.MaximumReward < (long)tier.MinimumReward + BountyRewards.BudgetPadding
                    || tier.StandardSlots < 2 || tier.StandardSlots > 6
                    || tier.GrandSlots < 2 || tier.GrandSlots > 6)
                {
                    throw new FormatException("Tuning: invalid bounty limits for tier "
                        + tier.Tier);
                }
            }

            // Requires 0 <= minimum <= maximum, with maximum below int.MaxValue.
            if (Shop.MinimumPremiumOffers < 0 || Shop.MaximumPremiumOffers < Shop.MinimumPremiumOffers
                || Shop.MaximumPremiumOffers == int.MaxValue)
            {
                throw new FormatException("Tuning: invalid premium offer range.");
            }

            // The sorted name lists must be equal, so Generation and Appearance must each list
            // every merchant exactly once. A missing, extra or repeated merchant fails.
            IOrderedEnumerable<string> merchantNames = MerchantIdentity.Names()
                .OrderBy(x => x, StringComparer.Ordinal);
            if (!Generation.Merchants.Select(x => MerchantIdentity.Name(x.Id))
                    .OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(merchantNames)
                || !Appearance.Merchants.Select(x => MerchantIdentity.Name(x.Id))
                    .OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(merchantNames))
            {
                throw new FormatException("Tuning: invalid merchant definitions.");
            }

            if (Mail.MinimumPostage <= 0 || Mail.PostagePerKilometre < 0
                || Mail.DeliveryMinutes < 0)
            {
                throw new FormatException("Tuning: invalid mail costs or delivery time.");
            }

            // Monstrum items are CommodityDefinitions too, so they get the same unlock-tier and
            // positive-quantity rules as commodities. Shop items must also pass ShopLimits.Valid
            // on price and stock.
            if (Commodities.Items.Concat(Monstrum.Items)
                    .Any(item => item.UnlockTier < 1 || item.UnlockTier > maximumTier
                        || item.BaseQuantity <= 0 || item.MaxTierQuantity <= 0
                        || item.GrandQuantityCap <= 0 || item.CoinsPerUnit <= 0)
                || Shop.Items.Any(item => item.UnlockTier < 1
                    || item.UnlockTier > maximumTier || !ShopLimits.Valid(
                        item.BaseUnitPrice, item.BaseStock)))
            {
                throw new FormatException("Tuning: invalid commodity or shop values.");
            }

            // Monstrum stock may be zero. In that case only the price range is checked, and the
            // item is left out of the shop uniqueness check below.
            if (Monstrum.Items.Any(item => item.BaseStock < 0 || item.BaseStock > ShopLimits.MaximumBaseStock
                || item.BaseUnitPrice < 0 || item.BaseUnitPrice > ShopLimits.MaximumUnitPrice
                || (item.BaseStock > 0 && !ShopLimits.Valid(item.BaseUnitPrice, item.BaseStock))))
            {
                throw new FormatException("Tuning: invalid Monstrum values.");
            }

            // Each upgrade stage needs at least one material, no prefab twice, and amounts from 1
            // to 1,000,000 inclusive.
            if (Upgrades.Stages.Any(stage => stage.Materials.Count == 0
                    || !Unique(stage.Materials.Select(item => item.Prefab))
                    || stage.Materials.Any(item => item.Amount <= 0 || item.Amount > 1000000)))
            {
                throw new FormatException("Tuning: invalid Upgrades settings.");
            }

            // The key joins merchant and prefab, so the same prefab may be sold by two merchants
            // but not twice by one. Blank prefabs map to null, which Unique rejects.
            if (!Unique(Commodities.Items.Concat(Monstrum.Items)
                .Select(item => string.IsNullOrWhiteSpace(item.Prefab)
                    ? null : MerchantIdentity.Name(item.Merchant) + ":" + item.Prefab)))
            {
                throw new FormatException("Tuning: invalid Commodities settings.");
            }

            // Shop items and stocked Monstrum items share one key space. A prefab cannot be both a
            // shop item and a stocked Monstrum item for the same merchant.
            if (Shop.Items.Any(item => string.IsNullOrWhiteSpace(item.Prefab))
                || !Unique(Shop.Items.Select(item => MerchantIdentity.Name(item.Merchant) + ":" + item.Prefab)
                    .Concat(Monstrum.Items.Where(item => item.BaseStock > 0)
                        .Select(item => MerchantIdentity.Name(item.Merchant) + ":" + item.Prefab))))
            {
                throw new FormatException("Tuning: invalid Shop settings.");
            }

            // Needs at least one mailbox material, unique prefabs, and positive amounts.
            if (Mail.Materials.Count == 0 || !Unique(Mail.Materials.Select(item => item.Prefab))
                || Mail.Materials.Any(item => item.Amount <= 0))
            {
                throw new FormatException("Tuning: invalid Mail settings.");
            }

            // Blueprints must be unique and offsets finite. An empty stall list passes.
            if (!Unique(Elevation.Stalls.Select(item => item.Blueprint))
                || Elevation.Stalls.Any(item => !Finite(item.Offset)))
            {
                throw new FormatException("Tuning: invalid Elevation settings.");
            }

            // Distances, spacing and padding must be non-negative, with minDistance <= maxDistance
            // and maxDistance above zero. MinimumAltitude is only required to be finite, so it may
            // be negative.
            if (Generation.Quantity <= 0 || Generation.PlatformRadius <= 0f
                || Generation.MinimumDistance < 0f
                || Generation.MaximumDistance < Generation.MinimumDistance
                || Generation.MaximumDistance <= 0f || Generation.MinimumSpacing < 0f
                || Generation.MaximumTerrainDelta < 0f || Generation.BlendPadding < 0f
                || !new double[] { Generation.PlatformRadius, Generation.MinimumDistance,
                    Generation.MaximumDistance, Generation.MinimumSpacing,
                    Generation.MaximumTerrainDelta, Generation.BlendPadding,
                    Generation.MinimumAltitude }.All(Finite))
            {
                throw new FormatException("Tuning: invalid Generation settings.");
            }

            // Progression keeps its discounts private, so it validates itself.
            Progression.Check(maximumTier);

            // Thresholds must satisfy 0 < rare <= veryRare, multipliers and the bulk limit must be
            // positive, and padding may be zero.
            if (!Finite(BountyRewards.PreferredWeight) || BountyRewards.PreferredWeight <= 0
                || BountyRewards.BulkValueLimit <= 0
                || BountyRewards.RareValueThreshold <= 0
                || BountyRewards.VeryRareValueThreshold < BountyRewards.RareValueThreshold
                || BountyRewards.RareQuantityMultiplier <= 0
                || BountyRewards.VeryRareQuantityMultiplier <= 0
                || BountyRewards.BudgetPadding < 0)
            {
                throw new FormatException("Tuning: invalid BountyRewards settings.");
            }

            // BonusChance must lie in 0..100 inclusive; jewelcrafting counts may be zero but not
            // negative.
            if (EpicLoot.ByTier.Values.Any(x => x.BonusChance < 0 || x.BonusChance > 100)
                || Jewelcrafting.ByTier.Values.Any(x => x.Standard < 0 || x.Grand < 0))
            {
                throw new FormatException("Tuning: invalid optional reward settings.");
            }
        }

        /// <summary>
        /// Expects Merchant groups, each with an id, containing Tier groups of Item rows. Items are
        /// flattened in document order, each tagged with its merchant and tier.
        /// </summary>
        internal sealed class CommoditiesSettings
        {
            internal IReadOnlyList<CommodityDefinition> Items { get; }

            internal CommoditiesSettings(XmlElement row)
            {
                Items = Array.AsReadOnly(CatalogChildren(row, "Merchant").SelectMany(group =>
                {
                    MerchantId merchant = Merchant(group, "id");
                    return TierItems(group, (tier, item) => new CommodityDefinition(merchant, tier, item));
                }).ToArray());
            }
        }

        internal sealed class ShopSettings
        {
            internal int MinimumPremiumOffers { get; }
            internal int MaximumPremiumOffers { get; }
            internal IReadOnlyList<ShopDefinition> Items { get; }
            internal IReadOnlyList<string> OrdinaryExclusions { get; }

            internal ShopSettings(XmlElement row)
            {
                MinimumPremiumOffers = Int(row, "minimumPremiumOffers");
                MaximumPremiumOffers = Int(row, "maximumPremiumOffers");
                // OrdinaryExclusion elements may sit beside the Merchant groups. The optional
                // premium flag on a group applies to every item in it.
                Items = Array.AsReadOnly(CatalogChildren(row, "Merchant", "OrdinaryExclusion").SelectMany(group =>
                {
                    MerchantId merchant = Merchant(group, "id");
                    bool premium = Bool(group, "premium", false);
                    return TierItems(group, (tier, item) => new ShopDefinition(merchant, tier, premium, item));
                }).ToArray());
                // Combines premium item prefabs with the explicit OrdinaryExclusion prefabs and
                // removes duplicates ignoring case. Distinct keeps the first spelling, so premium
                // "Bread" plus exclusion "bread" yields only "Bread".
                OrdinaryExclusions = Array.AsReadOnly(Items.Where(item => item.Premium)
                    .Select(item => item.Prefab)
                    .Concat(Children(row, "OrdinaryExclusion").Select(item => Text(item, "prefab")))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
            }
        }

        /// <summary>
        /// Unlike commodities, this section holds Tier groups directly, with no Merchant level; the
        /// merchant is fixed by MonstrumDefinition.
        /// </summary>
        internal sealed class MonstrumSettings
        {
            internal IReadOnlyList<MonstrumDefinition> Items { get; }

            internal MonstrumSettings(XmlElement row)
            {
                Items = Array.AsReadOnly(TierItems(row, (tier, item) =>
                    new MonstrumDefinition(tier, item)).ToArray());
            }
        }

        internal sealed class UpgradesSettings
        {
            internal IReadOnlyList<UpgradeDefinition> Stages { get; }

            internal UpgradesSettings(XmlElement row)
            {
                // Stage order in the file does not matter; Check sorts by FromTier.
                Stages = ReadRows(row, "Stage", x => new UpgradeDefinition(x));
            }
        }

        internal sealed class BountyRewardsSettings
        {
            internal int GrandNumerator { get; }
            internal int GrandDenominator { get; }
            internal double PreferredWeight { get; }
            internal int BulkValueLimit { get; }
            internal int RareValueThreshold { get; }
            internal int VeryRareValueThreshold { get; }
            internal int RareQuantityMultiplier { get; }
            internal int VeryRareQuantityMultiplier { get; }
            internal int BudgetPadding { get; }
            /// <summary>
            /// Keyed by each Tier row's level attribute.
            /// </summary>
            internal IReadOnlyDictionary<int, BountyTier> ByTier { get; }

            internal BountyRewardsSettings(XmlElement row)
            {
                GrandNumerator = Int(row, "grandNumerator");
                GrandDenominator = Int(row, "grandDenominator");
                PreferredWeight = Double(row, "preferredWeight");
                BulkValueLimit = Int(row, "bulkValueLimit");
                RareValueThreshold = Int(row, "rareValueThreshold");
                VeryRareValueThreshold = Int(row, "veryRareValueThreshold");
                RareQuantityMultiplier = Int(row, "rareQuantityMultiplier");
                VeryRareQuantityMultiplier = Int(row, "veryRareQuantityMultiplier");
                // The attribute is named budgetMinimumPadding in the XML.
                BudgetPadding = Int(row, "budgetMinimumPadding");
                // ToDictionary throws ArgumentException on a repeated level, during static
                // construction.
                ByTier = new ReadOnlyDictionary<int, BountyTier>(
                    Children(row, "Tier").Select(x => new BountyTier(x)).ToDictionary(x => x.Tier));
            }
        }

        internal sealed class GenerationSettings
        {
            internal int Quantity { get; }
            internal float MinimumDistance { get; }
            internal float MaximumDistance { get; }
            internal float MinimumSpacing { get; }
            internal float MaximumTerrainDelta { get; }
            internal float MinimumAltitude { get; }
            internal float PlatformRadius { get; }
            internal float BlendPadding { get; }
            internal bool SmoothTerrain { get; }
            /// <summary>
            /// One biome row per merchant; Check requires every merchant to appear exactly once.
            /// </summary>
            internal IReadOnlyList<BiomeDefinition> Merchants { get; }

            internal GenerationSettings(XmlElement row)
            {
                Quantity = Int(row, "quantity");
                MinimumDistance = Float(row, "minDistance");
                MaximumDistance = Float(row, "maxDistance");
                MinimumSpacing = Float(row, "minSpacing");
                MaximumTerrainDelta = Float(row, "maxTerrainDelta");
                MinimumAltitude = Float(row, "minAltitude");
                PlatformRadius = Float(row, "platformRadius");
                BlendPadding = Float(row, "blendPadding");
                SmoothTerrain = Bool(row, "smoothTerrain");
                Merchants = ReadRows(row, "Merchant", x => new BiomeDefinition(x));
            }
        }

        internal sealed class MailSettings
        {
            internal int DeliveryMinutes { get; }
            internal int PostagePerKilometre { get; }
            internal int MinimumPostage { get; }
            internal IReadOnlyList<MailboxMaterial> Materials { get; }

            internal MailSettings(XmlElement row)
            {
                DeliveryMinutes = Int(row, "deliveryMinutes");
                PostagePerKilometre = Int(row, "postagePerKilometre");
                MinimumPostage = Int(row, "minimumPostage");
                Materials = ReadRows(row, "Material", x => new MailboxMaterial(x));
            }
        }

        internal sealed class ElevationSettings
        {
            internal IReadOnlyList<ElevationDefinition> Stalls { get; }
            /// <summary>
            /// Read from the Merchants resource, which also supplies Appearance.
            /// </summary>
            internal ElevationSettings(XmlElement row) { Stalls = ReadRows(row, "Stall", x => new ElevationDefinition(x)); }
        }

        internal sealed class EpicLootSettings
        {
            internal int EnchantingMaterials { get; }
            internal int AugmentingMaterials { get; }
            internal IReadOnlyDictionary<int, EpicLootTier> ByTier { get; }
            internal EpicLootSettings(XmlElement row)
            {
                // Both counts are required attributes of the EpicLoot section.
                EnchantingMaterials = Int(row, "enchantingMaterials");
                AugmentingMaterials = Int(row, "augmentingMaterials");
                ByTier = new ReadOnlyDictionary<int, EpicLootTier>(
                    Children(row, "Tier").Select(x => new EpicLootTier(x)).ToDictionary(x => x.Tier));
            }
        }

        internal sealed class JewelcraftingSettings
        {
            internal IReadOnlyDictionary<int, GemTier> ByTier { get; }
            internal IReadOnlyList<string> Gems { get; }
            internal JewelcraftingSettings(XmlElement row)
            {
                // Duplicate tier levels throw ArgumentException here.
                ByTier = new ReadOnlyDictionary<int, GemTier>(Children(row, "Tier")
                    .Select(x => new GemTier(x)).ToDictionary(x => x.Tier));
                // Gem prefabs are read in document order without any check for duplicates or
                // blanks.
                Gems = ReadRows(row, "Gem", x => Text(x, "prefab"));
            }
        }

        internal sealed class AppearanceSettings
        {
            internal int Revision { get; }
            internal IReadOnlyList<AppearanceDefinition> Merchants { get; }
            internal IReadOnlyList<ColorDefinition> HairColors { get; }
            internal AppearanceSettings(XmlElement row)
            {
                Revision = Int(row, "revision");
                // The section element itself is passed as defaults, so attributes on the
                // Appearance element act as fallbacks for each merchant's randomize, hair, beard,
                // facing and heightOffset.
                Merchants = ReadRows(row, "Merchant", x => new AppearanceDefinition(x, row));
                HairColors = ReadRows(row, "HairColor", x => new ColorDefinition(x));
            }
        }

        internal sealed class DialogueSettings
        {
            internal IReadOnlyDictionary<MerchantId, IReadOnlyList<string>> Lines { get; }
            /// <summary>
            /// This section validates in its constructor, not in Check, so its errors appear at
            /// static initialisation.
            /// </summary>
            internal DialogueSettings(XmlElement row)
            {
                Dictionary<MerchantId, IReadOnlyList<string>> values =
                    new Dictionary<MerchantId, IReadOnlyList<string>>();
                foreach (XmlElement merchant in CatalogChildren(row, "Merchant"))
                {
                    MerchantId id = Merchant(merchant, "id");
                    // Only Line children are allowed. Each line is its trimmed inner text, so
                    // whitespace-only lines become empty and fail below.
                    string[] lines = CatalogChildren(merchant, "Line").Select(
                        line => line.InnerText.Trim()).ToArray();
                    if (lines.Length == 0 || lines.Any(string.IsNullOrWhiteSpace))
                    {
                        throw new FormatException("Tuning: invalid Dialogue settings.");
                    }
                    // A repeated merchant id makes Add throw ArgumentException.
                    values.Add(id, Array.AsReadOnly(lines));
                }

                // The number of distinct merchant ids must equal the number of names
                // MerchantIdentity knows.
                if (values.Count != MerchantIdentity.Names().Length)
                {
                    throw new FormatException("Tuning: invalid Dialogue settings.");
                }

                Lines = new ReadOnlyDictionary<MerchantId, IReadOnlyList<string>>(values);
            }
        }

        internal sealed class ProgressionSettings
        {
            internal IReadOnlyList<GateDefinition> Gates { get; }
            internal int GrandTier { get; }
            internal int ThrivingEconomyTier { get; }
            internal int MailTier { get; }
            /// <summary>
            /// Maps tier level to purchase discount. Check requires keys 1..maximumTier, which
            /// PurchaseDiscount relies on.
            /// </summary>
            private readonly Dictionary<int, int> _discounts = new Dictionary<int, int>();
            internal ProgressionSettings(XmlElement row)
            {
                GrandTier = Int(row, "grandTier");
                ThrivingEconomyTier = Int(row, "thrivingEconomyTier");
                MailTier = Int(row, "mailTier");
                Gates = ReadRows(row, "Gate", x => new GateDefinition(x));
                // Gate rows may sit beside Tier rows; any other child throws. A repeated level
                // makes Dictionary.Add throw ArgumentException.
                foreach (XmlElement tier in CatalogChildren(row, "Tier", "Gate"))
                {
                    _discounts.Add(Int(tier, "level"), Int(tier, "discount"));
                }
            }

            internal int PurchaseDiscount(int tier)
            {
                // Clamps into 1..Count, assuming the keys are contiguous from 1. Example with five
                // tiers: tier 0 reads tier 1 and tier 9 reads tier 5. With no tiers it looks up
                // key 1 and throws KeyNotFoundException.
                int clamped = Math.Max(1, Math.Min(_discounts.Count, tier));
                return _discounts[clamped];
            }

            /// <summary>
            /// Thresholds are inclusive: with GrandTier 3, tier 3 qualifies and tier 2 does not.
            /// </summary>
            internal bool HasGrandBounties(int tier) { return tier >= GrandTier; }
            internal bool HasThrivingEconomy(int tier) { return tier >= ThrivingEconomyTier; }
            internal bool HasRemoteTrading(int tier) { return tier >= MailTier; }

            internal void Check(int maximumTier)
            {
                // Discounts must lie in 0..99 inclusive, and each feature tier must fall within
                // 1..maximumTier.
                if (!_discounts.Keys.OrderBy(tier => tier).SequenceEqual(Enumerable.Range(1, maximumTier))
                    || _discounts.Values.Any(discount => discount < 0 || discount >= 100)
                    || GrandTier < 1 || GrandTier > maximumTier
                    || ThrivingEconomyTier < 1 || ThrivingEconomyTier > maximumTier
                    || MailTier < 1 || MailTier > maximumTier)
                {
                    throw new FormatException("Tuning: invalid Progression settings.");
                }
            }
        }

        /// <summary>
        /// Left unsealed so MonstrumDefinition can add price and stock. UnlockTier comes from the
        /// enclosing Tier group, not from an attribute of the row.
        /// </summary>
        internal class CommodityDefinition
        {
            internal MerchantId Merchant { get; }
            internal string Prefab { get; }
            internal int UnlockTier { get; }
            internal int BaseQuantity { get; }
            internal int MaxTierQuantity { get; }
            internal int GrandQuantityCap { get; }
            internal int CoinsPerUnit { get; }
            internal bool GrandOnly { get; }
            internal CommodityDefinition(MerchantId merchant, int tier, XmlElement row)
            {
                Merchant = merchant; Prefab = Text(row, "prefab"); UnlockTier = tier;
                BaseQuantity = Int(row, "baseQuantity"); MaxTierQuantity = Int(row, "maxTierQuantity");
                GrandQuantityCap = Int(row, "grandQuantityCap"); CoinsPerUnit = Int(row, "coinsPerUnit");
                // grandOnly is the only optional attribute; it defaults to false.
                GrandOnly = Bool(row, "grandOnly", false);
            }
        }

        internal sealed class ShopDefinition
        {
            internal MerchantId Merchant { get; }
            internal string Prefab { get; }
            internal int UnlockTier { get; }
            internal int BaseUnitPrice { get; }
            internal int BaseStock { get; }
            internal bool Premium { get; }
            /// <summary>
            /// The XML attributes are price and stock; premium comes from the enclosing Merchant
            /// group.
            /// </summary>
            internal ShopDefinition(MerchantId merchant, int tier, bool premium, XmlElement row)
            { Merchant = merchant; Prefab = Text(row, "prefab");
              UnlockTier = tier; BaseUnitPrice = Int(row, "price");
              BaseStock = Int(row, "stock"); Premium = premium; }
        }

        internal sealed class MonstrumDefinition : CommodityDefinition
        {
            internal int BaseUnitPrice { get; }
            internal int BaseStock { get; }
            /// <summary>
            /// The row must carry every commodity attribute as well as price and stock, since the
            /// base constructor reads them from the same element.
            /// </summary>
            internal MonstrumDefinition(int tier, XmlElement row) : base(MerchantId.Beastmaster, tier, row)
            { BaseUnitPrice = Int(row, "price"); BaseStock = Int(row, "stock"); }
        }

        internal sealed class UpgradeMaterial
        {
            internal string Prefab { get; }
            internal string Name { get; }
            internal int Amount { get; }
            internal UpgradeMaterial(XmlElement row)
            { Prefab = Text(row, "prefab"); Name = Text(row, "name"); Amount = Int(row, "amount"); }
        }

        internal sealed class UpgradeDefinition
        {
            internal int FromTier { get; }
            internal IReadOnlyList<UpgradeMaterial> Materials { get; }
            /// <summary>
            /// Materials are Material child rows; Check requires at least one per stage.
            /// </summary>
            internal UpgradeDefinition(XmlElement row)
            { FromTier = Int(row, "fromTier"); Materials = ReadRows(row, "Material", x => new UpgradeMaterial(x)); }
        }

        internal sealed class BountyTier
        {
            internal int Tier { get; }
            internal int MinimumReward { get; }
            internal int MaximumReward { get; }
            internal int StandardSlots { get; }
            internal int GrandSlots { get; }
            internal BountyTier(XmlElement row)
            { Tier = Int(row, "level"); MinimumReward = Int(row, "minimum"); MaximumReward = Int(row, "maximum");
              StandardSlots = Int(row, "standardSlots"); GrandSlots = Int(row, "grandSlots"); }
        }

        internal sealed class BiomeDefinition
        {
            internal MerchantId Id { get; }
            internal string Biome { get; }
            internal BiomeDefinition(XmlElement row) { Id = Merchant(row, "id"); Biome = Text(row, "biome"); }
        }

        internal sealed class MailboxMaterial
        {
            internal string Prefab { get; }
            internal int Amount { get; }
            internal bool Recover { get; }
            /// <summary>
            /// recover is required here, unlike the optional flags elsewhere.
            /// </summary>
            internal MailboxMaterial(XmlElement row)
            { Prefab = Text(row, "prefab"); Amount = Int(row, "amount"); Recover = Bool(row, "recover"); }
        }

        internal sealed class ElevationDefinition
        {
            internal string Blueprint { get; }
            internal float Offset { get; }
            internal ElevationDefinition(XmlElement row) { Blueprint = Text(row, "blueprint"); Offset = Float(row, "offset"); }
        }

        internal sealed class EpicLootAmounts
        {
            internal int Dust { get; }
            internal int Essence { get; }
            internal int Reagent { get; }
            internal int Shard { get; }
            internal int Runestone { get; }
            /// <summary>
            /// All five amounts are required integers.
            /// </summary>
            internal EpicLootAmounts(XmlElement row)
            { Dust = Int(row, "dust"); Essence = Int(row, "essence"); Reagent = Int(row, "reagent");
              Shard = Int(row, "shard"); Runestone = Int(row, "runestone"); }
        }

        internal sealed class EpicLootTier
        {
            internal int Tier { get; }
            internal EpicRarity Rarity { get; }
            internal EpicRarity BonusRarity { get; }
            internal int BonusChance { get; }
            internal EpicLootAmounts Standard { get; }
            internal EpicLootAmounts Grand { get; }
            internal EpicLootTier(XmlElement row)
            {
                Tier = Int(row, "level"); Rarity = EpicRarityNames.Parse(Text(row, "rarity"));
                BonusRarity = EpicRarityNames.Parse(Text(row, "bonusRarity")); BonusChance = Int(row, "bonusChance");
                // Single throws InvalidOperationException if there is no Standard child or more
                // than one.
                Standard = new EpicLootAmounts(Children(row, "Standard").Single());
                // Grand is optional; when absent, Grand refers to the same amounts object as
                // Standard. Two Grand children make SingleOrDefault throw.
                XmlElement grand = Children(row, "Grand").SingleOrDefault();
                Grand = grand == null ? Standard : new EpicLootAmounts(grand);
            }
        }

        internal sealed class GemTier
        {
            internal int Tier { get; }
            internal int Standard { get; }
            internal int Grand { get; }
            internal GemTier(XmlElement row) { Tier = Int(row, "level"); Standard = Int(row, "standard"); Grand = Int(row, "grand"); }
        }

        internal sealed class AppearanceDefinition
        {
            internal MerchantId Id { get; }
            internal string Chest { get; }
            internal string Legs { get; }
            internal string Helmet { get; }
            internal string Cape { get; }
            internal string RightHand { get; }
            internal string LeftHand { get; }
            internal bool Idle { get; }
            internal bool FemaleOnly { get; }
            internal int Model { get; }
            internal bool Randomize { get; }
            internal string Hair { get; }
            internal string Beard { get; }
            internal float Facing { get; }
            internal float HeightOffset { get; }
            internal AppearanceDefinition(XmlElement row, XmlElement defaults)
            {
                // The equipment, idle, femaleOnly and model attributes must be on the merchant row
                // itself.
                Id = Merchant(row, "id"); Chest = Text(row, "chest"); Legs = Text(row, "legs");
                Helmet = Text(row, "helmet"); Cape = Text(row, "cape");
                RightHand = Text(row, "rightHand"); LeftHand = Text(row, "leftHand");
                Idle = Bool(row, "idle"); FemaleOnly = Bool(row, "femaleOnly"); Model = Int(row, "model");
                // These fallback values are parsed with XmlConvert directly because the Bool and
                // Float helpers read a single element.
                Randomize = XmlConvert.ToBoolean(Text(row, defaults, "randomize"));
                Hair = Text(row, defaults, "hair"); Beard = Text(row, defaults, "beard");
                Facing = XmlConvert.ToSingle(Text(row, defaults, "facing"));
                HeightOffset = XmlConvert.ToSingle(Text(row, defaults, "heightOffset"));
            }
        }

        internal sealed class ColorDefinition
        {
            internal float Red { get; }
            internal float Green { get; }
            internal float Blue { get; }
            /// <summary>
            /// Three required float channels; Check does not restrict their range.
            /// </summary>
            internal ColorDefinition(XmlElement row) { Red = Float(row, "r"); Green = Float(row, "g"); Blue = Float(row, "b"); }
        }

        internal sealed class GateDefinition
        {
            internal int Tier { get; }
            internal string Key { get; }
            internal string Boss { get; }
            internal string Trophy { get; }
            internal GateDefinition(XmlElement row)
            { Tier = Int(row, "tier"); Key = Text(row, "key"); Boss = Text(row, "boss"); Trophy = Text(row, "trophy"); }
        }
    }
}
