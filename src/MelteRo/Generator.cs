/*
 * Keeps a per-world list of terrain sites for registered custom locations, flattens each smooth
 * site to a platform height with a per-direction blend ring, and steers where the game places
 * those locations. On the server, EnsureSites builds the list from the zone system's location
 * instances, saves it to a file under the config folder, and reuses saved entries so heights stay
 * the same across restarts. WriteTerrain and ReadTerrain carry the same encoding to other peers.
 * Harmony patches mark the list dirty, rebuild it before zones spawn, and apply it when heightmaps
 * rebuild. They also veto conflicting placement candidates and pin anchor objects to the chosen
 * point. Register must run for a location before the game generates or spawns it, since every
 * patch looks definitions up by prefab name.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SoftReferenceableAssets;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using System.Linq;
using UnityEngine;

namespace MelteRo
{
    public static class Generator
    {
        /// <summary>
        /// Written first in every encoded package and checked on decode, so a different value makes
        /// old files and packets fail to decode. The same constant is also passed to
        /// Heightmap.Poke.
        /// </summary>
        private const int TerrainFormat = 1;

        /// <summary>
        /// One instance of a registered location. Its identity is the definition name plus the
        /// exact X/Z of its center; Y holds the platform height. OuterRadius is the platform plus
        /// the widest blend width, so a 10 m platform with a 30 m maximum gives 40 m.
        /// </summary>
        private sealed class Site
        {
            internal string Name;
            internal Vector3 Center;
            internal float PlatformRadius;
            internal float ProtectionRadius;
            internal float VegetationRadius;
            internal BlendProfile BlendProfile;
            internal bool Smooth;
            internal float OuterRadius => this.PlatformRadius + (this.BlendProfile?.Maximum ?? 0f);
        }

        /// <summary>
        /// Shared by every patch below. After EnsureSites it is ordered by name, then center X,
        /// then center Z, so encoded output and blend application order are repeatable.
        /// </summary>
        private static readonly List<Site> Sites = new List<Site>();
        /// <summary>
        /// World UID the list and file path belong to; zero means none yet.
        /// </summary>
        private static long _siteWorld;
        private static bool _siteFileLoaded;
        /// <summary>
        /// Starts true so the first EnsureSites on a world always recollects, even after a
        /// successful file read.
        /// </summary>
        private static bool _sitesDirty = true;
        /// <summary>
        /// Reflected handle to the zone system's set of already generated zones, which Conflicts
        /// reads to avoid reshaping them.
        /// </summary>
        private static readonly FieldInfo GeneratedZones = AccessTools.Field(typeof(ZoneSystem), "m_generatedZones");

        /// <summary>
        /// Builds or loads the sites as soon as the server has loaded its world.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "ServerLoadWorld")]
        private static class LoadSites
        {
            [HarmonyPostfix]
            private static void Postfix() => EnsureSites();
        }

        /// <summary>
        /// Only locations with a registered definition mark the list stale; other locations leave
        /// it alone.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.RegisterLocation))]
        private static class DirtySites
        {
            [HarmonyPostfix]
            private static void Postfix(ZoneSystem.ZoneLocation location)
            {
                if (Find(location) != null)
                    _sitesDirty = true;
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.ClearNonPlacedLocations))]
        private static class ClearSites
        {
            [HarmonyPostfix]
            private static void Postfix() => _sitesDirty = true;
        }

        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.RemoveUnplacedLocations))]
        private static class RemovedSites
        {
            [HarmonyPostfix]
            private static void Postfix(ZoneSystem.ZoneLocation location)
            {
                if (Find(location) != null)
                    _sitesDirty = true;
            }
        }

        /// <summary>
        /// Brings the list up to date before a zone spawns, so Placement and PersistentBlend see
        /// every site inside that zone.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), "SpawnZone")]
        private static class PrepareSites
        {
            [HarmonyPrefix]
            private static void Prefix() => EnsureSites();
        }

        /// <summary>
        /// Forgets the current world completely, so the next world reads its own file instead of
        /// inheriting these sites.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), "OnDestroy")]
        private static class ResetSites
        {
            [HarmonyPrefix]
            private static void Prefix()
            {
                Sites.Clear();
                _siteWorld = 0L;
                _siteFileLoaded = false;
                _sitesDirty = true;
            }
        }

        /// <summary>
        /// Adds each site's ProtectionRadius circle to the game's no-build check. It only turns
        /// false into true and never overrides a no-build result the game already reported.
        /// </summary>
        [HarmonyPatch(typeof(Location), nameof(Location.IsInsideNoBuildLocation))]
        private static class Protection
        {
            [HarmonyPostfix]
            private static void Postfix(Vector3 point, ref bool __result)
            {
                if (!__result)
                    __result = Sites.Any(site => Inside(point, site.Center, site.ProtectionRadius));
            }
        }

        /// <summary>
        /// Exact X/Z equality with Y ignored, so a site still matches its instance after its height
        /// has been changed.
        /// </summary>
        private static bool SamePoint(Vector3 a, Vector3 b) => new Vector2(a.x, a.z).Equals(new Vector2(b.x, b.z));
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        /// <summary>
        /// Strict horizontal distance test on squares; a radius of zero never contains any point.
        /// </summary>
        private static bool Inside(Vector3 a, Vector3 b, float radius)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz < radius * radius;
        }

        private static Site FindSite(string name, Vector3 center) =>
            Sites.Find(s => s.Name == name && SamePoint(s.Center, center));

        /// <summary>
        /// One file per world UID, for example world_123.terrain inside a MelteRo folder under the
        /// config path.
        /// </summary>
        private static string SitePath => Path.Combine(Paths.ConfigPath, "MelteRo", "world_" + _siteWorld + ".terrain");

        private static void EnsureSites()
        {
            // Runs only on a server whose world, zone system and world generator exist; clients
            // keep whatever ReadTerrain gave them.
            if (ZNet.m_loadError || ZNet.instance == null || ZNet.World == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null || WorldGenerator.instance == null) return;
            long uid = ZNet.instance.GetWorldUID();
            // A different world UID, or no read yet, loads the saved file first. ReadSites always
            // sets the dirty flag, so a recollect follows.
            bool readFile = _siteWorld != uid || !_siteFileLoaded;
            if (readFile) ReadSites(uid);
            if (!_sitesDirty) return;

            _sitesDirty = false;
            Site[] previous = Sites.ToArray();
            var collected = CollectSites(previous);
            // Site has no equality override, so Contains compares references. Entries reused by
            // CollectSites keep their identity, so only new or vanished sites count as a change.
            bool changed = previous.Length != collected.Count || collected.Any(s => !previous.Contains(s));
            Sites.Clear();
            Sites.AddRange(collected.OrderBy(s => s.Name, StringComparer.Ordinal).ThenBy(s => s.Center.x).ThenBy(s => s.Center.z));
            if (!changed)
            {
                // Nothing new was found but the file was just loaded, so loaded heightmaps still
                // need rebuilding with the saved shapes.
                if (readFile) RefreshTerrain(Sites);
                return;
            }
            SaveSites();
            // Old and new sites are both refreshed, so heightmaps under a removed site lose its
            // flattening as well.
            RefreshTerrain(previous.Concat(Sites));
            TerrainChanged?.Invoke();
        }

        /// <summary>
        /// Produces one Site for each location instance that has a registered definition. A
        /// previous site with the same name and X/Z is reused unchanged, which keeps saved heights
        /// and profiles stable. An instance already placed without a saved record takes its height
        /// from the proxy object in the world. An unplaced smooth instance gets the midpoint of the
        /// terrain range, held at or above water level plus any positive minimum altitude.
        /// </summary>
        private static List<Site> CollectSites(Site[] previous)
        {
            var sites = new List<Site>();
            List<ZDO> proxies = null;
            foreach (ZoneSystem.LocationInstance instance in ZoneSystem.instance.GetLocationList())
            {
                Definition definition = Find(instance.m_location);
                if (definition == null)
                    continue;

                Vector3 center = instance.m_position;

                Site reusable = Array.Find(previous, s => s.Name == definition.Name && SamePoint(s.Center, center));
                if (reusable != null) { sites.Add(reusable); continue; }

                var terrain = new NaturalTerrain(WorldGenerator.instance);
                if (instance.m_placed)
                {
                    // Proxies are gathered once, and only if some placed instance actually needs
                    // one.
                    proxies ??= CollectProxies();
                    center = ResolveCenter(definition.Name, center, proxies);
                }
                else if (definition.SmoothTerrain)
                {
                    terrain.PlatformRange(center, definition.PlatformRadius, out float lowest, out float highest, float.PositiveInfinity, false);
                    // Example: water level 30, minimum altitude -5, terrain range 28..40 gives
                    // max(30 + 0, 34) = 34.
                    center.y = Mathf.Max(ZoneSystem.instance.m_waterLevel + Mathf.Max(0f, instance.m_location.m_minAltitude), (lowest + highest) * 0.5f);
                }

                var site = new Site
                {
                    Name = definition.Name,
                    Center = center,
                    PlatformRadius = definition.PlatformRadius,
                    ProtectionRadius = definition.ProtectionRadius,
                    VegetationRadius = definition.VegetationRadius,
                    Smooth = definition.SmoothTerrain
                };
                if (site.Smooth)
                {
                    // The profile is computed from the final center, including a center resolved
                    // from a proxy.
                    site.BlendProfile = BlendProfile.Calculate(center, site.PlatformRadius, TargetGradient, MaximumBlend, terrain);
                    ReportBlend(center, site.PlatformRadius, site.BlendProfile);
                }
                sites.Add(site);
            }
            return sites;
        }

        /// <summary>
        /// Pages through all proxy ZDOs with the iterative query, carrying the offset between calls
        /// until it reports finished.
        /// </summary>
        private static List<ZDO> CollectProxies()
        {
            var proxies = new List<ZDO>();
            int offset = 0;
            bool finished;
            do
            {
                finished = ZDOMan.instance.GetAllZDOsWithPrefabIterative(ZoneSystem.instance.m_locationProxyPrefab.name, proxies, ref offset);
            } while (!finished);
            return proxies;
        }

        private static Vector3 ResolveCenter(string name, Vector3 center, List<ZDO> proxies)
        {
            // Matches on the stable hash of the location name and the exact X/Z. If nothing
            // matches, the instance's own position is used and a warning is logged.
            ZDO proxy = proxies.Find(z => z.GetInt(ZDOVars.s_location, 0) == name.GetStableHashCode() && SamePoint(z.GetPosition(), center));
            if (proxy != null) return proxy.GetPosition();
            _log.LogWarning("Location proxy missing for terrain migration: " + name);
            return center;
        }

        /// <summary>
        /// Clears and rebinds the list to this world before reading. Decode builds its own list, so
        /// a corrupt or partial file adds no sites and the list stays empty.
        /// </summary>
        private static void ReadSites(long uid)
        {
            Sites.Clear();
            _siteWorld = uid;
            _siteFileLoaded = true;
            _sitesDirty = true;
            try { if (File.Exists(SitePath)) Sites.AddRange(Decode(new ZPackage(File.ReadAllBytes(SitePath)))); }
            catch (Exception ex) { _log.LogWarning("Could not read saved location terrain: " + ex.Message); }
        }

        /// <summary>
        /// Writes to a .tmp file flushed to disk, then swaps it in. An existing file is replaced
        /// and kept as .bak. Any failure is only logged, and the in-memory list stays as it is.
        /// </summary>
        private static void SaveSites()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SitePath));
                string temp = SitePath + ".tmp";
                var packet = new ZPackage();
                Encode(packet);
                using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] data = packet.GetArray();
                    stream.Write(data, 0, data.Length);
                    stream.Flush(true);
                }
                if (File.Exists(SitePath)) File.Replace(temp, SitePath, SitePath + ".bak");
                else File.Move(temp, SitePath);
            }
            catch (Exception ex) { _log.LogError("Could not save location terrain: " + ex.Message); }
        }

        /// <summary>
        /// Layout: format, site count, then for each site its name, center, platform, protection
        /// and vegetation radii, smooth flag, width count and widths. Sites without a profile write
        /// a count of zero.
        /// </summary>
        private static void Encode(ZPackage packet)
        {
            packet.Write(TerrainFormat);
            packet.Write(Sites.Count);
            foreach (Site site in Sites)
            {
                packet.Write(site.Name);
                packet.Write(site.Center);
                packet.Write(site.PlatformRadius);
                packet.Write(site.ProtectionRadius);
                packet.Write(site.VegetationRadius);
                packet.Write(site.Smooth);
                float[] widths = site.BlendProfile?.GetWidths() ?? Array.Empty<float>();
                packet.Write(widths.Length);
                foreach (float width in widths)
                    packet.Write(width);
            }
        }

        /// <summary>
        /// Reads the Encode layout and throws InvalidDataException on the first bad value. Names
        /// are limited to 200 characters, radii must be finite and non-negative, and smooth sites
        /// need a positive platform.
        /// </summary>
        private static List<Site> Decode(ZPackage packet)
        {
            if (packet.ReadInt() != TerrainFormat) throw new InvalidDataException("Unsupported location terrain format");
            int count = packet.ReadInt();
            if (count < 0) throw new InvalidDataException("Invalid location terrain count");
            var sites = new List<Site>();
            for (int i = 0; i < count; i++)
            {
                var site = new Site { Name = packet.ReadString(), Center = packet.ReadVector3(), PlatformRadius = packet.ReadSingle(), ProtectionRadius = packet.ReadSingle(), VegetationRadius = packet.ReadSingle(), Smooth = packet.ReadBool() };
                if (site.Name.Length > 200 || !Finite(site.Center.x) || !Finite(site.Center.y) || !Finite(site.Center.z) || !Finite(site.PlatformRadius) || site.PlatformRadius < 0 || !Finite(site.ProtectionRadius) || site.ProtectionRadius < 0 || !Finite(site.VegetationRadius) || site.VegetationRadius < 0 || site.Smooth && site.PlatformRadius <= 0)
                    throw new InvalidDataException("Invalid location terrain footprint");
                site.BlendProfile = DecodeProfile(packet, site.Smooth);
                sites.Add(site);
            }
            return sites;
        }

        private static BlendProfile DecodeProfile(ZPackage packet, bool smooth)
        {
            int count = packet.ReadInt();
            // Smooth sites need a direction count inside the BlendProfile limits; non-smooth sites
            // must have exactly zero.
            if (smooth ? count < BlendProfile.MinimumDirections || count > BlendProfile.MaximumDirections : count != 0) throw new InvalidDataException("Invalid blend profile length");
            if (!smooth) return null;
            float[] widths = new float[count];
            for (int i = 0; i < count; i++)
            {
                widths[i] = packet.ReadSingle();
                // Written as negated comparisons so NaN fails both tests and is rejected along
                // with values outside (0, 150.01].
                if (!(widths[i] > 0f) || !(widths[i] <= 150.01f))
                    throw new InvalidDataException("Invalid blend width");
            }
            return new BlendProfile(widths, 0);
        }

        /// <summary>
        /// On a server this first brings the sites up to date. Elsewhere EnsureSites returns early
        /// and the current list is encoded as it stands.
        /// </summary>
        public static void WriteTerrain(ZPackage packet)
        {
            EnsureSites();
            Encode(packet);
        }

        public static void ReadTerrain(ZPackage packet)
        {
            var decoded = Decode(packet);
            // Trailing bytes make the whole package invalid. Decode runs before Sites is touched,
            // so a rejected package leaves the current list in place.
            if (packet.GetPos() != packet.Size()) throw new InvalidDataException("Unexpected terrain data");
            Site[] before = Sites.ToArray();
            Sites.Clear();
            Sites.AddRange(decoded);
            // Refreshes heightmaps under both the replaced and the received sites. It does not
            // raise TerrainChanged or change the world binding.
            RefreshTerrain(before.Concat(Sites));
        }

        private static void RefreshTerrain(IEnumerable<Site> affected)
        {
            // Snapshot taken because callers pass lazy concatenations over Sites, which they may
            // change afterwards.
            Site[] sites = affected.ToArray();
            foreach (Heightmap map in Heightmap.GetAllHeightmaps().ToArray())
                if (map != null && sites.Any(site => Intersects(map, site)))
                    map.Poke(TerrainFormat, false);
        }

        /// <summary>
        /// Conservative square overlap on X and Z. Example: width 64 at scale 1 gives 32, so a site
        /// with a 40 m outer radius overlaps when both offsets are at most 72.
        /// </summary>
        private static bool Intersects(Heightmap map, Site site)
        {
            Vector3 center = map.transform.position;
            float radius = map.m_width * map.m_scale * 0.5f;
            return Mathf.Abs(center.x - site.Center.x) <= radius + site.OuterRadius && Mathf.Abs(center.z - site.Center.z) <= radius + site.OuterRadius;
        }

        /// <summary>
        /// Raised only on the server after a changed site list has been saved and refreshed.
        /// </summary>
        public static event Action TerrainChanged;

        /// <summary>
        /// Context of the SpawnLocation call in progress. Anchor reads it while objects spawned by
        /// that call wake up.
        /// </summary>
        private static PlacementContext _placement;

        private sealed class PlacementContext
        {
            internal readonly Definition Definition;
            internal readonly Vector3 Point;

            internal PlacementContext(Definition definition, Vector3 point)
            {
                Definition = definition;
                Point = point;
            }
        }

        /// <summary>
        /// Runs last among prefixes, so it sees any position another prefix has already set. The
        /// previous context is kept in __state so nested spawns restore it.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SpawnLocation))]
        private static class Placement
        {
            [HarmonyPrefix]
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(ZoneSystem.ZoneLocation location, ref Vector3 pos, ZoneSystem.SpawnMode mode, out PlacementContext __state)
            {
                __state = _placement;
                _placement = null;
                Definition definition = Find(location);
                if (definition == null)
                    return;

                // Load is paired with the Release in finally, so every early return below still
                // releases the asset.
                location.m_prefab.Load();
                try
                {
                    GameObject asset = location.m_prefab.Asset;
                    if (asset == null)
                        return;

                    definition.PrepareAsset?.Invoke(asset);
                    // Client spawns only get the asset preparation; height and anchor handling
                    // apply to other modes.
                    if (mode == ZoneSystem.SpawnMode.Client)
                        return;

                    // A smooth site pins the spawn height to its saved platform height. Otherwise
                    // anchored definitions use the ground under the point.
                    Site site = FindSite(definition.Name, pos);
                    if (site != null && site.Smooth)
                        pos.y = site.Center.y;
                    else if (definition.IsAnchor != null)
                        pos.y = Sample(pos);
                    SetPlacement(definition, pos, asset);
                }
                finally
                {
                    location.m_prefab.Release();
                }
            }

            /// <summary>
            /// Prefers a loaded, detailed heightmap and falls back to the generator's height when
            /// none covers the point or the value is not finite.
            /// </summary>
            private static float Sample(Vector3 point)
            {
                if (TryGround(point, out float height) && Finite(height))
                    return height;

                return WorldGenerator.instance.GetHeight(point);
            }

            /// <summary>
            /// Publishes the context, then resets the local transform of each ZNetView in the
            /// asset, inactive ones included, that the definition marks as an anchor.
            /// </summary>
            private static void SetPlacement(Definition definition, Vector3 point, GameObject asset)
            {
                _placement = new PlacementContext(definition, point);
                if (definition.IsAnchor == null)
                    return;

                foreach (ZNetView view in asset.GetComponentsInChildren<ZNetView>(true))
                {
                    if (!definition.IsAnchor(view.gameObject))
                        continue;

                    view.transform.localPosition = Vector3.zero;
                    view.transform.localRotation = Quaternion.identity;
                    view.transform.localScale = Vector3.one;
                    definition.PrepareAsset?.Invoke(view.gameObject);
                }
            }

            /// <summary>
            /// Runs even when SpawnLocation throws, restoring the outer context and passing the
            /// exception on unchanged.
            /// </summary>
            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception, PlacementContext __state) { _placement = __state; return __exception; }
        }

        /// <summary>
        /// While a spawn is in progress, an anchor object whose ZDO this peer owns is moved to the
        /// placement point, both in the scene and in its ZDO.
        /// </summary>
        [HarmonyPatch(typeof(ZNetView), "Awake")]
        private static class Anchor
        {
            [HarmonyPostfix]
            private static void Postfix(ZNetView __instance)
            {
                PlacementContext context = _placement;
                if (context == null || context.Definition.IsAnchor == null || !context.Definition.IsAnchor(__instance.gameObject))
                    return;

                ZDO zdo = __instance.GetZDO();
                if (zdo == null || !zdo.IsOwner())
                    return;

                __instance.transform.position = context.Point;
                zdo.SetPosition(context.Point);
            }
        }

        /// <summary>
        /// Stats of the generation pass whose enumerator is currently advancing. It is set only
        /// around each MoveNext, so other coroutines never see it.
        /// </summary>
        private static SelectionStats _selection;

        /// <summary>
        /// PreferDense selects the stricter terrain check. Managed is a snapshot of registered
        /// instances taken when the stats are created. DenseRejected counts candidates the dense
        /// check turned down.
        /// </summary>
        private sealed class SelectionStats
        {
            internal ZoneSystem.ZoneLocation Location;
            internal ZoneSystem System;
            internal bool PreferDense;
            internal float LargestRadius;
            internal System.Collections.Generic.HashSet<Vector2s> Generated;
            internal ZoneSystem.LocationInstance[] Managed;
            internal int DenseRejected;
        }

        /// <summary>
        /// Wraps the game's coroutine in a first dense pass and an optional normal fallback pass.
        /// _creatingFallback stops the fallback call from being wrapped again.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), "GenerateLocationsTimeSliced", new Type[] { typeof(ZoneSystem.ZoneLocation), typeof(Stopwatch), typeof(ZPackage) })]
        private static class Selection
        {
            private static bool _creatingFallback;

            [HarmonyPostfix]
            private static void Postfix(ZoneSystem __instance, ZoneSystem.ZoneLocation location, Stopwatch timeSliceStopwatch, ZPackage iterationsPkg, MethodBase __originalMethod, ref IEnumerator __result)
            {
                if (!_creatingFallback) __result = Scope(__instance, location, timeSliceStopwatch, iterationsPkg, __originalMethod, __result);
            }

            private static int CountLocations(ZoneSystem system, ZoneSystem.ZoneLocation location)
            {
                return system.GetLocationList().Count(instance => instance.m_location != null && instance.m_location.m_prefabName == location.m_prefabName);
            }

            // Sets _selection only while the source advances and restores the previous value even
            // if MoveNext throws, so interleaved passes keep their own stats.
            private static IEnumerable RunSelection(IEnumerator source, SelectionStats stats)
            {
                while (true)
                {
                    bool moved;
                    SelectionStats previous = _selection;
                    _selection = stats;
                    try { moved = source.MoveNext(); }
                    finally { _selection = previous; }
                    if (!moved) yield break;
                    yield return source.Current;
                }
            }

            private static IEnumerator Scope(ZoneSystem system, ZoneSystem.ZoneLocation location, Stopwatch stopwatch, ZPackage iterations, MethodBase method, IEnumerator source)
            {
                SelectionStats dense = CreateStats(system, location, true);
                try
                {
                    IEnumerator first = RunSelection(source, dense).GetEnumerator();
                    try { while (first.MoveNext()) yield return first.Current; }
                    finally { (first as IDisposable)?.Dispose(); }
                }
                finally { (source as IDisposable)?.Dispose(); }

                // The fallback is skipped for unregistered locations, when the quantity is already
                // met, for unique locations that have been placed, and when the dense pass
                // rejected nothing.
                if (Find(location) == null || CountLocations(system, location) >= location.m_quantity || location.m_unique && CountLocations(system, location) > 0 || dense.DenseRejected == 0)
                    yield break;

                // The first pass's iteration count is read from the start of the caller's package
                // before the fallback gets a package of its own.
                iterations.SetPos(0);
                int firstPassIterations = iterations.ReadInt();
                var fallbackIterations = new ZPackage();
                IEnumerator normalSource;
                try
                {
                    _creatingFallback = true;
                    normalSource = (IEnumerator)method.Invoke(system, new object[] { location, stopwatch, fallbackIterations });
                }
                finally { _creatingFallback = false; }

                try
                {
                    SelectionStats normal = CreateStats(system, location, false);
                    IEnumerator second = RunSelection(normalSource, normal).GetEnumerator();
                    try { while (second.MoveNext()) yield return second.Current; }
                    finally { (second as IDisposable)?.Dispose(); }
                }
                finally { (normalSource as IDisposable)?.Dispose(); }

                fallbackIterations.SetPos(0);
                iterations.SetPos(0);
                // The caller sees the total of both passes, for example 1200 + 800 = 2000, with
                // the package rewound for reading.
                iterations.Write(firstPassIterations + fallbackIterations.ReadInt());
                iterations.SetPos(0);
                if (CountLocations(system, location) < location.m_quantity)
                    _log.LogWarning("Location placement incomplete: " + location.m_prefabName);
            }
        }

        /// <summary>
        /// Larger of the game's exterior and interior radius. Registered locations also include the
        /// configured exterior radius and the platform radius.
        /// </summary>
        private static float Footprint(ZoneSystem.ZoneLocation location)
        {
            Definition definition = Find(location);
            float radius = Mathf.Max(location.m_exteriorRadius, location.m_interiorRadius);
            if (definition != null)
                return Mathf.Max(radius, definition.Config.ExteriorRadius, definition.PlatformRadius);

            return radius;
        }

        /// <summary>
        /// LargestRadius is the biggest footprint among all known locations, 25 when there are
        /// none. Generated is the zone system's own live set, not a copy.
        /// </summary>
        private static SelectionStats CreateStats(ZoneSystem system, ZoneSystem.ZoneLocation location, bool dense)
        {
            return new SelectionStats
            {
                System = system,
                Location = location,
                PreferDense = dense,
                LargestRadius = system.m_locations.Where(l => l != null).Select(Footprint).DefaultIfEmpty(25f).Max(),
                Generated = (HashSet<Vector2s>)GeneratedZones.GetValue(system),
                Managed = system.GetLocationList().Where(l => Find(l.m_location) != null).ToArray()
            };
        }

        /// <summary>
        /// An unregistered candidate conflicts only with registered instances whose footprints
        /// overlap it. A registered candidate scans every zone within its radius plus the largest
        /// footprint. It conflicts with any overlapping existing instance, and, when wider than its
        /// native radius, with any already generated zone its circle reaches.
        /// </summary>
        private static bool Conflicts(SelectionStats stats, Vector3 center, Definition definition)
        {
            float radius = Footprint(stats.Location);
            if (definition == null)
                return stats.Managed.Any(existing => Inside(center, existing.m_position, radius + Footprint(existing.m_location)));

            float reach = radius + stats.LargestRadius;
            Vector2s min = ZoneSystem.GetZone(center - new Vector3(reach, 0f, reach));
            Vector2s max = ZoneSystem.GetZone(center + new Vector3(reach, 0f, reach));
            for (int y = min.y; y <= max.y; y++)
            {
                for (int x = min.x; x <= max.x; x++)
                {
                    var zone = new Vector2s(x, y);
                    if (stats.System.m_locationInstances.TryGetValue(zone, out ZoneSystem.LocationInstance existing) && existing.m_location != null && Inside(center, existing.m_position, radius + Footprint(existing.m_location)))
                        return true;
                    if (radius > definition.NativeRadius && stats.Generated.Contains(zone) && IntersectsZone(center, radius, zone))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Distance from the circle's center to the nearest point of the zone square, clamped to
        /// zero inside it, then compared on squares.
        /// </summary>
        private static bool IntersectsZone(Vector3 center, float radius, Vector2s zone)
        {
            Vector3 zoneCenter = ZoneSystem.GetZonePos(zone);
            float dx = Mathf.Max(0f, Mathf.Abs(center.x - zoneCenter.x) - NaturalTerrain.ZoneHalfWidth);
            float dz = Mathf.Max(0f, Mathf.Abs(center.z - zoneCenter.z) - NaturalTerrain.ZoneHalfWidth);
            return dx * dx + dz * dz < radius * radius;
        }

        /// <summary>
        /// Adjusts candidate terrain checks only during a wrapped pass. The radius match on the
        /// exterior radius picks out the game's own check for this location.
        /// </summary>
        [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.GetTerrainDelta))]
        private static class Suitability
        {
            [HarmonyPostfix]
            private static void Postfix(WorldGenerator __instance, Vector3 center, float radius, ref float delta)
            {
                SelectionStats stats = _selection;
                if (stats == null || radius != stats.Location.m_exteriorRadius)
                    return;

                ZoneSystem.ZoneLocation location = stats.Location;
                Definition definition = Find(location);
                // Deltas the game will reject anyway are left alone.
                if (delta > location.m_maxTerrainDelta || delta < location.m_minTerrainDelta)
                    return;

                if (Conflicts(stats, center, definition))
                {
                    // Infinity puts the delta outside every allowed range, so the candidate is
                    // dropped.
                    delta = float.PositiveInfinity;
                    return;
                }
                if (definition == null || !stats.PreferDense || definition.PlatformRadius <= 0f)
                    return;

                // The dense check samples a wider circle, the platform plus the suitability
                // margin, for example 15 + 20 = 35 m.
                radius = definition.PlatformRadius + SuitabilityMargin;
                var terrain = new NaturalTerrain(__instance);
                if (!terrain.PlatformRange(center, radius, out float lowest, out float highest, location.m_maxTerrainDelta, true))
                {
                    // Each failure here counts toward the rejections that later unlock the normal
                    // fallback pass.
                    stats.DenseRejected++;
                    delta = highest - lowest;
                    return;
                }
                delta = Mathf.Max(delta, highest - lowest);
            }
        }

        /// <summary>
        /// True while PlaceVegetation runs. The previous value is kept so nested calls restore it
        /// correctly.
        /// </summary>
        private static bool _placingVegetation;

        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PlaceVegetation))]
        private static class VegetationScope
        {
            [HarmonyPrefix]
            private static void Prefix(out bool __state) { __state = _placingVegetation; _placingVegetation = true; }

            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception, bool __state) { _placingVegetation = __state; return __exception; }
        }

        [HarmonyPatch(typeof(ZoneSystem), "InsideClearArea")]
        private static class VegetationCheck
        {
            [HarmonyPostfix]
            private static void Postfix(Vector3 point, ref bool __result)
            {
                // Only adds clear area during vegetation placement and never clears a true result.
                if (__result || !_placingVegetation)
                    return;                

                __result = Sites.Any(site => Inside(point, site.Center, site.VegetationRadius));
            }
        }

        /// <summary>
        /// Before a heightmap applies its modifiers, flattening is written for every smooth site
        /// overlapping it, so each rebuild reapplies the sites.
        /// </summary>
        [HarmonyPatch(typeof(Heightmap), "ApplyModifiers")]
        private static class PersistentBlend
        {
            [HarmonyPrefix]
            private static void Prefix(Heightmap __instance)
            {
                foreach (Site site in Sites)
                    if (site.Smooth && Intersects(__instance, site))
                        Apply(__instance, site.Center, site.PlatformRadius, site.BlendProfile);
            }
        }

        private static ConfigEntry<float> _gradient;
        private static ConfigEntry<float> _maximumBlend;
        private static ConfigEntry<float> _suitabilityMargin;

        /// <summary>
        /// These defaults apply when Initialize never bound the settings.
        /// </summary>
        private static float TargetGradient => _gradient?.Value ?? 0.2f;
        private static float MaximumBlend => _maximumBlend?.Value ?? 150f;
        private static float SuitabilityMargin => _suitabilityMargin?.Value ?? 20f;

        public static void Initialize(ConfigFile config = null)
        {
            // Without a config file the settings stay unbound and the defaults above are used.
            if (config == null) return;
            _gradient = config.Bind("General", "TargetGradient", .2f, new ConfigDescription("Preferred rise per metre of adaptive terrain transition. Restart after changing; match server and clients.", new AcceptableValueRange<float>(.05f, 1f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            _maximumBlend = config.Bind("General", "MaximumBlendExtent", 150f, new ConfigDescription("Maximum terrain transition distance outside the platform.", new AcceptableValueRange<float>(5f, 150f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            _suitabilityMargin = config.Bind("General", "TerrainSuitabilityMargin", 20f, new ConfigDescription("Additional radius sampled when evaluating natural terrain suitability.", new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Keyed by location prefab name with ordinal comparison; Find looks locations up by their
        /// m_prefabName.
        /// </summary>
        private static readonly Dictionary<string, Definition> Definitions = new Dictionary<string, Definition>(StringComparer.Ordinal);
        private static readonly ManualLogSource _log = BepInEx.Logging.Logger.CreateLogSource("MelteRo");

        public static bool IsRegistered(string name) => Definitions.ContainsKey(name);

        private static Definition Find(ZoneSystem.ZoneLocation location)
        {
            if (location == null || location.m_prefabName == null)
                return null;

            return Definitions.TryGetValue(location.m_prefabName, out Definition definition) ? definition : null;
        }

        /// <summary>
        /// Validates the radii, then returns true for an already registered name without calling
        /// populate. The location's own exterior radius is set to NativeRadius only while the
        /// location is built, then restored for Footprint. The game's clear-area and no-build
        /// handling are switched off when this class supplies vegetation and protection circles.
        /// The definition is stored only if the location manager accepts the location.
        /// </summary>
        public static bool Register(Definition definition, Action<GameObject> populate)
        {
            if (!Finite(definition.PlatformRadius) || definition.PlatformRadius < 0 || !Finite(definition.ProtectionRadius) || definition.ProtectionRadius < 0 || !Finite(definition.VegetationRadius) || definition.VegetationRadius < 0)
                throw new ArgumentOutOfRangeException(nameof(definition), "Invalid location radius.");
            if (definition.SmoothTerrain && definition.PlatformRadius <= 0)
                throw new ArgumentException("Terrain smoothing requires a platform radius.");
            if (IsRegistered(definition.Name))
                return true;

            GameObject prefab = ZoneManager.Instance.CreateLocationContainer(definition.Name);
            populate(prefab);

            float saved = definition.Config.ExteriorRadius;
            definition.Config.ExteriorRadius = definition.NativeRadius;
            if (definition.VegetationRadius > 0)
                definition.Config.ClearArea = false;
            var location = new CustomLocation(prefab, false, definition.Config);
            definition.Config.ExteriorRadius = saved;
            if (definition.ProtectionRadius > 0)
                location.Location.m_noBuild = false;
            if (!ZoneManager.Instance.AddCustomLocation(location))
                return false;

            Definitions.Add(definition.Name, definition);
            return true;
        }

        /// <summary>
        /// Uses the first loaded, non-LOD heightmap that covers the point and returns a height;
        /// otherwise reports false with zero.
        /// </summary>
        public static bool TryGround(Vector3 point, out float height)
        {
            foreach (Heightmap heightmap in Heightmap.GetAllHeightmaps())
                if (heightmap != null && !heightmap.IsDistantLod && heightmap.IsPointInside(point, 0f) && heightmap.GetWorldHeight(point, out height))
                    return true;

            height = 0f;
            return false;
        }

        internal static void ReportBlend(Vector3 center, float radius, BlendProfile profile)
        {
            // Logs only when some directions of the profile could not reach the target gradient.
            if (profile.UnresolvedDirections > 0)
                _log.LogWarning($"Adaptive terrain at {center.x:0},{center.z:0}: {profile.UnresolvedDirections} directions could not meet the gradient within the safety limit (platform radius {radius:0.0}m).");
        }

        /// <summary>
        /// Grid vertices within the platform radius get the platform height, which is made relative
        /// to the heightmap's origin. Vertices in the blend ring are interpolated toward the
        /// existing height using the width for their direction. Vertices beyond that direction's
        /// width, or outside the outer radius, are left untouched.
        /// </summary>
        private static void Apply(Heightmap map, Vector3 center, float inner, BlendProfile profile)
        {
            Vector3 mapCenter = map.transform.position;
            float outer = inner + (profile?.Maximum ?? 0f);
            float scale = map.m_scale;
            int width = map.m_width;
            float half = width * scale * .5f;
            float x0 = mapCenter.x - half, z0 = mapCenter.z - half, targetY = center.y - mapCenter.y;
            // Index ranges are clamped to 0..width inclusive, matching width + 1 vertices per
            // side.
            int minX = Mathf.Max(0, Mathf.CeilToInt((center.x - outer - x0) / scale));
            int maxX = Mathf.Min(width, Mathf.FloorToInt((center.x + outer - x0) / scale));
            int minY = Mathf.Max(0, Mathf.CeilToInt((center.z - outer - z0) / scale));
            int maxY = Mathf.Min(width, Mathf.FloorToInt((center.z + outer - z0) / scale));
            for (int y = minY; y <= maxY; y++)
            {
                float dz = z0 + y * scale - center.z;
                for (int x = minX; x <= maxX; x++)
                {
                    float dx = x0 + x * scale - center.x, distance = Mathf.Sqrt(dx * dx + dz * dz);
                    if (distance > outer) continue;
                    if (distance <= inner) map.SetHeight(x, y, targetY);
                    else if (profile != null)
                    {
                        float blendWidth = profile.Width(dx, dz); if (distance >= inner + blendWidth) continue;
                        // Example: platform 10 m, blend width 20 m, distance 20 m gives a
                        // normalized distance of 0.5. A weight of 0 keeps the platform height, and
                        // a weight of 1 keeps the current height.
                        float weight = BlendProfile.Weight((distance - inner) / blendWidth);
                        float blended = Mathf.Lerp(targetY, map.GetHeight(x, y), weight);
                        map.SetHeight(x, y, blended);
                    }
                }
            }
        }
    }
}
