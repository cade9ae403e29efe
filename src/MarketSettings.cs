/*
 * Holds market tuning numbers with their defaults, range checks and a per-item sensitivity lookup.
 * Load reads Market.xml strictly and returns defaults when the file does not exist. The root must
 * be EconomyTuning with exactly two element children: one Market carrying every numeric attribute
 * plus an optional enabled, and one ItemSensitivityOverrides holding Item children. A missing
 * attribute, an unknown attribute or an extra element throws FormatException. Load does not run
 * Validate, which applies the range and consistency checks. Sensitivity then returns either an
 * override or one of five bands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace BeltaRa
{
    /// <summary>
    /// The XmlAttribute names match the attribute names that Load reads by hand.
    /// </summary>
    [Serializable]
    public sealed class MarketSettings
    {
        [XmlAttribute("enabled")] public bool Enabled { get; set; } = true;
        [XmlAttribute("initialLowValue")] public double InitialLowValue { get; set; } = 1.25;
        [XmlAttribute("initialStep")] public double InitialStep { get; set; } = 0.08;
        [XmlAttribute("streakStep")] public double StreakStep { get; set; } = 0.04;
        [XmlAttribute("recoveryHours")] public double RecoveryHours { get; set; } = 48;
        [XmlAttribute("minimumMultiplier")] public double MinimumMultiplier { get; set; } = 0.25;
        [XmlAttribute("maximumMultiplier")] public double MaximumMultiplier { get; set; } = 4;
        [XmlAttribute("minimumUnitValue")] public double MinimumUnitValue { get; set; } = 1;
        [XmlAttribute("maximumPremiumStockMultiplier")] public double MaximumPremiumStockMultiplier { get; set; } = 2;
        [XmlAttribute("sensitivityLow")] public double SensitivityLow { get; set; }
        [XmlAttribute("sensitivityMid")] public double SensitivityMid { get; set; } = 1.25;
        [XmlAttribute("sensitivityHigh")] public double SensitivityHigh { get; set; } = 2.5;
        [XmlAttribute("contractPressure")] public double ContractPressure { get; set; } = 0.25;
        [XmlAttribute("capacityExpansion")] public double CapacityExpansion { get; set; } = 0.04;
        [XmlAttribute("bountyCapacityResponse")] public double BountyCapacityResponse { get; set; } = 2.5;
        [XmlAttribute("shopPriceFactor")] public double ShopPriceFactor { get; set; } = 1;
        [XmlAttribute("bountyPayoutFactor")] public double BountyPayoutFactor { get; set; } = 1;
        [XmlAttribute("bountySizeFactor")] public double BountySizeFactor { get; set; } = 1;
        [XmlAttribute("shopStockFactor")] public double ShopStockFactor { get; set; } = 1.15;
        [XmlArray("ItemSensitivityOverrides"), XmlArrayItem("Item")]
        public MarketSensitivityOverride[] Overrides { get; set; } = Array.Empty<MarketSensitivityOverride>();

        /// <summary>
        /// Comparisons with NaN are always false, so without this test a NaN would slip past the
        /// range test in Check.
        /// </summary>
        internal static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        private static void Check(double value, double min, double max, string name)
        {
            if (!Finite(value) || value < min || value > max)
                throw new System.FormatException("Invalid market setting: " + name);
        }

        internal void Validate()
        {
            Check(SensitivityLow, 0, 1000000, "sensitivityLow");
            Check(SensitivityMid, 0, 1000000, "sensitivityMid");
            Check(SensitivityHigh, 0, 1000000, "sensitivityHigh");
            Check(ContractPressure, 0, 2, "contractPressure");
            Check(CapacityExpansion, 0.01, 4, "capacityExpansion");
            Check(BountyCapacityResponse, 0, 5, "bountyCapacityResponse");
            Check(InitialStep, 0, 100, "initialStep");
            Check(StreakStep, 0, 100, "streakStep");
            Check(InitialLowValue, 1, 1000000000, "initialLowValue");
            Check(RecoveryHours, 1e-6, 1000000000, "recoveryHours");
            Check(MinimumMultiplier, 1e-9, 1, "minimumMultiplier");
            Check(MaximumMultiplier, 1, 1000000000, "maximumMultiplier");
            Check(MinimumUnitValue, 1, 1000000000, "minimumUnitValue");
            Check(MaximumPremiumStockMultiplier, 1, 1000000000, "maximumPremiumStockMultiplier");
            Check(ShopPriceFactor, 0.25, 4, "shopPriceFactor");
            Check(BountyPayoutFactor, 0.25, 4, "bountyPayoutFactor");
            Check(BountySizeFactor, 0.25, 4, "bountySizeFactor");
            Check(ShopStockFactor, 0.25, 4, "shopStockFactor");
            // The anchors must be non-decreasing, and MinimumUnitValue divided by the smaller of
            // InitialLowValue and 2 must not exceed MaximumMultiplier. With the defaults this is 1
            // / 1.25 = 0.8, which passes against 4; MinimumUnitValue 10 with InitialLowValue 5
            // gives 10 / 2 = 5, which fails.
            if (SensitivityLow > SensitivityMid || SensitivityMid > SensitivityHigh ||
                MinimumUnitValue / Math.Min(InitialLowValue, 2) > MaximumMultiplier)
                throw new System.FormatException("Inconsistent market limits or sensitivity anchors.");
            // Normalized so that Sensitivity can enumerate Overrides without a null check.
            if (Overrides == null) Overrides = Array.Empty<MarketSensitivityOverride>();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in Overrides) {
                // A null entry, a blank prefab or a repeated prefab (ignoring case) throws, and
                // the error for a bad sensitivity names the prefab.
                if (item == null || string.IsNullOrWhiteSpace(item.Prefab) || !names.Add(item.Prefab))
                    throw new System.FormatException("Invalid or duplicate sensitivity override.");
                Check(item.Sensitivity, 0, 1000000, item.Prefab);
            }
        }

        internal double Sensitivity(string prefab, int value)
        {
            // Overrides take precedence; the match ignores case and the first one wins.
            var match = Overrides.FirstOrDefault(x => string.Equals(x.Prefab, prefab, StringComparison.OrdinalIgnoreCase));
            if (match != null) return match.Sensitivity;
            // Log scale mapping value 1 to 0.005 and value 3000 to 1; values below 1 count as 1.
            // Value 100 gives 0.005 + 0.995 * 4.605 / 8.006, about 0.577, so it returns
            // SensitivityMid; value 10 gives about 0.291, the average of low and mid.
            double rank = 0.005 + 0.995 * Math.Log(Math.Max(1, value)) / Math.Log(3000);
            if (rank < 0.2) return SensitivityLow;
            if (rank < 0.4) return (SensitivityLow + SensitivityMid) / 2;
            if (rank < 0.6) return SensitivityMid;
            if (rank < 0.8) return (SensitivityMid + SensitivityHigh) / 2;
            return SensitivityHigh;
        }

        internal static MarketSettings Load(string root)
        {
            string path = System.IO.Path.Combine(root, "Market.xml");
            if (!System.IO.File.Exists(path)) return new MarketSettings();
            // The resolver is disabled, a DTD raises an exception, and documents over 1,000,000
            // characters fail to load.
            var document = new System.Xml.XmlDocument { XmlResolver = null };
            using (var reader = System.Xml.XmlReader.Create(path, new System.Xml.XmlReaderSettings {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                MaxCharactersInDocument = 1000000 })) document.Load(reader);
            var tuning = document.DocumentElement;
            if (tuning == null || tuning.Name != "EconomyTuning")
                throw new System.FormatException("Expected EconomyTuning: " + path);
            var markets = tuning.SelectNodes("Market");
            if (markets.Count != 1) throw new System.FormatException("Expected exactly one Market element.");
            var market = (System.Xml.XmlElement)markets[0];
            // Each read removes its attribute, so any attribute left afterwards is unknown; a
            // missing attribute throws. XmlConvert parses in XML number format, not the current
            // culture.
            Func<string, double> read = name => {
                if (!market.HasAttribute(name))
                    throw new System.FormatException("Missing market setting: " + name);
                double value = System.Xml.XmlConvert.ToDouble(market.GetAttribute(name));
                market.RemoveAttribute(name);
                return value;
            };
            var settings = new MarketSettings {
                Enabled = !market.HasAttribute("enabled") || System.Xml.XmlConvert.ToBoolean(
                    market.GetAttribute("enabled")),
                InitialLowValue = read("initialLowValue"), InitialStep = read("initialStep"),
                StreakStep = read("streakStep"), RecoveryHours = read("recoveryHours"),
                MinimumMultiplier = read("minimumMultiplier"), MaximumMultiplier = read("maximumMultiplier"),
                MinimumUnitValue = read("minimumUnitValue"),
                MaximumPremiumStockMultiplier = read("maximumPremiumStockMultiplier"),
                SensitivityLow = read("sensitivityLow"), SensitivityMid = read("sensitivityMid"),
                SensitivityHigh = read("sensitivityHigh"), ContractPressure = read("contractPressure"),
                CapacityExpansion = read("capacityExpansion"),
                BountyCapacityResponse = read("bountyCapacityResponse"),
                ShopPriceFactor = read("shopPriceFactor"),
                BountyPayoutFactor = read("bountyPayoutFactor"),
                BountySizeFactor = read("bountySizeFactor"), ShopStockFactor = read("shopStockFactor") };
            // Removed before the leftover check; this does nothing when the attribute was absent.
            market.RemoveAttribute("enabled");
            if (market.Attributes.Count != 0)
                throw new System.FormatException("Unknown market setting: " + market.Attributes[0].Name);
            var containers = tuning.SelectNodes("ItemSensitivityOverrides");
            // Because Market and the container are each counted once, a total of two element
            // children means the root holds no other elements.
            if (containers.Count != 1 || tuning.ChildNodes.OfType<System.Xml.XmlElement>().Count() != 2)
                throw new System.FormatException("Expected one ItemSensitivityOverrides element.");
            settings.Overrides = ((System.Xml.XmlElement)containers[0]).ChildNodes.OfType<System.Xml.XmlElement>()
                .Select(x => {
                    // Each child must be an Item with exactly the prefab and sensitivity
                    // attributes. An empty container gives an empty array, and duplicates are left
                    // for Validate.
                    if (x.Name != "Item" || !x.HasAttribute("prefab") || !x.HasAttribute("sensitivity") ||
                        x.Attributes.Count != 2)
                        throw new System.FormatException("Invalid sensitivity override.");
                    return new MarketSensitivityOverride { Prefab = x.GetAttribute("prefab"),
                        Sensitivity = System.Xml.XmlConvert.ToDouble(x.GetAttribute("sensitivity")) };
                }).ToArray();
            return settings;
        }
    }

    [Serializable]
    public sealed class MarketSensitivityOverride
    {
        [XmlAttribute("prefab")] public string Prefab { get; set; }
        [XmlAttribute("sensitivity")] public double Sensitivity { get; set; }
    }
}
