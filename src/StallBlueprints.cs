/*
 * Finds stall blueprint files in assets/Stalls next to the plugin assembly, caches their bytes and
 * SHA-256 hashes, and parses their #Pieces section into BlueprintPiece records. Resolve maps a
 * name to a path once and also remembers misses as null. Source loads and hashes each path once,
 * and Lines, Parse, ReadPaint and Hash all read that cached copy. Parse returns mutable pieces,
 * which CenterFootprint shifts in place and FindMarker searches.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace BeltaRa;

/// <summary>Parses Blueprint Mode stall files without external tooling.</summary>
internal static class StallBlueprints
{
    /// <summary>
    /// Null results are cached too, so a missing file is not searched for again.
    /// </summary>
    private static readonly Dictionary<string, string> PathsByName = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by full path with ordinal comparison; each entry keeps the file's bytes and their
    /// hash.
    /// </summary>
    private static readonly Dictionary<string, BlueprintSource> Sources = new Dictionary<string, BlueprintSource>(StringComparer.Ordinal);

    internal static string ForState(string merchant, int state)
    {
        // State 0 is one construction file shared by all merchants. For example, merchant "Trader"
        // at state 2 gives "trader_tier2.blueprint".
        return state == 0 ? "merchant_under_construction.blueprint" : merchant.ToLowerInvariant() + "_tier" + state + ".blueprint";
    }

    internal static string Resolve(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        if (PathsByName.TryGetValue(name, out string cached))
        {
            return cached;
        }

        string path = FindPath(name);
        PathsByName.Add(name, path);
        return path;
    }

    private static BlueprintSource Source(string path)
    {
        if (!Sources.TryGetValue(path, out BlueprintSource source))
        {
            source = new BlueprintSource(path);
            Sources.Add(path, source);
        }
        return source;
    }

    /// <summary>
    /// Returns a copy, so callers cannot alter the cached hash.
    /// </summary>
    internal static byte[] Hash(string path) => (byte[])Source(path).Hash.Clone();

    private sealed class BlueprintSource
    {
        internal byte[] Contents { get; }
        internal byte[] Hash { get; }
        internal BlueprintSource(string path)
        {
            Contents = File.ReadAllBytes(path);
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            Hash = sha256.ComputeHash(Contents);
        }
    }

    private static IEnumerable<string> Lines(string path)
    {
        // Reads the cached bytes rather than the file, so parsing sees exactly the contents that
        // were hashed.
        using var stream = new MemoryStream(Source(path).Contents, false);
        using var reader = new StreamReader(stream);
        for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
        {
            yield return line;
        }
    }

    private static string FindPath(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        // A missing extension is added, so "x" and "x.blueprint" find the same file, though
        // Resolve caches them under separate keys.
        if (!name.EndsWith(".blueprint", StringComparison.OrdinalIgnoreCase))
        {
            name += ".blueprint";
        }
        // Names containing a path separator or ".." are refused, so only files directly in
        // assets/Stalls can match.
        if (name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0 || name.Contains(".."))
        {
            return null;
        }

        string file = typeof(Plugin).Assembly.Location;
        string root = Path.GetDirectoryName(file);
        string path = Path.Combine(root, "assets", "Stalls", name);
        return File.Exists(path) ? path : null;
    }

    internal sealed class BlueprintPiece
    {
        public string Prefab;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Scale;
        public string Record;
        public BlueprintData Data;
    }

    internal static BlueprintPiece FindMarker(List<BlueprintPiece> pieces, string merchant, bool development)
    {
        string marker = Prefabs.Merchant(merchant, development);
        // An exact prefab name match wins. Otherwise the first merchant piece whose development
        // suffix matches the requested kind is used, so a blueprint authored for another merchant
        // still supplies markers.
        return pieces.Find(piece => piece.Prefab.Equals(marker, StringComparison.OrdinalIgnoreCase)) ??
            pieces.Find(piece => Prefabs.IsMerchant(piece.Prefab) && piece.Prefab.EndsWith(Prefabs.DevelopmentSuffix, StringComparison.OrdinalIgnoreCase) == development);
    }

    internal static Vector3 CenterFootprint(List<BlueprintPiece> pieces)
    {
        if (pieces.Count == 0)
        {
            return Vector3.zero;
        }
        // The bounds include every piece, markers too. For example, pieces at x = 2 and x = 6 give
        // an x offset of 4 and end at -2 and 2; height is never shifted.
        Vector3 min = pieces[0].Position;
        Vector3 max = min;
        foreach (BlueprintPiece piece in pieces)
        {
            min = Vector3.Min(min, piece.Position);
            max = Vector3.Max(max, piece.Position);
        }
        Vector3 offset = (min + max) * 0.5f;
        offset.y = 0;
        foreach (BlueprintPiece piece in pieces)
        {
            // Positions are changed in place, so this must run before any position is read from
            // these pieces.
            piece.Position -= offset;
        }
        return offset;
    }

    internal static PaintSnapshot ReadPaint(string path) => PaintSnapshot.Read(Lines(path));

    internal static List<BlueprintPiece> Parse(string path)
    {
        var pieces = new List<BlueprintPiece>();
        bool inPieces = false;
        int line = 0;
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        foreach (string raw in Lines(path))
        {
            line++;
            string trimmed = raw.Trim();
            // Any line starting with # begins a section, and only #Pieces turns on record parsing.
            if (trimmed.StartsWith("#", StringComparison.Ordinal))
            {
                inPieces = trimmed.Equals("#Pieces", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inPieces || trimmed.Length == 0)
            {
                continue;
            }
            string[] parts = trimmed.Split(';');
            // Fields read are: 0 prefab, 2 to 4 position, 5 to 8 rotation, optional 10 to 12 scale
            // and optional 13 ZDO data. Fields 1 and 9 are not read.
            if (parts.Length < 10)
            {
                throw new FormatException($"piece record at line {line} has fewer than 10 fields");
            }
            string prefab = parts[0].Trim();
            // Terrain, raise, sfx and vfx records and LocationProxy entries are dropped here and
            // never reach the pieces.
            if (prefab.StartsWith("terrain_", StringComparison.OrdinalIgnoreCase) ||
                prefab.StartsWith("raise_", StringComparison.OrdinalIgnoreCase) ||
                prefab.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase) ||
                prefab.StartsWith("vfx_", StringComparison.OrdinalIgnoreCase) ||
                prefab.Equals("LocationProxy", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Invariant culture makes decimals parse the same in every locale. A malformed number
            // throws FormatException and fails the whole file.
            float F(int i) => float.Parse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture);
            pieces.Add(new BlueprintPiece
            {
                Prefab = prefab,
                Position = new Vector3(F(2), F(3), F(4)),
                Rotation = new Quaternion(F(5), F(6), F(7), F(8)),
                Scale = parts.Length >= 13 && !string.IsNullOrEmpty(parts[10]) ? new Vector3(F(10), F(11), F(12)) : Vector3.one,
                Record = Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(trimmed))),
                Data = BlueprintData.Read(parts.Length >= 14 ? parts[13] : null)
            });
        }
        return pieces;
    }
}
