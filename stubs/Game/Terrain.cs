// Stand-in for the game's terrain: WorldGenerator (deterministic from the seed), Heightmap, TerrainComp and ClutterSystem.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;
    private readonly int m_seed;

    public WorldGenerator(World world)
    {
        m_seed = world.m_seed;
        instance = this;
    }

    private float Noise(float x, float y, float scale, int salt)
    {
        x /= scale;
        y /= scale;
        int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
        float fx = x - ix, fy = y - iy;
        fx = fx * fx * (3f - 2f * fx);
        fy = fy * fy * (3f - 2f * fy);
        float a = Lattice(ix, iy, salt), b = Lattice(ix + 1, iy, salt), c = Lattice(ix, iy + 1, salt), d = Lattice(ix + 1, iy + 1, salt);
        return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
    }

    private float Lattice(int x, int y, int salt)
    {
        unchecked
        {
            uint h = (uint)(x * 73856093 ^ y * 19349663 ^ m_seed * 83492791 ^ salt * 2654435761u);
            h ^= h >> 13;
            h *= 0x5bd1e995;
            h ^= h >> 15;
            return (h & 0xffffff) / (float)0xffffff;
        }
    }

    private float Continent(float wx, float wy)
    {
        float r = Mathf.Sqrt(wx * wx + wy * wy);
        float land = Noise(wx, wy, 1500f, 1) * 0.7f + Noise(wx, wy, 400f, 2) * 0.3f;
        return land + Mathf.Clamp01(1f - r / 1500f) * 0.5f - Mathf.Clamp01((r - 9000f) / 1000f);
    }

    /// <summary>
    /// Biomes come from fixed distance bands around the origin and one value-noise field, which is
    /// far simpler than the game's world map. waterAlwaysOcean is ignored here, and whether a far
    /// point is AshLands or DeepNorth depends only on the sign of wy.
    /// </summary>
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevelOffset = 0, bool waterAlwaysOcean = false)
    {
        if (Continent(wx, wy) < 0.4f + oceanLevelOffset)
        {
            return Heightmap.Biome.Ocean;
        }
        float r = Mathf.Sqrt(wx * wx + wy * wy);
        float n = Noise(wx, wy, 600f, 3);
        if (r < 1000f)
        {
            return n > 0.72f && r > 500f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Meadows;
        }
        if (r < 3000f)
        {
            return n < 0.3f ? Heightmap.Biome.Swamp : n < 0.75f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Meadows;
        }
        if (r < 5000f)
        {
            return n < 0.4f ? Heightmap.Biome.Mountain : Heightmap.Biome.Plains;
        }
        if (r < 7000f)
        {
            return Heightmap.Biome.Mistlands;
        }
        return wy < 0 ? Heightmap.Biome.AshLands : Heightmap.Biome.DeepNorth;
    }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    /// <summary>
    /// The mask is always Color.clear and preGeneration and shareUsed are ignored. The height
    /// depends only on the biome, the position and the ZoneSystem water level, or 30 when there is
    /// no ZoneSystem.
    /// </summary>
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false, bool shareUsed = true)
    {
        mask = Color.clear;
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        float n = Noise(wx, wy, 400f, 4), d = Noise(wx, wy, 60f, 5);
        switch (biome)
        {
            case Heightmap.Biome.Ocean: return water - 25f + n * 15f;
            case Heightmap.Biome.Meadows: return water + 2f + n * 6f + d * 1.5f;
            case Heightmap.Biome.BlackForest: return water + 4f + n * 14f + d * 3f;
            case Heightmap.Biome.Swamp: return water - 1f + n * 2f + d;
            case Heightmap.Biome.Mountain: return water + 60f + n * 80f + d * 6f;
            case Heightmap.Biome.Plains: return water + 3f + n * 5f + d * 1.5f;
            case Heightmap.Biome.Mistlands: return water + 5f + n * 25f + d * 5f;
            case Heightmap.Biome.AshLands: return water + 3f + n * 15f + d * 3f;
            case Heightmap.Biome.DeepNorth: return water + 10f + n * 25f + d * 4f;
            default: return water + n * 10f;
        }
    }

    public float GetHeight(float wx, float wy)
    {
        Vector3 center = ZoneSystem.GetZonePos(ZoneSystem.GetZone(new Vector3(wx, 0f, wy)));
        float half = ZoneSystem.m_zoneSize / 2f, minX = center.x - half, minZ = center.z - half;
        Heightmap.Biome b0 = GetBiome(minX, minZ, 0.02f), b1 = GetBiome(minX + 2f * half, minZ, 0.02f);
        Heightmap.Biome b2 = GetBiome(minX, minZ + 2f * half, 0.02f), b3 = GetBiome(minX + 2f * half, minZ + 2f * half, 0.02f);
        float h0 = GetBiomeHeight(b0, wx, wy, out Color _);
        if (b0 == b1 && b0 == b2 && b0 == b3)
        {
            return h0;
        }
        float u = Mathf.SmoothStep(0f, 1f, (wx - minX) / (2f * half)), v = Mathf.SmoothStep(0f, 1f, (wy - minZ) / (2f * half));
        float h1 = GetBiomeHeight(b1, wx, wy, out Color _), h2 = GetBiomeHeight(b2, wx, wy, out Color _), h3 = GetBiomeHeight(b3, wx, wy, out Color _);
        return Mathf.Lerp(Mathf.Lerp(h0, h1, u), Mathf.Lerp(h2, h3, u), v);
    }

    public float GetHeight(Vector3 point) => GetHeight(point.x, point.z);

    /// <summary>
    /// Unlike the game, which samples random points in the circle, this stub samples a fixed ring
    /// of ten points, alternating between the full and half radius. Repeated calls with the same
    /// arguments therefore give the same delta and direction.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTerrainDelta(Vector3 center, float radius, out float delta, out Vector3 slopeDirection)
    {
        float low = float.MaxValue, high = float.MinValue;
        Vector3 lowPoint = center, highPoint = center;
        for (int i = 0; i < 10; i++)
        {
            float angle = i * Mathf.PI * 2f / 10f;
            float distance = i % 2 == 0 ? radius : radius * 0.5f;
            Vector3 p = center + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
            float h = GetHeight(p.x, p.z);
            if (h < low)
            {
                low = h;
                lowPoint = p;
            }
            if (h > high)
            {
                high = h;
                highPoint = p;
            }
        }
        delta = high - low;
        Vector3 slope = highPoint - lowPoint;
        slopeDirection = slope.sqrMagnitude > 0f ? slope.normalized : Vector3.zero;
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = 895
    }

    public static List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 64;
    public float m_scale = 1f;
    public bool m_isDistantLod;
    public float[] m_heights;
    private Texture2D m_paintMask;
    private bool m_dirty;
    public int m_pokes;

    public bool IsDistantLod => m_isDistantLod;

    public void Awake()
    {
        if (ZNetScene.InScene(gameObject))
        {
            s_heightmaps.Add(this);
        }
    }

    public void OnDestroy() => s_heightmaps.Remove(this);

    /// <summary>
    /// Only fills m_heights from the generator and the TerrainComp deltas. Unlike the game's
    /// Heightmap, it builds no mesh or collider.
    /// </summary>
    public void Regenerate()
    {
        int size = m_width + 1;
        m_heights = new float[size * size];
        Vector3 origin = transform.position;
        float half = m_width * m_scale * 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float h = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(origin.x - half + x * m_scale, origin.z - half + y * m_scale) : 0f;
                m_heights[y * size + x] = h - origin.y;
            }
        }
        ApplyModifiers();
        m_dirty = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyModifiers()
    {
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        if (comp == null)
        {
            return;
        }
        comp.CheckLoad();
        for (int i = 0; i < m_heights.Length && i < comp.m_modifiedHeight.Length; i++)
        {
            if (comp.m_modifiedHeight[i])
            {
                m_heights[i] += comp.m_levelDelta[i];
            }
        }
    }

    public void Update()
    {
        if (m_dirty)
        {
            Regenerate();
        }
    }

    public float GetHeight(int x, int y)
    {
        int size = m_width + 1;
        return m_heights[Mathf.Clamp(y, 0, m_width) * size + Mathf.Clamp(x, 0, m_width)];
    }

    public void SetHeight(int x, int y, float h)
    {
        if (x >= 0 && y >= 0 && x <= m_width && y <= m_width)
        {
            m_heights[y * (m_width + 1) + x] = h;
        }
    }

    public bool IsPointInside(Vector3 point, float radius = 0)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 c = transform.position;
        return point.x + radius >= c.x - half && point.x - radius <= c.x + half && point.z + radius >= c.z - half && point.z - radius <= c.z + half;
    }

    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (m_heights == null || !IsPointInside(worldPos))
        {
            return false;
        }
        float half = m_width * m_scale * 0.5f;
        Vector3 c = transform.position;
        float fx = (worldPos.x - (c.x - half)) / m_scale, fy = (worldPos.z - (c.z - half)) / m_scale;
        int x = Mathf.Clamp(Mathf.FloorToInt(fx), 0, m_width - 1), y = Mathf.Clamp(Mathf.FloorToInt(fy), 0, m_width - 1);
        float tx = fx - x, ty = fy - y;
        float h = Mathf.Lerp(Mathf.Lerp(GetHeight(x, y), GetHeight(x + 1, y), tx), Mathf.Lerp(GetHeight(x, y + 1), GetHeight(x + 1, y + 1), tx), ty);
        height = h + c.y;
        return true;
    }

    public Vector3 VertexMaskToWorld(int x, int y)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 c = transform.position;
        return new Vector3(c.x - half + x * m_scale, c.y, c.z - half + y * m_scale);
    }

    public Texture2D GetPaintMask()
    {
        if (m_paintMask == null)
        {
            m_paintMask = new Texture2D(m_width + 1, m_width + 1, TextureFormat.RGBA32, false);
        }
        return m_paintMask;
    }

    public void Poke(int format, bool delayed)
    {
        m_pokes++;
        if (delayed)
        {
            m_dirty = true;
        }
        else
        {
            Regenerate();
        }
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        if (comp != null)
        {
            return comp;
        }
        GameObject prefab = ZNetScene.instance?.GetPrefab("_TerrainCompiler");
        if (prefab == null)
        {
            return null;
        }
        GameObject go = Instantiate(prefab, transform.position, Quaternion.identity);
        go.name = prefab.name;
        return go.GetComponent<TerrainComp>();
    }

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.FirstOrDefault(h => h != null && !h.m_isDistantLod && h.IsPointInside(point));

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;
}

