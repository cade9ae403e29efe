/*
 * Built once when the class is first used: each tuning row's merchant id becomes a name, and its
 * biome text is parsed into a Heightmap.Biome.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BeltaRa
{
    // Home biome of each merchant, from the generation tuning.
    internal static class MerchantDefinitions
    {
        private static readonly Dictionary<string, Heightmap.Biome> Biomes = Tuning.Generation.Merchants.ToDictionary(
            row => MerchantIdentity.Name(row.Id),
            row => (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), row.Biome),
            StringComparer.Ordinal);

        internal static Heightmap.Biome Biome(string merchant)
        {
            // An unknown merchant name throws KeyNotFoundException.
            return Biomes[merchant];
        }
    }
}
