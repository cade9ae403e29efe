/*
 * Keeps a lookup of ZDO ids for the mailbox prefab and for each merchant prefab, keyed by stable
 * prefab hash, so range checks don't scan every world object. EnsureIndex fills it by reading
 * ZDOMan's private object dictionary through reflection when the manager instance changes, or on a
 * forced refresh at most once per two seconds. Between rebuilds, Harmony patches add ZDOs when
 * their prefab is set or they are deserialized, drop them before destruction, and clear everything
 * on world load. The searches prune stale ids before measuring. CheckAccess chains state, tier,
 * mailbox-range and nearest-merchant checks, and QuotePostage converts the mailbox-to-merchant
 * ground distance into coins.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BeltaRa;

internal static class MailLocations
{
    /// <summary>
    /// If the field can't be found this is null, and EnsureIndex takes its logged failure path
    /// instead of throwing.
    /// </summary>
    private static readonly FieldInfo Objects = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
    /// <summary>
    /// Its keys are fixed here and never removed; Track ignores any prefab hash that is not a key.
    /// </summary>
    private static readonly Dictionary<int, HashSet<ZDOID>> Index = CreateIndex();
    /// <summary>
    /// The ZDOMan the sets were built from; null means no usable index, and the patches only track
    /// while this equals the live instance.
    /// </summary>
    private static ZDOMan _manager;
    /// <summary>
    /// Keeps the lookup failure to one error log per process.
    /// </summary>
    private static bool _warned;
    private static readonly int MailboxHash = MailboxUnlock.PrefabName.GetStableHashCode();
    private const float IndexRefreshSeconds = 2f;
    /// <summary>
    /// Unscaled time before which a forced refresh of the same manager is refused.
    /// </summary>
    private static float _nextRefresh;

    private static Dictionary<int, HashSet<ZDOID>> CreateIndex()
    {
        var index = new Dictionary<int, HashSet<ZDOID>> { { MailboxUnlock.PrefabName.GetStableHashCode(), new HashSet<ZDOID>() } };
        foreach (string type in EconomyState.Types) index.Add(Prefabs.Merchant(type, false).GetStableHashCode(), new HashSet<ZDOID>());
        return index;
    }

    /// <summary>
    /// Empties the sets but keeps their keys, so Track and Search still find every prefab entry.
    /// </summary>
    private static void Clear()
    {
        _manager = null;
        _nextRefresh = 0;
        foreach (var ids in Index.Values) ids.Clear();
    }

    /// <summary>
    /// A new or cleared manager always rebuilds. The same manager without refresh returns true at
    /// once. With refresh, a build at 9.0 sets the limit to 11.0, so a refresh at 10.0 returns
    /// false and the caller skips its retry, while one at 11.5 rebuilds.
    /// </summary>
    private static bool EnsureIndex(bool refresh = false)
    {
        var manager = ZDOMan.instance;
        if (manager == null) return false;
        if (ReferenceEquals(_manager, manager) && !refresh) return true;
        if (ReferenceEquals(_manager, manager) && Time.unscaledTime < _nextRefresh) return false;
        // Clearing first leaves _manager null if reflection fails, so the patches stop tracking
        // and the next call tries again.
        Clear();

        if (!(Objects?.GetValue(manager) is IDictionary<ZDOID, ZDO> objects))
        {
            if (!_warned)
            {
                _warned = true;
                Plugin.Log.LogError("Merchant and mailbox ZDO index unavailable; remote merchant interactions disabled.");
            }
            return false;
        }

        _manager = manager;
        _nextRefresh = Time.unscaledTime + IndexRefreshSeconds;
        foreach (var zdo in objects.Values) Track(zdo);
        return true;
    }

    private static void Track(ZDO zdo)
    {
        // HashSet ignores repeats, so the same ZDO reported by both patches is stored once.
        if (zdo == null || !zdo.IsValid() || !Index.TryGetValue(zdo.GetPrefab(), out var ids)) return;
        ids.Add(zdo.m_uid);
    }

    /// <summary>
    /// Only tracks when built from the live manager, so no old world's index keeps growing. A ZDO
    /// switched to another prefab stays in its old set until Search prunes it.
    /// </summary>
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.SetPrefab))]
    private static class Prefab
    {
        [HarmonyPostfix]
        private static void Postfix(ZDO __instance)
        {
            if (_manager != null && ReferenceEquals(_manager, ZDOMan.instance)) Track(__instance);
        }
    }

    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
    private static class Incoming
    {
        [HarmonyPostfix]
        private static void Postfix(ZDO __instance)
        {
            if (_manager != null && ReferenceEquals(_manager, ZDOMan.instance)) Track(__instance);
        }
    }

    /// <summary>
    /// Clearing nulls _manager, so the next lookup rebuilds from the loaded objects.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.Load))]
    private static class Loading
    {
        [HarmonyPrefix]
        private static void Prefix() => Clear();
    }

    /// <summary>
    /// As a prefix, GetZDO can still find the object and its prefab picks the set; ids missed here
    /// are dropped later by pruning.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
    private static class Removed
    {
        [HarmonyPrefix]
        private static void Prefix(ZDOMan __instance, ZDOID uid)
        {
            if (!ReferenceEquals(_manager, __instance)) return;
            var zdo = __instance.GetZDO(uid);
            if (zdo != null && Index.TryGetValue(zdo.GetPrefab(), out var ids)) ids.Remove(uid);
        }
    }

    /// <summary>
    /// Pruning first lets the loop use each ZDO without null checks. Distances are squared; best
    /// enters as the limit, and &lt;= lets a later tie replace the result.
    /// </summary>
    private static void Search(int hash, Vector3 origin, ref Vector3 result, ref float best, ref bool found)
    {
        if (!Index.TryGetValue(hash, out var ids)) return;
        ids.RemoveWhere(id =>
        {
            var zdo = _manager.GetZDO(id);
            return zdo == null || !zdo.IsValid() || zdo.GetPrefab() != hash;
        });
        foreach (var id in ids)
        {
            var zdo = _manager.GetZDO(id);
            Vector3 candidate = zdo.GetPosition(); float distance = (candidate - origin).sqrMagnitude;
            if (distance <= best) { result = candidate; best = distance; found = true; }
        }
    }

    internal static bool NearMailbox(Vector3 position, out Vector3 mailbox)
    {
        mailbox = Vector3.zero;
        if (!EnsureIndex()) return false;
        // Starting at the interaction range means only a mailbox inside it can be found.
        float bestDistanceSquared = MerchantAccess.InteractionRangeSquared; bool found = false;
        Search(MailboxHash, position, ref mailbox, ref bestDistanceSquared, ref found);
        // The forced rebuild is rate-limited, so a miss only retries when the two seconds have
        // passed.
        if (!found && EnsureIndex(true)) Search(MailboxHash, position, ref mailbox, ref bestDistanceSquared, ref found);
        return found;
    }

    internal static bool NearestMerchant(string merchant, Vector3 position, out Vector3 target)
    {
        target = Vector3.zero; if (!EnsureIndex()) return false;
        // No range limit: any indexed merchant of this type qualifies, and if none, best stays
        // infinite so any placed location wins.
        float best = float.PositiveInfinity; bool found = false;
        SearchMerchant(merchant, position, ref target, ref best, ref found);
        if (!found && EnsureIndex(true)) SearchMerchant(merchant, position, ref target, ref best, ref found);
        if (found) return true;
        // Only the server reads the zone location list as a fallback.
        if (ZoneSystem.instance == null || ZNet.instance == null || !ZNet.instance.IsServer()) return false;

        string location = Prefabs.Location(merchant); // Persists across restarts before the ZDO becomes active.
        foreach (var entry in ZoneSystem.instance.GetLocationList())
        {
            if (!entry.m_placed || entry.m_location == null || entry.m_location.m_prefabName != location) continue;
            float distance = (entry.m_position - position).sqrMagnitude;
            if (distance > best) continue;
            target = entry.m_position; best = distance; found = true;
        }
        return found;
    }

    private static void SearchMerchant(string merchant, Vector3 position, ref Vector3 target, ref float best, ref bool found)
        => Search(Prefabs.Merchant(merchant, false).GetStableHashCode(), position, ref target, ref best, ref found);

    internal static bool NearMerchantTerminal(string merchant, Vector3 position, bool development)
    {
        // Unlike the other lookups this does no forced-refresh retry.
        if (!MerchantIdentity.TryParse(merchant, out _) || !EnsureIndex()) return false;
        int hash = Prefabs.Merchant(merchant, false).GetStableHashCode();
        return NearStall(merchant, hash, position, development);
    }

    /// <summary>
    /// Takes the first stall ZDO inside the site range whose terminal is near. A loaded stall
    /// decides for itself; otherwise the terminal is placed from the saved layout.
    /// </summary>
    private static bool NearStall(string merchant, int hash, Vector3 position, bool development)
    {
        if (!Index.TryGetValue(hash, out var ids)) return false;
        ids.RemoveWhere(id =>
        {
            var zdo = _manager.GetZDO(id);
            return zdo == null || !zdo.IsValid() || zdo.GetPrefab() != hash;
        });
        foreach (var id in ids)
        {
            var zdo = _manager.GetZDO(id);
            if ((zdo.GetPosition() - position).sqrMagnitude > MerchantAccess.SiteRangeSquared) continue;
            // FindInstance yields null while the chunk isn't instantiated, which sends the check
            // to the layout path.
            var prefab = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(zdo);
            var stall = prefab == null ? null : prefab.GetComponent<MerchantStallController>();
            if (stall != null && stall.HasLoadedStructure)
            {
                // A loaded stall that says no is skipped without trying the layout path.
                if (!stall.NearTerminal(position, development)) continue;
                return true;
            }

            // Persistent locations can be indexed before the chunk is loaded; there
            // are no renderers to measure against until Valheim instantiates the prefab.
            if (Plugin.State == null || !TerminalLayout.TryPosition(Plugin.State.FindMerchant(merchant), development, out var local)) continue;
            // Example: ZDO at (100,0,50) turned 90° about Y with local offset (0,0,2) gives a
            // terminal at (102,0,50).
            Vector3 terminal = zdo.GetPosition() + zdo.GetRotation() * local;
            if (MerchantAccess.NearUnloadedTerminal(position, terminal)) return true;
        }
        return false;
    }

    internal static bool TryPeerPosition(ZNetPeer peer, out Vector3 position)
    {
        position = Vector3.zero;
        // False until the peer has a character ZDO.
        if (peer == null || ZDOMan.instance == null || peer.m_characterID.IsNone()) return false;
        var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
        if (zdo == null) return false;
        position = zdo.GetPosition();
        return true;
    }

    internal static string QuotePostage(EconomyState state, string merchant, Vector3 position,
        int minimumPostage, int postagePerKm, out float km, out int coins, bool restrictionsRemoved = false)
    {
        // Both stay zero whenever an error text is returned.
        km = 0; coins = 0;
        var error = CheckAccess(state, merchant, position, out var mailbox, out var target, restrictionsRemoved);
        if (error != null) return error;

        // Valheim's world plane is X/Z; Y is altitude, not distance between two locations.
        Vector3 delta = mailbox - target;
        // Example: a delta of x=3000, z=4000 is 5 km; at 12 per km that is 60 coins, above a 50
        // minimum.
        km = new Vector2(delta.x, delta.z).magnitude / 1000f;
        // Rounds up before the minimum: 0.5 km at 12 per km gives 6, raised to 50.
        coins = Math.Max(minimumPostage, Mathf.CeilToInt(km * postagePerKm));
        return null;
    }

    /// <summary>
    /// Returns the first failing check's message or null. The target merchant is the one nearest
    /// the mailbox, not the player; restrictionsRemoved skips only the tier check.
    /// </summary>
    internal static string CheckAccess(EconomyState state, string merchant, Vector3 position,
        out Vector3 mailbox, out Vector3 target, bool restrictionsRemoved = false)
    {
        mailbox = target = Vector3.zero;
        if (state == null) return "World economy is still loading; retrying.";
        if (!Array.Exists(EconomyState.Types, t => t == merchant)) return "Unknown merchant.";
        if (!restrictionsRemoved && !Tuning.Progression.HasRemoteTrading(state.Tier(merchant))) return "This merchant has not unlocked Mail Orders.";
        if (!EnsureIndex()) return "Merchant and mailbox location lookup unavailable. Check the host log.";
        if (!NearMailbox(position, out mailbox)) return "Move closer to the mailbox. If already beside it, the host cannot find its location.";
        if (!NearestMerchant(merchant, mailbox, out target)) return "No placed merchant of this type was found by the host.";
        return null;
    }

    internal static string CheckAccess(EconomyState state, string merchant, ZNetPeer peer, bool restrictionsRemoved = false)
        => TryPeerPosition(peer, out var position)
            ? CheckAccess(state, merchant, position, out _, out _, restrictionsRemoved)
            : "Economy: waiting for player character initialization.";
}
