// Stand-in for the game's Heightmap: a square of terrain (m_width x m_scale metres around its
// position) in one biome; FindBiome answers for the terrain under a point.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 128, Mistlands = 256 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 32;
    public float m_scale = 1f;
    public Biome m_biome = Biome.Meadows;

    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);

    public Biome GetBiome(Vector3 point) => m_biome;

    public bool IsPointInside(Vector3 point)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 d = point - transform.position;
        return Mathf.Abs(d.x) <= half && Mathf.Abs(d.z) <= half;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap heightmap in s_heightmaps)
            if (heightmap != null && heightmap.IsPointInside(point)) return heightmap;
        return null;
    }

    // Off the known terrain the sea is assumed.
    public static Biome FindBiome(Vector3 point)
    {
        Heightmap heightmap = FindHeightmap(point);
        return heightmap != null ? heightmap.GetBiome(point) : Biome.Ocean;
    }
}
