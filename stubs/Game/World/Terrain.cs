// Stand-in for the game's terrain tiles (Heightmap, TerrainComp) and water (WaterVolume): only what
// src/ calls. A tile samples ZoneSystem's ground on a small grid.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    public enum RegenRequest
    {
        None,
        Rebuild,
        RebuildAll
    }

    private const float c_SeaLevel = 0f;
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 8;
    public float m_scale = 8f;
    public bool m_isDistantLod;
    public List<float> m_heights = new List<float>();
    public RegenRequest m_regenRequest = RegenRequest.RebuildAll;

    public bool IsDistantLod => m_isDistantLod;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable()
    {
        s_heightmaps.Add(this);
        Regenerate();
    }

    private void OnDisable() => s_heightmaps.Remove(this);

    // A rebuild asked for while enabled happens on the next frame.
    private void Update()
    {
        if (m_regenRequest != RegenRequest.None)
            Regenerate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ForceGenerateAll()
    {
        foreach (Heightmap h in new List<Heightmap>(s_heightmaps))
            if (h != null && h.m_regenRequest != RegenRequest.None)
                h.Regenerate();
    }

    // Samples the ground over the tile, centred on its transform.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Regenerate()
    {
        m_heights.Clear();
        Vector3 origin = transform.position - new Vector3(m_width * m_scale / 2f, 0f, m_width * m_scale / 2f);
        for (int y = 0; y <= m_width; y++)
            for (int x = 0; x <= m_width; x++)
                m_heights.Add(ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(origin + new Vector3(x * m_scale, 0f, y * m_scale)) : 0f);
        m_regenRequest = RegenRequest.None;
    }

    // Water depth over the four corners of the tile.
    public float[] GetOceanDepth()
    {
        float[] depth = new float[4];
        if (m_heights.Count == 0)
            return depth;
        int last = m_width, row = m_width + 1;
        int[] corners = { 0, last, last * row, last * row + last };
        for (int i = 0; i < 4; i++)
            depth[i] = Mathf.Max(0f, c_SeaLevel - m_heights[corners[i]]);
        return depth;
    }
}

public class WaterVolume : MonoBehaviour
{
    private static readonly List<WaterVolume> s_instances = new List<WaterVolume>();

    public Heightmap m_heightmap;
    public float[] m_normalizedDepth = new float[4];

    public static List<WaterVolume> Instances => s_instances;

    private void OnEnable() => s_instances.Add(this);
    private void OnDisable() => s_instances.Remove(this);

    // Corner depths of the terrain below, 10 m and deeper counting as 1.
    private void Start()
    {
        if (m_heightmap == null)
            return;
        float[] depth = m_heightmap.GetOceanDepth();
        for (int i = 0; i < 4; i++)
            m_normalizedDepth[i] = Mathf.Clamp01(depth[i] / 10f);
    }
}

public class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();

    private void OnEnable() => s_instances.Add(this);
    private void OnDisable() => s_instances.Remove(this);

    // The terrain edits of the zone that holds the point.
    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        Vector2s zone = ZoneSystem.GetZone(pos);
        foreach (TerrainComp c in s_instances)
            if (c != null && ZoneSystem.GetZone(c.transform.position) == zone)
                return c;
        return null;
    }
}
