using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace Regrove
{
    // Works out whether a spot is ground somebody has done something to: a
    // path, paved road, field or cultivated soil, or within a couple of
    // metres of one.
    //
    // The game keeps a per-zone map, *_TerrainCompiler, one per zone. It holds
    // the height changes and the paint the players have applied, such as
    // hoeing and paving. It is already loaded wherever a player has been,
    // which is exactly where the stumps are.
    //
    // A texel counts as worked when any of its first three paint channels is
    // above PAINTED.
    internal static class Ground
    {
        private static readonly int CompilerHash = "_TerrainCompiler".GetStableHashCode();
        private const int W = 65;
        private const int N = W * W;
        private const float PAINTED = 0.25f;

        private static readonly Dictionary<ZDOID, (uint version, bool[] mask)> cache = new Dictionary<ZDOID, (uint, bool[])>();
        private static readonly List<ZDO> near = new List<ZDO>();

        // True if somebody has worked the ground around here. False for a zone
        // whose map isn't loaded or can't be read. The other protections then
        // decide on their own.
        public static bool Worked(Vector3 pos)
        {
            Vector2s zone = ZoneSystem.GetZone(pos);
            Vector3 centre = ZoneSystem.GetZonePos(zone);
            near.Clear();
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0), near);
            foreach (ZDO zdo in near)
            {
                if (zdo.GetPrefab() != CompilerHash || ZoneSystem.GetZone(zdo.GetPosition()) != zone)
                    continue;
                bool[] mask = Painted(zdo);
                if (mask == null)
                    return false;
                // One grid point per metre, with the zone centre at grid point
                // 32. Two points either way are checked.
                int cx = Mathf.RoundToInt(pos.x - (centre.x - 32));
                int cz = Mathf.RoundToInt(pos.z - (centre.z - 32));
                for (int z = cz - 2; z <= cz + 2; z++)
                for (int x = cx - 2; x <= cx + 2; x++)
                    if (x >= 0 && z >= 0 && x < W && z < W && mask[z * W + x])
                        return true;
                return false;
            }
            return false;
        }

        // One read of a zone's map per data revision. Many stumps in one zone
        // must not mean many readings. The revision is the game's own counter,
        // so a newly paved path is picked up on the next look.
        private static bool[] Painted(ZDO zdo)
        {
            uint version = zdo.DataRevision;
            if (cache.TryGetValue(zdo.m_uid, out var hit) && hit.version == version)
                return hit.mask;
            bool[] mask = null;
            try { mask = Decode(zdo.GetByteArray(ZDOVars.s_TCData)); }
            catch (Exception e) { ZLog.LogWarning("Regrove: terrain data not understood: " + e.Message); }
            if (cache.Count > 2000)
                cache.Clear();
            cache[zdo.m_uid] = (version, mask);
            return mask;
        }

        // True where the paint is human-made, or null if nothing is.
        private static bool[] Decode(byte[] blob)
        {
            if (blob == null || blob.Length == 0) return null;
            using (var gzip = new GZipStream(new MemoryStream(blob), CompressionMode.Decompress))
            using (var r = new BinaryReader(gzip))
            {
                r.ReadInt32(); r.ReadInt32();
                r.ReadSingle(); r.ReadSingle(); r.ReadSingle(); r.ReadSingle();

                // Height grid: a flag per vertex, then two values when it is set.
                int n = r.ReadInt32();
                if (n != N) throw new InvalidDataException("height grid of " + n);
                for (int i = 0; i < n; i++)
                {
                    if (!r.ReadBoolean()) continue;
                    r.ReadSingle(); r.ReadSingle();
                }

                // Paint grid: a flag per vertex, then four channels when it is set.
                int m = r.ReadInt32();
                if (m != N) throw new InvalidDataException("paint grid of " + m);
                var mask = new bool[N];
                bool any = false;
                for (int i = 0; i < m; i++)
                {
                    if (!r.ReadBoolean()) continue;
                    float pa = r.ReadSingle(), pb = r.ReadSingle(), pc = r.ReadSingle(); r.ReadSingle();
                    if (pa > PAINTED || pb > PAINTED || pc > PAINTED) { mask[i] = any = true; }
                }
                return any ? mask : null;
            }
        }
    }
}
