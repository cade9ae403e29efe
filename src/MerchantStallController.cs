/*
 * Keeps a merchant's stall model in step with its saved progression. Once a second, Update chooses
 * a model: the construction model while an upgrade's target file exists, otherwise the highest
 * tier at or below the saved level that loads. TryLoad then builds a hidden root of local,
 * non-networked pieces and collects networked prefabs as parts for StallInteractables to place.
 * Only the ZDO owner reconciles those parts and the terrain paint, on a delay, and the trader
 * terminal is regrounded after every successful pass. When nothing loads, the structure is
 * removed, terminals get their authored transforms back and the object's own renderers are shown
 * again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace BeltaRa;

/// <summary>Loads the Blueprint Mode stall for a merchant's saved tier.</summary>
public sealed class MerchantStallController : MonoBehaviour
{
    public string MerchantId;
    /// <summary>
    /// Root of the currently built stall; null when nothing is loaded.
    /// </summary>
    private GameObject _structure;
    private ZNetView _view;
    private string _loadedBlueprint;
    private float _nextCheck;
    private float _nextFunctionCheck;
    private bool _ownedFunctions;
    /// <summary>
    /// Identity of the loaded layout, passed to StallInteractables.Reconcile. It combines the file
    /// hash, the part and build counts, the elevation tag and, for state 0, a centered flag.
    /// </summary>
    private string _blueprintStamp;
    private const string PaintKey = "yamm_stall_paint";
    private PaintSnapshot _paint;
    /// <summary>
    /// Hash of the blueprint whose paint is pending. It is compared with the value stored on the
    /// ZDO so paint is applied once per blueprint.
    /// </summary>
    private string _paintStamp;
    private Vector3 _paintOffset;
    private List<StallInteractables.Part> _functions = new List<StallInteractables.Part>();
    /// <summary>
    /// -1 means nothing is loaded, 0 is the construction model, and 1 and above are tiers.
    /// </summary>
    private int _loadedState = -1;
    /// <summary>
    /// Tuning offset of the loaded blueprint. It is part of the check that decides whether an
    /// already loaded structure can be kept.
    /// </summary>
    private float _correction;
    private MerchantTerminal _trader;
    /// <summary>
    /// Local position taken from the trader marker. GroundTrader re-derives the world position from
    /// it on each pass.
    /// </summary>
    private Vector3 _traderMarker;
    /// <summary>
    /// Update retries every second, so each distinct message is logged only the first time it
    /// occurs.
    /// </summary>
    private readonly HashSet<string> _warnings = new HashSet<string>();
    private readonly Dictionary<MerchantTerminal, StallBlueprints.BlueprintPiece> _defaults = new Dictionary<MerchantTerminal, StallBlueprints.BlueprintPiece>();
    internal float AutomaticElevation { get; private set; }

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        MerchantWear.Strip(gameObject);
        // Remember all authored terminals so revert is correct after constructions move them.
        foreach (MerchantTerminal terminal in GetComponentsInChildren<MerchantTerminal>(true))
        {
            // Only this merchant's terminals are remembered, using the same filter as
            // ApplyTerminalMarkers.
            if (terminal == null || terminal.MerchantId != MerchantId)
            {
                continue;
            }
            _defaults[terminal] = new StallBlueprints.BlueprintPiece
            {
                Position = terminal.transform.localPosition,
                Rotation = terminal.transform.localRotation,
                Scale = terminal.transform.localScale
            };
        }
    }

    private void Update()
    {
        // Limits the work to one pass per second of game time.
        if (Time.time < _nextCheck) return;
        _nextCheck = Time.time + 1f;
        if (ZNetScene.instance == null || Plugin.State == null || Plugin.Instance == null) return;
        if (_view == null || !_view.IsValid())
        {
            return;
        }

        var merchant = Plugin.State.FindMerchant(MerchantId);
        // Clamped to 1 through MaximumTier, so a level of 0 or above the cap still starts the
        // fallback loop at a valid tier.
        int saved = Mathf.Clamp(merchant.Level, 1, Progression.MaximumTier);
        // The construction model (state 0) is used only when the target tier's blueprint exists.
        // If it fails to load, the tier loop below still runs.
        if (merchant.ConstructionEndsUtcTicks > 0 && merchant.ConstructionTargetLevel > saved)
        {
            int incoming = Mathf.Clamp(merchant.ConstructionTargetLevel, 1, Progression.MaximumTier);
            string construction = StallBlueprints.ForState(MerchantId, incoming);
            if (StallBlueprints.Resolve(construction) != null)
            {
                if (TryLoad(0))
                {
                    ReconcileFunctions(); GroundTrader();
                    return;
                }
            }
            else
            {
                WarnOnce($"Skipping construction model: missing {construction}");
            }
        }
        // Falls back tier by tier: a missing or broken tier-3 file shows tier 2, then tier 1.
        for (int state = saved; state >= 1; state--)
        {
            if (TryLoad(state))
            {
                ReconcileFunctions(); GroundTrader();
                return;
            }
        }

        // Nothing could be loaded, so everything TryLoad set up is cleared. The object is
        // deactivated first because Destroy only takes effect at the end of the frame.
        if (_structure != null)
        {
            _structure.SetActive(false);
            Destroy(_structure);
            _structure = null;
        }
        _functions.Clear();
        _paint = null;
        _paintStamp = null;
        _loadedState = -1;
        _loadedBlueprint = null;
        _correction = 0;
        AutomaticElevation = 0;
        ResetTerminals();
        _trader = null;
        foreach (Renderer renderer in GetComponents<Renderer>())
        {
            renderer.enabled = true;
        }
    }

    private void ReconcileFunctions()
    {
        // Non-owners never place parts. Losing ownership clears the flag, so regaining it restarts
        // the delay.
        if (!_view.IsOwner())
        {
            _ownedFunctions = false;
            return;
        }
        // The first owned pass only arms a 2-second delay. After that, reconciliation repeats
        // every 5 seconds.
        if (!_ownedFunctions)
        {
            _ownedFunctions = true;
            _nextFunctionCheck = Time.time + 2f;
            return;
        }
        if (Time.time < _nextFunctionCheck) return;
        _nextFunctionCheck = Time.time + 5f;
        try
        {
            StallInteractables.Reconcile(_view, _functions, _blueprintStamp);
        }
        catch (Exception error)
        {
            WarnOnce($"Stall blueprint placement failed for {MerchantId}: {error}");
        }
        // Paint is attempted after parts, even when part placement threw.
        ReconcilePaint();
    }

    private void ReconcilePaint()
    {
        // Skips when no paint was read or when the ZDO already records this blueprint's hash.
        if (_paintStamp == null || _view.GetZDO().GetString(PaintKey, "") == _paintStamp) return;
        try
        {
            // The stamp is written only when Apply reports success, so a failed attempt is retried
            // on a later pass.
            if (StallPaint.Apply(_paint, transform, _paintOffset)) _view.GetZDO().Set(PaintKey, _paintStamp);
        }
        catch (Exception error)
        {
            WarnOnce($"Stall terrain paint failed for {MerchantId}: {error}");
        }
    }

    private bool TryLoad(int state)
    {
        string file = StallBlueprints.ForState(MerchantId, state);
        string path = StallBlueprints.Resolve(file);
        if (path == null)
        {
            WarnOnce($"Stall blueprint not found: {file} (searched assets/Stalls)");
            return false;
        }

        float elevation = Elevation.Offset(file);
        // Same state, same file and same correction as what is already built: keep the existing
        // structure instead of rebuilding it every second.
        if (_structure != null && _loadedState == state && _loadedBlueprint == path && _correction == elevation) return true;
        List<StallBlueprints.BlueprintPiece> pieces;
        string stamp;
        try
        {
            pieces = StallBlueprints.Parse(path);
            // Both calls read the bytes cached per path, so the disk is read only on the first
            // load of each file.
            stamp = Convert.ToBase64String(StallBlueprints.Hash(path));
        }
        catch (Exception error)
        {
            WarnOnce($"Invalid stall blueprint '{path}': {error.Message}");
            return false;
        }
        if (pieces.Count == 0)
        {
            WarnOnce($"Stall blueprint has no usable structure: {path}");
            return false;
        }

        // For state 0, this recenters the parsed pieces in place before the markers are found.
        var layout = new BlueprintLayout(pieces, MerchantId, state);
        if (layout.Development == null)
        {
            WarnOnce($"No development station marker for automatic elevation in {file}");
        }
        float automaticElevation = layout.AutomaticElevation;
        // For example, a development marker at y = 1.5 and a tuning offset of 0.25 put the root at
        // y = -1.25.
        float total = automaticElevation + elevation;
        var root = new GameObject("StallBlueprint_" + Path.GetFileNameWithoutExtension(path));
        // Built inactive so nothing appears until the whole layout is assembled, and a failed
        // build can be destroyed unseen.
        root.SetActive(false);
        root.transform.SetParent(transform, false);
        root.transform.localPosition = Vector3.up * total;
        // A nonzero lift is appended to every part record and to the stamp, so a different
        // elevation produces different identifiers. The "R" format keeps the float
        // round-trippable.
        string tag = total == 0 ? "" : ":y=" + total.ToString("R", CultureInfo.InvariantCulture);

        var functions = new List<StallInteractables.Part>();
        int built = 0;
        int unresolved = 0;
        string firstUnresolved = null;
        try
        {
        foreach (var piece in pieces)
        {
            // Merchant marker pieces only position terminals; they are never built.
            if (IsTerminalMarker(piece.Prefab)) continue;

            // Looks in the scene's prefab registry first, then among item prefabs.
            GameObject prefab = ZNetScene.instance.GetPrefab(piece.Prefab);
            if (prefab == null && ObjectDB.instance != null)
            {
                prefab = ObjectDB.instance.GetItemPrefab(piece.Prefab);
            }
            // Missing prefabs, and prefabs carrying a TerrainModifier or TerrainOp anywhere, are
            // counted as unresolved instead of being built.
            if (prefab == null || prefab.GetComponentInChildren<TerrainModifier>(true) != null ||
                prefab.GetComponentInChildren<TerrainOp>(true) != null)
            {
                unresolved++;
                firstUnresolved = firstUnresolved ?? piece.Prefab;
                continue;
            }

            ZNetView[] views = prefab.GetComponentsInChildren<ZNetView>(true);
            // A prefab with exactly one ZNetView, sitting on its root and registered by name in
            // ZNetScene, becomes a networked part. Its pose is converted to world space through
            // this object's transform and the blueprint root.
            if (views.Length == 1 && prefab.GetComponent<ZNetView>() != null &&
                ZNetScene.instance.GetPrefab(prefab.name) != null)
            {
                functions.Add(new StallInteractables.Part
                {
                    Prefab = prefab,
                    Position = root.transform.TransformPoint(piece.Position),
                    Rotation = transform.rotation * piece.Rotation,
                    Scale = Vector3.Scale(transform.lossyScale, piece.Scale),
                    Record = piece.Record + tag,
                    Data = piece.Data
                });
            }
            else if (views.Length == 0)
            {
                // Only objects without a ZNetView are instantiated locally as structure.
                var child = UnityEngine.Object.Instantiate(prefab, root.transform, false);
                child.name = piece.Prefab;
                child.transform.localPosition = piece.Position;
                child.transform.localRotation = piece.Rotation;
                child.transform.localScale = piece.Scale;
            }
            else
            {
                unresolved++;
                firstUnresolved = firstUnresolved ?? piece.Prefab + " (multiple or nested network views)";
                continue;
            }
            // Counts both networked parts and local children.
            built++;
        }
        // When nothing was built, the previous structure is left untouched.
        if (built == 0)
        {
            UnityEngine.Object.Destroy(root);
            WarnOnce($"No registered prefabs found for blueprint '{file}'; first missing prefab: {firstUnresolved}");
            return false;
        }
        root.SetActive(true);
        }
        catch (Exception error)
        {
            UnityEngine.Object.Destroy(root);
            WarnOnce($"Failed to construct stall '{file}': {error}");
            return false;
        }

        // The old structure is replaced only after the new one has been fully built.
        if (_structure != null)
        {
            _structure.SetActive(false);
            UnityEngine.Object.Destroy(_structure);
        }
        _structure = root;
        _functions = functions;
        _paint = null;
        _paintStamp = null;
        _paintOffset = layout.CenterOffset;
        // A paint read failure does not fail the load; _paintStamp stays null, so ReconcilePaint
        // skips it.
        try
        {
            _paint = StallBlueprints.ReadPaint(path);
            _paintStamp = stamp;
        }
        catch (Exception error)
        {
            WarnOnce($"Stall terrain paint failed for {file}: {error}");
        }
        // Made of "native:", the hash, the networked part count and the built count, followed by
        // the elevation tag and ":centered" for state 0.
        _blueprintStamp = "native:" + stamp + ":" + functions.Count + ":" + built;
        _blueprintStamp += tag;
        if (state == 0) _blueprintStamp += ":centered";
        _correction = elevation;
        AutomaticElevation = automaticElevation;
        // Zero lets an already-owned pass reconcile the new parts immediately. A first owned pass
        // still waits 2 seconds.
        _nextFunctionCheck = 0;
        // Terminals are restored before markers move them, so a terminal with no marker in this
        // blueprint is not left where an earlier blueprint put it.
        ResetTerminals();
        ApplyTerminalMarkers(layout, elevation);
        _loadedBlueprint = path;
        _loadedState = state;
        if (unresolved > 0)
        {
            WarnOnce($"Stall blueprint '{file}' has {unresolved} missing prefabs; first: {firstUnresolved}");
        }
        // The object's own renderers stay hidden while the blueprint structure is shown.
        foreach (Renderer renderer in GetComponents<Renderer>())
        {
            renderer.enabled = false;
        }
        return true;
    }

    private static bool IsTerminalMarker(string prefab) => Prefabs.IsMerchant(prefab);

    private void ResetTerminals()
    {
        foreach (var terminal in _defaults)
        {
            if (terminal.Key == null)
            {
                continue;
            }
            var transform = terminal.Key.transform;
            transform.localPosition = terminal.Value.Position;
            transform.localRotation = terminal.Value.Rotation;
            transform.localScale = terminal.Value.Scale;
        }
    }

    private void ApplyTerminalMarkers(BlueprintLayout layout, float correction)
    {
        _trader = null;
        foreach (MerchantTerminal terminal in GetComponentsInChildren<MerchantTerminal>(true))
        {
            if (terminal == null || terminal.MerchantId != MerchantId)
            {
                continue;
            }
            // Upgrade terminals take the development marker and the others take the trader marker.
            // A terminal with no matching marker keeps its authored transform.
            StallBlueprints.BlueprintPiece marker = layout.Marker(terminal.Upgrade);
            if (marker == null)
            {
                continue;
            }
            // Value cannot be null here, because the marker was found just above.
            terminal.transform.localPosition = layout.Position(terminal.Upgrade, correction).Value;
            terminal.transform.localRotation = marker.Rotation;
            terminal.transform.localScale = marker.Scale;
            // If several trader terminals match, the last one found is the one grounded.
            if (!terminal.Upgrade)
            {
                _trader = terminal;
                _traderMarker = terminal.transform.localPosition;
            }
        }
    }

    internal bool HasLoadedStructure => _structure != null;

    internal bool NearTerminal(Vector3 position, bool development)
    {
        // Tests active remembered terminals of the requested kind, comparing squared distances so
        // no square root is needed.
        foreach (MerchantTerminal terminal in _defaults.Keys)
        {
            if (terminal != null && terminal.Upgrade == development && terminal.gameObject.activeInHierarchy)
            {
                if ((terminal.transform.position - position).sqrMagnitude <= MerchantAccess.InteractionRangeSquared)
                {
                    return true;
                }
            }
        }
        return false;
    }

    private void GroundTrader()
    {
        if (_trader == null) return;
        // Recomputed from the stored local marker on every pass, so the trader follows the stall's
        // transform.
        Vector3 position = transform.TransformPoint(_traderMarker);
        // When no standing height is found, the marker's own height is kept.
        if (MerchantTerrain.TryStandingHeight(position, out float terrain))
        {
            position.y = terrain;
        }
        // The position is written only when it is more than 1 mm off (1e-6 squared), so the
        // transform is not rewritten every second.
        if ((_trader.transform.position - position).sqrMagnitude > 0.000001f) _trader.transform.position = position;
    }

    private void WarnOnce(string message)
    {
        if (_warnings.Add(message)) Plugin.Log.LogWarning(message);
    }
}
