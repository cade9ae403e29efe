/*
 * Adds one buildable merchant stall per merchant type and a generated world location for each.
 * Before ZNetScene.Awake runs, a vanilla sign prefab is cloned into a stall whose own mesh and
 * colliders are switched off. Each stall carries two child terminals, trader and development, that
 * hand interaction to Plugin. After Awake, and again when Jotunn reports vanilla locations, every
 * stall is wrapped in a location definition for the MelteRo generator. A stall must exist before
 * its location can register. A console command lists the placed merchant coordinates on a hosted
 * world.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using MelteRo;

namespace BeltaRa
{
    /// <summary>
    /// Prefix runs before the scene's own Awake and Postfix after it, so location registration sees
    /// the stalls that Prefix built.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class RegisterMerchantPrefabs
    {
        /// <summary>
        /// Every stall and Signs.Register are built from the vanilla sign, so if that prefab is
        /// missing nothing is registered at all.
        /// </summary>
        private static void Prefix(ZNetScene __instance)
        {
            GameObject sign = __instance.m_prefabs.FirstOrDefault(p =>
                p != null && p.name == Prefabs.Sign);
            if (sign == null)
            {
                Plugin.Log.LogError("Merchant prefabs: vanilla sign prefab unavailable");
                return;
            }

            foreach (string merchant in EconomyState.Types)
                RegisterStallPiece(__instance, sign, merchant);

            Signs.Register(__instance, sign);
        }

        /// <summary>
        /// Priority.Last makes this postfix run after other postfixes on the same Awake, and it is
        /// skipped while Plugin.Instance is null.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            if (Plugin.Instance != null)
                MerchantGeneration.RegisterLocations();
        }

        /// <summary>
        /// Returns early when a prefab of the stall's name is already in m_prefabs, so a later
        /// Awake does not create a duplicate clone.
        /// </summary>
        private static void RegisterStallPiece(ZNetScene scene, GameObject source,
            string merchant)
        {
            string name = Prefabs.Merchant(merchant, false);
            if (scene.m_prefabs.Any(p => p != null && p.name == name))
                return;

            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(name, source);
            if (clone == null)
            {
                Plugin.Log.LogError($"Unable to clone {name}");
                return;
            }

            // The clone stays inactive while its components are swapped, so components added below
            // do not run Awake until SetActive(true).
            clone.SetActive(false);

            Sign sign = clone.GetComponent<Sign>();
            if (sign != null)
                UnityEngine.Object.DestroyImmediate(sign);
            StripTerrainComponents(clone);

            Piece piece = clone.GetComponent<Piece>();
            // The stall must be a networked, buildable piece; a clone without a Piece or ZNetView
            // is destroyed rather than half-registered.
            if (piece == null || clone.GetComponent<ZNetView>() == null)
            {
                Plugin.Log.LogError($"{name} missing Piece or ZNetView");
                UnityEngine.Object.DestroyImmediate(clone);
                return;
            }

            // An empty requirement list makes the stall free to build.
            piece.m_resources = Array.Empty<Piece.Requirement>();
            ConfigurePiecePlacement(piece);
            MerchantWear.Strip(clone);
            // The terminals are added only after these loops, so only the sign's own colliders and
            // renderers are hidden and the terminals keep theirs.
            foreach (Collider c in clone.GetComponentsInChildren<Collider>(true))
                c.enabled = false;
            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
                r.enabled = false;

            // The trader terminal keeps full scale and is turned -90° about Y; the development
            // terminal below is turned -67.5° and scaled to 0.75.
            AddStallTerminal(clone.transform, source, merchant, false,
                new Vector3(4.482952f, 0.1999969f, 9.981354f),
                new Quaternion(0f, 0.7071068f, 0f, -0.7071068f), Vector3.one);
            AddStallTerminal(clone.transform, source, merchant, true,
                new Vector3(4.447853f, 0.2999973f, 3.935547f),
                new Quaternion(0f, 0.5555702f, 0f, -0.8314697f),
                new Vector3(0.75f, 0.75f, 0.75f));
            // MerchantStallController's MerchantId is what the location's IsAnchor check matches
            // against.
            clone.AddComponent<MerchantStallController>().MerchantId = merchant;

            clone.SetActive(true);
            // Runs after activation; it only fills m_icon when the cloned sign had none.
            SetFallbackIcon(scene, piece);

            PieceConfig config = new PieceConfig
            {
                Name = $"{merchant} Merchant", Description = "Complete merchant settlement at its current tier",
                PieceTable = Prefabs.Hammer, Category = "Misc", Icon = piece.m_icon
            };
            // The clone is passed with fixReference set to false, and a rejected piece is only
            // logged.
            if (!PieceManager.Instance.AddPiece(new CustomPiece(clone, fixReference: false, config)))
                Plugin.Log.LogError($"Failed to register {name} in Hammer");
        }

        /// <summary>
        /// Each terminal is a child copy of the sign. Removing its Sign, ZNetView and Piece keeps
        /// it from being a separate sign, networked object or buildable piece inside the stall.
        /// </summary>
        private static void AddStallTerminal(Transform root, GameObject source,
            string merchant, bool upgrade, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            GameObject terminal = UnityEngine.Object.Instantiate(source, root, false);
            terminal.name = merchant + (upgrade ? "_Development" : "_Trader");
            terminal.SetActive(false);
            terminal.transform.localPosition = position;
            terminal.transform.localRotation = rotation;
            terminal.transform.localScale = scale;
            Sign sign = terminal.GetComponent<Sign>();
            if (sign != null)
                UnityEngine.Object.DestroyImmediate(sign);
            MerchantWear.Strip(terminal);
            ZNetView view = terminal.GetComponent<ZNetView>();
            if (view != null)
                UnityEngine.Object.DestroyImmediate(view);
            Piece piece = terminal.GetComponent<Piece>();
            if (piece != null)
                UnityEngine.Object.DestroyImmediate(piece);
            StripTerrainComponents(terminal);
            // The interaction collider is set up before AddMerchantComponents, and the object is
            // activated only after both have run.
            ConfigureInteractionCollider(terminal, upgrade);
            AddMerchantComponents(terminal, merchant, upgrade);
            terminal.SetActive(true);
        }

        /// <summary>
        /// Leaves an existing icon untouched; otherwise it borrows the workbench's icon, and stays
        /// null if that prefab is absent.
        /// </summary>
        internal static void SetFallbackIcon(ZNetScene scene, Piece piece)
        {
            if (piece.m_icon == null)
            {
                GameObject workbench = scene.m_prefabs.FirstOrDefault(p =>
                    p != null && p.name == Prefabs.Workbench);
                if (workbench != null)
                    piece.m_icon = workbench.GetComponent<Piece>()?.m_icon;
            }
        }

        /// <summary>
        /// The text widget is disabled before the Sign component is destroyed.
        /// </summary>
        internal static void RemoveSign(GameObject prefab)
        {
            Sign sign = prefab.GetComponent<Sign>();
            if (sign == null) return;
            if (sign.m_textWidget != null)
                sign.m_textWidget.enabled = false;
            UnityEngine.Object.DestroyImmediate(sign);
        }

        /// <summary>
        /// With disableFirst set, each terrain modifier and op is disabled before it is destroyed;
        /// children and inactive objects are included.
        /// </summary>
        internal static void StripTerrainComponents(GameObject prefab, bool disableFirst = false)
        {
            foreach (TerrainModifier modifier in prefab.GetComponentsInChildren<TerrainModifier>(true))
            {
                if (disableFirst) modifier.enabled = false;
                UnityEngine.Object.DestroyImmediate(modifier);
            }
            foreach (TerrainOp op in prefab.GetComponentsInChildren<TerrainOp>(true))
            {
                if (disableFirst) op.enabled = false;
                UnityEngine.Object.DestroyImmediate(op);
            }
        }

        /// <summary>
        /// With clipEverything on and the ground flags off, the stall does not snap or restrict
        /// itself to terrain.
        /// </summary>
        internal static void ConfigurePiecePlacement(Piece piece)
        {
            piece.m_groundPiece = false;
            piece.m_groundOnly = false;
            piece.m_clipGround = false;
            piece.m_clipEverything = true;
            piece.m_allowAltGroundPlacement = false;
        }

        /// <summary>
        /// The visual controller and the interaction terminal get the same id and upgrade flag, so
        /// they describe the same terminal.
        /// </summary>
        private static void AddMerchantComponents(GameObject prefab, string merchant, bool upgrade)
        {
            MerchantVisualController visual = prefab.AddComponent<MerchantVisualController>();
            visual.MerchantId = merchant;
            visual.Upgrade = upgrade;
            MerchantTerminal terminal = prefab.AddComponent<MerchantTerminal>();
            terminal.MerchantId = merchant;
            terminal.Upgrade = upgrade;
        }

        /// <summary>
        /// Keeps exactly one enabled BoxCollider on the root and disables every other collider
        /// beneath it. Each box's centre height is half its height, so it rests on the pivot: for
        /// upgrade terminals, 1.6 tall centred at 0.8 spans 0 to 1.6.
        /// </summary>
        internal static void ConfigureInteractionCollider(GameObject prefab, bool upgrade)
        {
            BoxCollider collider = prefab.GetComponent<BoxCollider>();
            if (collider == null)
                collider = prefab.AddComponent<BoxCollider>();

            foreach (Collider existing in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (existing != null && existing != collider)
                    existing.enabled = false;
            }

            collider.center = upgrade
                ? new Vector3(0f, 0.8f, 0f)
                : new Vector3(0f, 1.05f, 0f);
            collider.size = upgrade
                ? new Vector3(3.2f, 1.6f, 2.2f)
                : new Vector3(1.2f, 2.1f, 1.2f);
            collider.isTrigger = false;
            collider.enabled = true;
        }
    }

    /// <summary>
    /// Registration can run from both the ZNetScene postfix and the Jotunn event, so each merchant
    /// is guarded by Generator.IsRegistered.
    /// </summary>
    internal static class MerchantGeneration
    {
        /// <summary>
        /// Throws when Jotunn's ZoneManager is missing; otherwise it subscribes RegisterLocations
        /// and adds the lookup console command.
        /// </summary>
        internal static void Initialize()
        {
            if (ZoneManager.Instance == null)
                throw new InvalidOperationException("Jotunn ZoneManager unavailable");
            ZoneManager.OnVanillaLocationsAvailable += RegisterLocations;
            new Terminal.ConsoleCommand("yamm_find_merchants",
                "List generated merchant coordinates in the local or hosted world.",
                FindMerchantLocations);
        }

        internal static void RegisterLocations()
        {
            // A failure or missing stall for one merchant is logged and the loop moves on to the
            // next.
            foreach (string merchant in EconomyState.Types)
            {
                string locationName = Prefabs.Location(merchant);
                if (MelteRo.Generator.IsRegistered(locationName)) continue;

                string stallName = Prefabs.Merchant(merchant, false);
                GameObject stall = PrefabManager.Instance.GetPrefab(stallName);
                if (stall == null)
                {
                    Plugin.Log.LogWarning($"Merchant location cannot register before its stall prefab: {stallName}");
                    continue;
                }

                try
                {
                    LocationConfig config = new LocationConfig
                    {
                        Biome = MerchantDefinitions.Biome(merchant),
                        Quantity = Tuning.Generation.Quantity,
                        MinDistance = Tuning.Generation.MinimumDistance,
                        MaxDistance = Tuning.Generation.MaximumDistance,
                        MinDistanceFromSimilar = Tuning.Generation.MinimumSpacing,
                        Group = Prefabs.MerchantGroup,
                        MaxTerrainDelta = Tuning.Generation.MaximumTerrainDelta,
                        MinAltitude = Tuning.Generation.MinimumAltitude,
                        RandomRotation = true, IconPlaced = true, IconAlways = false
                    };
                    // The protected radius grows by BlendPadding only when smoothing is on: with a
                    // PlatformRadius of 10 and BlendPadding of 4 it is 14, and without smoothing
                    // it stays 10.
                    float platformRadius = Tuning.Generation.PlatformRadius;
                    bool smoothTerrain = Tuning.Generation.SmoothTerrain;
                    float protectionRadius = platformRadius
                        + (smoothTerrain ? Tuning.Generation.BlendPadding : 0f);
                    config.ExteriorRadius = protectionRadius;

                    // IsAnchor picks out the stall object of this merchant inside the generated
                    // location.
                    Definition definition = new Definition(locationName, config)
                    {
                        PlatformRadius = platformRadius,
                        ProtectionRadius = protectionRadius,
                        VegetationRadius = platformRadius,
                        SmoothTerrain = smoothTerrain,
                        PrepareAsset = MerchantWear.Strip,
                        IsAnchor = obj => obj.GetComponent<MerchantStallController>()?.MerchantId == merchant
                    };
                    // The generator calls this factory with a container, and the stall is
                    // instantiated at the container's origin. A false return is logged as a
                    // rejection.
                    if (!MelteRo.Generator.Register(definition, container =>
                    {
                        GameObject instance = UnityEngine.Object.Instantiate(stall, container.transform, false);
                        instance.name = stallName;
                        instance.transform.localPosition = Vector3.zero;
                        instance.transform.localRotation = Quaternion.identity;
                        // Marks the stall's ZNetView persistent.
                        instance.GetComponent<ZNetView>().m_persistent = true;
                        MerchantWear.Strip(instance);
                        // SnapToGround components are removed so the stall stays at the container
                        // origin.
                        foreach (SnapToGround snap in instance.GetComponentsInChildren<SnapToGround>(true))
                            UnityEngine.Object.DestroyImmediate(snap);
                        instance.SetActive(true);
                    }))
                        Plugin.Log.LogError($"Merchant location registration rejected: {locationName}");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"Merchant location registration failed: {locationName}: {ex}");
                }
            }
        }

        /// <summary>
        /// Works only where ZNet reports the local instance as server, because it reads
        /// ZoneSystem's location list.
        /// </summary>
        private static void FindMerchantLocations(Terminal.ConsoleEventArgs args)
        {
            if (ZoneSystem.instance == null || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                args.Context.AddString("Merchant location lookup requires a locally hosted world.");
                return;
            }
            var locations = ZoneSystem.instance.GetLocationList();
            foreach (string merchant in EconomyState.Types)
            {
                string locationName = Prefabs.Location(merchant);
                bool found = false;
                // Prints one goto line for each placed instance, so a merchant placed several
                // times appears several times. The coordinates are x and z rounded to whole units.
                foreach (ZoneSystem.LocationInstance entry in locations)
                {
                    if (entry.m_location == null || entry.m_location.m_prefabName != locationName)
                        continue;
                    Vector3 position = entry.m_position;
                    args.Context.AddString($"{merchant} Merchant: goto {position.x:0} {position.z:0}");
                    found = true;
                }
                if (!found)
                    args.Context.AddString(merchant + " Merchant: Not found");
            }
        }

        /// <summary>
        /// Unsubscribes only the location event; the console command is left as is.
        /// </summary>
        internal static void Dispose()
        {
            ZoneManager.OnVanillaLocationsAvailable -= RegisterLocations;
        }
    }

    /// <summary>
    /// A hover and interact target on each stall terminal. Hover text shows "Trader" or
    /// "Development" from the Upgrade flag.
    /// </summary>
    public class MerchantTerminal : MonoBehaviour, Hoverable, Interactable
    {
        public string MerchantId;
        public bool Upgrade;

        public string GetHoverName() => MerchantId + (Upgrade ? " Development" : " Trader");
        public float GetHoverOffset() => 0f;
        public string GetHoverText() => GetHoverName() + "\n[<color=yellow><b>E</b></color>] to interact";

        /// <summary>
        /// Held presses and non-player characters are refused. A single press by a player passes
        /// the id, mode and this transform to Plugin.OpenInfo.
        /// </summary>
        public bool Interact(Humanoid character, bool hold, bool alt)
        {
            if (hold || !(character is Player)) return false;
            Plugin.OpenInfo(MerchantId, Upgrade, transform);
            return true;
        }

        /// <summary>
        /// Using an item on the terminal is always refused.
        /// </summary>
        public bool UseItem(Humanoid character, ItemDrop.ItemData item) => false;
    }

    /// <summary>
    /// Standalone interactable that opens the leaderboard. It has the same hold and player filter
    /// as MerchantTerminal and also refuses item use.
    /// </summary>
    public class LeaderboardTerminal : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverName() => "Economy Leaderboard";
        public float GetHoverOffset() => 0f;
        public string GetHoverText() => "Economy Leaderboard\n[<color=yellow><b>E</b></color>] to view";

        public bool Interact(Humanoid character, bool hold, bool alt)
        {
            if (hold || !(character is Player)) return false;
            Plugin.OpenLeaderboard(transform);
            return true;
        }

        public bool UseItem(Humanoid character, ItemDrop.ItemData item) => false;
    }
}
