/*
 * Rebuilds the mailbox visuals on root from a blueprint file in the assets folder beside the
 * plugin assembly. All blueprint prefabs are checked against the scene before anything is
 * destroyed; then root's children, renderers, LOD groups and colliders are removed and each piece
 * is instantiated under a MailboxModel child with its scripts and rigidbodies stripped. Piece
 * renderers are collected into per-level lists shaped like the workbench LOD group, a MuninPerch
 * marker is placed at the roof ridge height, and one combined LOD group is added. Any missing file
 * or thrown error is logged and returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BeltaRa;

internal static class MailboxModel
{
    internal static bool Build(ZNetScene scene, GameObject root)
    {
        string blueprint = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "assets", "Mailbox.blueprint");
        if (!File.Exists(blueprint))
        {
            Plugin.Log.LogError("Mailbox blueprint not found: " + blueprint);
            return false;
        }

        try
        {
            var pieces = StallBlueprints.Parse(blueprint);
            // Keeps the first prefab of each name, with ordinal matching.
            var prefabs = scene.m_prefabs.Where(p => p != null).GroupBy(p => p.name).Select(g => g.First()).ToDictionary(p => p.name, StringComparer.Ordinal);
            // Failing here leaves root untouched, because removal starts after this check.
            foreach (string name in pieces.Select(p => p.Prefab).Distinct())
            {
                if(!prefabs.ContainsKey(name)) throw new InvalidOperationException("Missing mailbox building prefab: " + name);
            }

            // Backwards because DestroyImmediate shrinks childCount at once.
            for(int i = root.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(root.transform.GetChild(i).gameObject);
            foreach(var renderer in root.GetComponents<Renderer>()) UnityEngine.Object.DestroyImmediate(renderer);
            foreach(var lod in root.GetComponents<LODGroup>()) UnityEngine.Object.DestroyImmediate(lod);
            foreach(var collider in root.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(collider);
            GameObject model = new GameObject("MailboxModel");
            model.transform.SetParent(root.transform, false);
            // The workbench group supplies level count, transition heights and fade settings;
            // without it one level holds the full-detail meshes.
            LODGroup source = prefabs.TryGetValue(Prefabs.Workbench, out var workbench) ? workbench.GetComponentInChildren<LODGroup>(true) : null;
            LOD[] sourceLevels = source != null ? source.GetLODs() : Array.Empty<LOD>();
            // At least one list, so levels[0] always exists for the ridge search.
            var levels = new List<Renderer>[Math.Max(1, sourceLevels.Length)];
            for(int i = 0; i < levels.Length; i++) levels[i] = new List<Renderer>();
            float roofRidge = float.NegativeInfinity;

            foreach (var piece in pieces)
            {
                GameObject part = UnityEngine.Object.Instantiate(prefabs[piece.Prefab], model.transform, false);
                part.name = piece.Prefab;
                part.transform.localPosition = piece.Position; part.transform.localRotation = piece.Rotation; part.transform.localScale = piece.Scale;
                // Removes scripts and rigidbodies so the copies neither run game logic nor
                // simulate physics.
                foreach(var behaviour in part.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(behaviour);
                foreach(var body in part.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(body);
                LODGroup[] lodGroups = part.GetComponentsInChildren<LODGroup>(true);
                var lodRenderers = new HashSet<Renderer>();
                foreach(var lodGroup in lodGroups)
                {
                    // Remembers every renderer any piece level uses, so the loop below won't add
                    // them to all levels.
                    LOD[] piecelevels = lodGroup.GetLODs(); foreach(var other in piecelevels) foreach(var renderer in other.renderers) if(renderer != null) lodRenderers.Add(renderer);
                    // Mailbox level n takes the piece's level n, or its last one: a three-level
                    // workbench over a two-level piece uses piece levels 0, 1, 1.
                    if (piecelevels.Length > 0 && IsActiveBelow(lodGroup.transform, part.transform))
                    {
                        for(int level = 0; level < levels.Length; level++)
                            levels[level].AddRange(piecelevels[Math.Min(level, piecelevels.Length - 1)].renderers.OfType<MeshRenderer>().Where(r => IsActiveBelow(r.transform, part.transform)));
                    }
                    // Dropped because the combined group on model replaces it.
                    UnityEngine.Object.DestroyImmediate(lodGroup);
                }
                // Active, enabled meshes outside any LOD group are shown at every level.
                foreach(var renderer in part.GetComponentsInChildren<MeshRenderer>(true))
                    if (!lodRenderers.Contains(renderer) && IsActiveBelow(renderer.transform, part.transform) && renderer.enabled)
                        foreach(var group in levels) group.Add(renderer);

                // The checks above stop below the part, so its own inactive flag doesn't exclude
                // meshes.
                part.SetActive(true);
                // The ridge comes only from the roof-top piece centred within 0.2 on x.
                if (piece.Prefab == "darkwood_roof_top_67" && Mathf.Abs(piece.Position.x) < .2f)
                {
                    foreach (MeshFilter mesh in part.GetComponentsInChildren<MeshFilter>(true))
                    {
                        // Only meshes shown at the highest detail level count.
                        if(mesh.sharedMesh == null || !levels[0].Contains(mesh.GetComponent<MeshRenderer>())) continue;
                        Bounds box = mesh.sharedMesh.bounds;
                        for(int i = 0; i < 8; i++)
                        {
                            // Bits 0, 1, 2 of i pick the sign per axis: i=5 gives (+x, -y, +z).
                            Vector3 point = box.center + Vector3.Scale(box.extents, new Vector3((i & 1)==0?-1:1, (i & 2)==0?-1:1, (i & 4)==0?-1:1));
                            // Corners are taken into root space, so the perch height is measured
                            // from root.
                            roofRidge = Mathf.Max(roofRidge, root.transform.InverseTransformPoint(mesh.transform.TransformPoint(point)).y);
                        }
                    }
                }
            }
            if(float.IsNegativeInfinity(roofRidge)) throw new InvalidOperationException("Mailbox roof ridge not found");
            GameObject perch = new GameObject("MuninPerch"); perch.transform.SetParent(root.transform, false); perch.transform.localPosition = new Vector3(0, roofRidge, 0);

            var visible = new HashSet<Renderer>(levels.SelectMany(level => level));
            // Renderers in no level, such as those from inactive LOD groups, are switched off.
            foreach(var renderer in model.GetComponentsInChildren<Renderer>(true)) renderer.enabled = visible.Contains(renderer);
            if (sourceLevels.Length > 0)
            {
                LOD[] mailboxLevels = new LOD[sourceLevels.Length];
                for(int i = 0; i < mailboxLevels.Length; i++)
                    mailboxLevels[i] = new LOD(sourceLevels[i].screenRelativeTransitionHeight, levels[i].Distinct().ToArray()) { fadeTransitionWidth = sourceLevels[i].fadeTransitionWidth };
                LODGroup group = model.AddComponent<LODGroup>(); group.fadeMode = source.fadeMode; group.animateCrossFading = source.animateCrossFading; group.SetLODs(mailboxLevels); group.RecalculateBounds();
            }
            else Plugin.Log.LogWarning("Workbench LOD unavailable; mailbox uses its highest detail meshes.");
            return true;
        }
        catch (Exception error)
        {
            Plugin.Log.LogError("Mailbox model could not be built: " + error.Message);
            return false;
        }
    }

    /// <summary>
    /// Checks activeSelf on each object from current up to root, leaving root itself unchecked.
    /// </summary>
    private static bool IsActiveBelow(Transform current, Transform root)
    {
        while (current != root)
        {
            if (!current.gameObject.activeSelf) return false;
            current = current.parent;
        }
        return true;
    }
}
