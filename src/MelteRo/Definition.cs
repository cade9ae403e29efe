/*
 * Holds a named location's Jotunn LocationConfig with adjustable placement settings (platform,
 * protection and vegetation radii, terrain smoothing) and optional callbacks that pick anchor
 * objects and prepare the asset. The constructor rejects a null or empty name and a null config.
 */
using System;
using Jotunn.Configs;
using UnityEngine;

namespace MelteRo
{
    public sealed class Definition
    {
        internal const float MaximumPlacementRadius = 25f;

        public string Name { get; }
        public LocationConfig Config { get; }
        public float PlatformRadius { get; set; }
        public float ProtectionRadius { get; set; }
        public float VegetationRadius { get; set; }
        public bool SmoothTerrain { get; set; }
        public Func<GameObject, bool> IsAnchor { get; set; }
        public Action<GameObject> PrepareAsset { get; set; }

        /// <summary>
        /// Caps the config's exterior radius at 25: an ExteriorRadius of 40 yields 25, and one of
        /// 12 stays 12.
        /// </summary>
        internal float NativeRadius
        {
            get { return Mathf.Min(MaximumPlacementRadius, Config.ExteriorRadius); }
        }

        public Definition(string name, LocationConfig config)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Location name required", "name");
            Name = name;
            Config = config ?? throw new ArgumentNullException("config");
        }
    }
}