public class TerrainComp : MonoBehaviour
{
    public static List<TerrainComp> s_instances = new List<TerrainComp>();
    public int m_width = 64;
    public bool[] m_modifiedHeight;
    public float[] m_levelDelta;
    public bool[] m_modifiedPaint;
    public Color[] m_paintMask;
    public bool[] m_snowSettled;
    public ZNetView m_nview;
    private bool m_loaded;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        int size = (m_width + 1) * (m_width + 1);
        m_modifiedHeight = new bool[size];
        m_levelDelta = new float[size];
        m_modifiedPaint = new bool[size];
        m_paintMask = new Color[size];
        m_snowSettled = new bool[size];
        if (ZNetScene.InScene(gameObject))
        {
            s_instances.Add(this);
        }
    }

    public void OnDestroy() => s_instances.Remove(this);

    public static TerrainComp FindTerrainCompiler(Vector3 point)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        return s_instances.FirstOrDefault(c => c != null && ZoneSystem.GetZone(c.transform.position) == zone);
    }

    public bool IsOwner() => m_nview != null && m_nview.IsOwner();

    public void CheckLoad()
    {
        if (m_loaded || m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_loaded = true;
        byte[] data = m_nview.GetZDO().GetByteArray("TCData");
        if (data == null)
        {
            return;
        }
        var pkg = new ZPackage(Utils.Decompress(data));
        int count = pkg.ReadInt();
        for (int i = 0; i < count && i < m_modifiedPaint.Length; i++)
        {
            m_modifiedHeight[i] = pkg.ReadBool();
            m_levelDelta[i] = pkg.ReadSingle();
            m_modifiedPaint[i] = pkg.ReadBool();
            m_paintMask[i] = new Color(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            m_snowSettled[i] = pkg.ReadBool();
        }
    }

    public void Save(bool forceSave = false)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        var pkg = new ZPackage();
        pkg.Write(m_modifiedPaint.Length);
        for (int i = 0; i < m_modifiedPaint.Length; i++)
        {
            pkg.Write(m_modifiedHeight[i]);
            pkg.Write(m_levelDelta[i]);
            pkg.Write(m_modifiedPaint[i]);
            pkg.Write(m_paintMask[i].r);
            pkg.Write(m_paintMask[i].g);
            pkg.Write(m_paintMask[i].b);
            pkg.Write(m_paintMask[i].a);
            pkg.Write(m_snowSettled[i]);
        }
        m_nview.GetZDO().Set("TCData", Utils.Compress(pkg.GetArray()));
    }
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    public int m_resets;

    public void Awake() => instance = this;

    /// <summary>
    /// Only counts calls and ignores center and radius; the game's ClutterSystem rebuilds the grass
    /// in that area.
    /// </summary>
    public void ResetGrass(Vector3 center, float radius) => m_resets++;
}
