/*
 * Keeps the networked child objects of one stall in step with a list of desired parts, and cleans
 * them up when the stall goes away. The stall's ZDO holds a random identity, a sector search range
 * and the last applied stamp, and each child ZDO carries that identity and a record key. Reconcile
 * matches existing children to desired parts by record, prefab and position, retires the
 * leftovers, creates ZDOs for the rest and then stores the stamp. Retired children are never
 * instantiated, and managed objects take their scale from their ZDO when their view wakes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BeltaRa
{
    // Managed visual parts and their invisible functions share
    // one network identity, component-grid range, and applied-stamp guard.
    internal static class StallInteractables
    {
        /// <summary>
        /// Identity, Range and Applied are stored on the stall's ZDO; Parent, Record and Retired
        /// are stored on each child ZDO.
        /// </summary>
        private const string Parent = "yamm_stall_parent";
        private const string Identity = "yamm_stall_function_id";
        private const string Range = "yamm_stall_function_range";
        private const string Retired = "yamm_stall_function_retired";
        private const string Record = "yamm_stall_blueprint_record";
        private const string Applied = "yamm_stall_applied_blueprint";

        private static bool Has<T>(GameObject source) where T : Component { return source.GetComponentInChildren<T>(true) != null; }

        /// <summary>
        /// A ZDO is managed when it carries a non-empty parent identity; null counts as unmanaged.
        /// </summary>
        internal static bool IsManaged(ZDO zdo) { return zdo != null && !string.IsNullOrEmpty(zdo.GetString(Parent)); }

        internal static bool IsManaged(Component component)
        {
            ZNetView view = component.GetComponentInParent<ZNetView>();
            return view != null && IsManaged(view.GetZDO());
        }

        private static List<ZDO> Children(ZDO parent, string identity)
        {
            var result = new List<ZDO>();
            // The stored range, at least 1, sets how far around the parent's sector ZDOMan is
            // searched, and the result is then filtered to children tagged with this identity.
            int range = Mathf.Max(1, parent.GetInt(Range));
            ZDOMan.instance.FindSectorObjects(parent.GetSector(), new SimulationDistance(range, 0, true), result, null);
            result.RemoveAll(child => child == null || child.GetString(Parent) != identity);
            return result;
        }

        internal sealed class Part
        {
            internal GameObject Prefab;
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal Vector3 Scale;
            internal string Record;
            internal BlueprintData Data;
        }

        internal static void Reconcile(ZNetView view, List<Part> desired, string stamp)
        {
            // Only the owner acts, and a stamp equal to the one already applied makes the call
            // return at once.
            if (view == null || !view.IsValid() || !view.IsOwner() || ZDOMan.instance == null || string.IsNullOrEmpty(stamp)) return;
            ZDO parent = view.GetZDO();
            if (parent.GetString(Applied) == stamp) return;
            string identity = parent.GetString(Identity);
            if (string.IsNullOrEmpty(identity))
            {
                // The identity is created on first use and then kept, so children stay linked
                // across later passes.
                identity = System.Guid.NewGuid().ToString("N");
                parent.Set(Identity, identity);
            }
            int range = Mathf.Max(1, parent.GetInt(Range));
            foreach (Part part in desired)
            {
                Vector3 delta = part.Position - parent.GetPosition();
                // The range only grows: it is the farthest horizontal offset in 64-unit steps,
                // rounded up, plus one. A part 130 units east and 10 south gives ceil(130/64) + 1
                // = 4.
                range = Mathf.Max(range, Mathf.CeilToInt(Mathf.Max(Mathf.Abs(delta.x), Mathf.Abs(delta.z)) / 64f) + 1);
            }
            parent.Set(Range, range);
            var existing = Children(parent, identity);
            // Live children are queued per record key. Children with no record, or already
            // retired, are left out and so get retired below.
            var recorded = new Dictionary<string, Queue<ZDO>>(StringComparer.Ordinal);
            var reusable = new HashSet<ZDO>();
            foreach (ZDO child in existing)
            {
                string record = child.GetString(Record);
                if (string.IsNullOrEmpty(record) || child.GetBool(Retired)) continue;
                if (!recorded.TryGetValue(record, out Queue<ZDO> queue)) recorded[record] = queue = new Queue<ZDO>();
                queue.Enqueue(child);
            }
            var missing = new List<Part>();
            foreach (Part part in desired)
            {
                int prefab = part.Prefab.name.GetStableHashCode();
                if (recorded.TryGetValue(part.Record, out Queue<ZDO> queue))
                {
                    ZDO match = null;
                    while (queue.Count > 0)
                    {
                        ZDO candidate = queue.Dequeue();
                        // Candidates with another prefab, or more than 0.1 units away, are dropped
                        // from the queue. Each child can match at most one part, and unmatched
                        // children end up retired.
                        if (candidate.GetPrefab() != prefab || (candidate.GetPosition() - part.Position).sqrMagnitude > 0.01f) continue;
                        match = candidate;
                        break;
                    }
                    if (match != null) { reusable.Add(match); continue; }
                }
                missing.Add(part);
            }
            bool complete = true;
            // If any child cannot be retired yet, the method stops before creating parts or
            // writing the stamp, so a later call repeats the whole pass.
            foreach (ZDO child in existing) if (!reusable.Contains(child) && !Retire(child, true)) complete = false;
            if (!complete) return;
            foreach (Part part in missing)
            {
                int prefab = part.Prefab.name.GetStableHashCode();
                ZNetView prototype = part.Prefab.GetComponent<ZNetView>();
                // New children are written directly as persistent ZDOs, copying the prefab's
                // network type and distant flag and tagged with the identity and record key.
                ZDO zdo = ZDOMan.instance.CreateNewZDO(part.Position, prefab);
                zdo.Persistent = true;
                zdo.SetType(prototype.m_type);
                zdo.SetDistant(prototype.m_distant);
                zdo.SetPrefab(prefab);
                zdo.SetRotation(part.Rotation);
                part.Data.Apply(zdo);
                zdo.Set(ZDOVars.s_scaleHash, part.Scale);
                zdo.Set(Parent, identity);
                zdo.Set(Record, part.Record);
            }
            // Written last, so a pass that stopped early never looks complete.
            parent.Set(Applied, stamp);
        }

        [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
        private static class SkipRetired
        {
            [HarmonyPrefix]
            private static bool Prefix(ZDO zdo) => !IsManaged(zdo) || !zdo.GetBool(Retired);
        }

        [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
        private static class Cleanup
        {
            [HarmonyPrefix]
            private static void Prefix(ZDOMan __instance, ZDOID uid)
            {
                // Runs only on the server. As a prefix it can still read the destroyed ZDO's
                // identity, and its children are retired without recovering machine contents.
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null) return;
                ZDO parent = __instance.GetZDO(uid);
                if (parent == null) return;
                string identity = parent.GetString(Identity);
                if (string.IsNullOrEmpty(identity)) return;
                foreach (ZDO child in Children(parent, identity)) Retire(child, false);
            }
        }

        /// <summary>
        /// Returns false only in recovery mode, for a smelting, cooking or fermenting machine that
        /// is not loaded and not yet retired, because its contents can only be dropped from a live
        /// object. Otherwise it takes ownership, flags the child retired, and destroys the loaded
        /// instance or, if there is none, the bare ZDO.
        /// </summary>
        private static bool Retire(ZDO child, bool recover)
        {
            GameObject instance = ZNetScene.instance.FindInstance(child.m_uid);
            GameObject prototype = ZNetScene.instance.GetPrefab(child.GetPrefab());
            bool machine = prototype != null && (Has<Smelter>(prototype) || Has<CookingStation>(prototype) || Has<Fermenter>(prototype));
            if (recover && machine && instance == null && !child.GetBool(Retired)) return false;
            child.SetOwner(ZDOMan.GetSessionID());
            if (recover && machine && !child.GetBool(Retired))
            {
                child.Set(Retired, true);
                foreach (MonoBehaviour component in instance.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (!(component is Smelter || component is CookingStation || component is Fermenter)) continue;
                    // DropAllItems is looked up by reflection on each machine component; a failure
                    // is logged and retirement still goes ahead.
                    try { AccessTools.Method(component.GetType(), "DropAllItems", Type.EmptyTypes)?.Invoke(component, null); }
                    catch (Exception ex) { Plugin.Log.LogWarning($"Stall machine contents could not be fully returned: {ex.Message}"); }
                }
            }
            child.Set(Retired, true);
            if (instance != null) ZNetScene.instance.Destroy(instance);
            else ZDOMan.instance.DestroyZDO(child);
            return true;
        }

        [HarmonyPatch(typeof(ZNetView), "Awake")]
        private static class Scale
        {
            [HarmonyPostfix]
            private static void Postfix(ZNetView __instance)
            {
                ZDO zdo = __instance.GetZDO();
                // The stored scale replaces the prefab's; when none is stored, the current local
                // scale is kept.
                if (IsManaged(zdo)) __instance.transform.localScale = zdo.GetVec3(ZDOVars.s_scaleHash, __instance.transform.localScale);
            }
        }
    }
}
