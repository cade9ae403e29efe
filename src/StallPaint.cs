/*
 * Writes a saved grid of terrain paint colours back onto the ground around a placed stall.
 * PaintSnapshot parses the grid, its centre, yaw and cell spacing from text, and maps a local
 * offset to a cell. StallPaint.Apply places that grid under the root transform and collects a
 * colour for every heightmap vertex it covers. It checks every affected zone and terrain compiler
 * first, and only then writes paint, marks vertices modified, clears settled snow and saves. It
 * returns true on success or when there is no snapshot, and false when anything it needs is
 * missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace BeltaRa
{
    internal static class StallPaint
    {
        /// <summary>
        /// Private TerrainComp members are reached by reflection and resolved once; if any is
        /// missing, Apply refuses to run.
        /// </summary>
        private static readonly FieldInfo Modified = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint");
        private static readonly FieldInfo Mask = AccessTools.Field(typeof(TerrainComp), "m_paintMask");
        private static readonly FieldInfo Snow = AccessTools.Field(typeof(TerrainComp), "m_snowSettled");
        private static readonly MethodInfo Load = AccessTools.Method(typeof(TerrainComp), "CheckLoad");
        private static readonly MethodInfo Save = AccessTools.Method(typeof(TerrainComp), "Save", new[] { typeof(bool) });
        private static bool _warned;

        /// <summary>
        /// Holds the pending change for one heightmap: a map from vertex index to colour, plus the
        /// compiler resolved in the second pass.
        /// </summary>
        private sealed class Patch
        {
            internal Heightmap Map;
            internal TerrainComp Compiler;
            internal readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();
        }

        internal static bool Apply(PaintSnapshot snapshot, Transform root, Vector3 offset)
        {
            if (snapshot == null) return true;
            if (Modified == null || Mask == null || Snow == null || Load == null || Save == null)
            {
                if (!_warned) { _warned = true; Plugin.Log.LogWarning("Terrain paint restoration is unavailable: required TerrainComp members are missing."); }
                return false;
            }
            if (ZoneSystem.instance == null) return false;
            Vector3 center = snapshot.Center(root, offset);
            Quaternion yaw = snapshot.Rotation(root);
            Quaternion inverse = Quaternion.Inverse(yaw);
            Vector2 extent = snapshot.Extent;
            Vector3 horizontal = yaw * Vector3.right * extent.x;
            Vector3 vertical = yaw * Vector3.forward * extent.y;
            // This is the axis-aligned half-size of the rotated snapshot rectangle. With extent
            // (4, 2) and a yaw of 90 degrees, the right axis becomes (0, 0, -4) and forward
            // becomes (2, 0, 0), giving a radius of (2, 0, 4).
            Vector3 radius = new Vector3(Mathf.Abs(horizontal.x) + Mathf.Abs(vertical.x), 0f, Mathf.Abs(horizontal.z) + Mathf.Abs(vertical.z));
            const float edge = 1f;
            Vector3 margin = new Vector3(edge, 0f, edge);
            // The one-unit margin widens the zone range on each side before the corner zones are
            // looked up.
            Vector2s min = ZoneSystem.GetZone(center - radius - margin);
            Vector2s max = ZoneSystem.GetZone(center + radius + margin);
            List<Patch> changes = new List<Patch>();
            for (int z = min.y; z <= max.y; z++)
            {
                for (int x = min.x; x <= max.x; x++)
                {
                    Vector2s zone = new Vector2s(x, z);
                    // Every covered zone must be loaded and have a full-detail heightmap with a
                    // paint mask; one failure aborts before anything is written.
                    if (!ZoneSystem.instance.IsZoneLoaded(zone)) return false;
                    Heightmap map = Heightmap.FindHeightmap(ZoneSystem.GetZonePos(zone));
                    if (map == null || map.IsDistantLod || map.GetPaintMask() == null) return false;
                    Patch patch = new Patch { Map = map };
                    // A heightmap has one more vertex than cells per side, and vertices are
                    // indexed row by row as vz * width + vx.
                    int width = map.m_width + 1;
                    for (int vz = 0; vz < width; vz++)
                    {
                        for (int vx = 0; vx < width; vx++)
                        {
                            // Each vertex is moved into the snapshot's unrotated frame before
                            // sampling. Vertices outside the grid or on empty cells are left
                            // unchanged.
                            Vector3 relative = inverse * (map.VertexMaskToWorld(vx, vz) - center);
                            Color? sample = snapshot.Sample(relative);
                            if (sample != null) patch.Colors[vz * width + vx] = sample.Value;
                        }
                    }
                    if (patch.Colors.Count > 0) changes.Add(patch);
                }
            }
            // The second pass validates every compiler and checks that all three arrays match the
            // vertex count, still before any write.
            foreach (Patch patch in changes)
            {
                patch.Compiler = patch.Map.GetAndCreateTerrainCompiler();
                if (patch.Compiler == null) return false;
                ZNetView view = patch.Compiler.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return false;
                // Only an unowned compiler is claimed; one owned by another peer fails the
                // ownership check below.
                if (!view.HasOwner()) view.ClaimOwnership();
                if (!patch.Compiler.IsOwner()) return false;
                Load.Invoke(patch.Compiler, null);
                int count = (patch.Map.m_width + 1) * (patch.Map.m_width + 1);
                if (!(Modified.GetValue(patch.Compiler) is bool[] modified) || modified.Length != count ||
                    !(Mask.GetValue(patch.Compiler) is Color[] colors) || colors.Length != count ||
                    !(Snow.GetValue(patch.Compiler) is bool[] snow) || snow.Length != count) return false;
            }
            foreach (Patch patch in changes)
            {
                bool[] modified = (bool[])Modified.GetValue(patch.Compiler);
                Color[] colors = (Color[])Mask.GetValue(patch.Compiler);
                bool[] snow = (bool[])Snow.GetValue(patch.Compiler);
                foreach (KeyValuePair<int, Color> sample in patch.Colors)
                {
                    // Each sampled vertex is flagged modified, painted, and cleared of settled
                    // snow; other vertices keep their values.
                    modified[sample.Key] = true;
                    colors[sample.Key] = sample.Value;
                    snow[sample.Key] = false;
                }
                // After saving, the heightmap is poked, and grass is reset within half the
                // heightmap's world width of its position.
                Save.Invoke(patch.Compiler, new object[] { false });
                patch.Map.Poke(1, true);
                if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(patch.Map.transform.position, patch.Map.m_width * patch.Map.m_scale / 2f);
            }
            return true;
        }
    }

    internal sealed class PaintSnapshot
    {
        /// <summary>
        /// A line starting with this marker opens the paint data, and the next comment line after
        /// it ends the data.
        /// </summary>
        private const string Header = "#TerrainPaint:";
        private readonly Vector3 _center;
        private readonly float _yaw;
        private readonly float _spacing;
        /// <summary>
        /// Rows run along z and all have the same number of cells along x; a null cell holds no
        /// paint.
        /// </summary>
        private readonly Color?[][] _rows;

        private PaintSnapshot(Vector3 center, float yaw, float spacing, Color?[][] rows) { _center = center; _yaw = yaw; _spacing = spacing; _rows = rows; }

        /// <summary>
        /// Returns null when no header line is found. Lines before the header are skipped. After
        /// it, rows are split on semicolons, and each non-blank cell must hold four colon-separated
        /// numbers, read as red, green, blue and alpha. Rows of different lengths, a bad cell, a
        /// bad header or a header with no rows throw FormatException.
        /// </summary>
        internal static PaintSnapshot Read(IEnumerable<string> lines)
        {
            string metadata = null;
            List<Color?[]> rows = new List<Color?[]>();
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // Any '#' line after the header ends the section, so later blocks in the same
                // input are not read.
                if (line.StartsWith("#", StringComparison.Ordinal)) { if (metadata != null) break; if (line.StartsWith(Header, StringComparison.OrdinalIgnoreCase)) metadata = line.Substring(Header.Length); continue; }
                if (metadata == null || line.Length == 0) continue;
                string[] cells = line.Split(';');
                if (rows.Count > 0 && cells.Length != rows[0].Length) throw new FormatException("Invalid blueprint terrain paint snapshot.");
                Color?[] row = new Color?[cells.Length];
                for (int i = 0; i < cells.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(cells[i])) continue;
                    string[] p = cells[i].Split(':');
                    if (p.Length != 4) throw new FormatException("Invalid blueprint terrain paint snapshot.");
                    row[i] = new Color(Number(p[0]), Number(p[1]), Number(p[2]), Number(p[3]));
                }
                rows.Add(row);
            }
            if (metadata == null) return null;
            string[] values = metadata.Split(';');
            if (values.Length != 3 || rows.Count == 0) throw new FormatException("Invalid blueprint terrain paint snapshot.");
            // The header holds centre, yaw and spacing, separated by semicolons. The centre is
            // stored as x,z,y and reordered into Unity's x,y,z.
            string[] c = values[0].Split(',');
            if (c.Length != 3) throw new FormatException("Invalid blueprint terrain paint snapshot.");
            float spacing = Number(values[2]);
            if (spacing <= 0f) throw new FormatException("Invalid blueprint terrain paint snapshot.");
            return new PaintSnapshot(new Vector3(Number(c[0]), Number(c[2]), Number(c[1])), Number(values[1]), spacing, rows.ToArray());
        }

        private static float Number(string value)
        {
            // Invariant culture keeps '.' as the decimal separator on every system, and NaN and
            // infinities are rejected.
            if (!float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float result) || float.IsNaN(result) || float.IsInfinity(result)) throw new FormatException("Invalid blueprint terrain paint snapshot.");
            return result;
        }

        /// <summary>
        /// The offset is turned by the stored yaw and subtracted from the stored centre; the result
        /// is rotated by the yaw difference and added to the root position.
        /// </summary>
        internal Vector3 Center(Transform root, Vector3 offset) { Quaternion yaw = Quaternion.Euler(0f, _yaw, 0f); return root.position + Rotation(root) * (_center - yaw * offset); }
        /// <summary>
        /// This is the rotation about Y from the snapshot's recorded yaw to the root's current yaw.
        /// </summary>
        internal Quaternion Rotation(Transform root) { return Quaternion.Euler(0f, root.eulerAngles.y - _yaw, 0f); }
        /// <summary>
        /// Half-size of the grid in world units: columns times spacing over two, and rows times
        /// spacing over two.
        /// </summary>
        internal Vector2 Extent { get { return new Vector2(_rows[0].Length * _spacing / 2f, _rows.Length * _spacing / 2f); } }
        /// <summary>
        /// The grid is centred on the origin. With 10 columns and spacing 0.5, x = -2.5 gives
        /// column 0, x = 2.4 gives column 9, and x = 2.5 gives 10, which is outside and returns
        /// null.
        /// </summary>
        internal Color? Sample(Vector3 relative) { int x = Mathf.FloorToInt(relative.x / _spacing + _rows[0].Length / 2f), z = Mathf.FloorToInt(relative.z / _spacing + _rows.Length / 2f); return z < 0 || z >= _rows.Length || x < 0 || x >= _rows[0].Length ? null : _rows[z][x]; }
    }
}
