/*
 * Every 20 seconds of daytime it rolls a chance scaled so the expected number of spawns per game
 * day matches WanderersPerDay. It holds back when MaxNearby wanderers are already within 150
 * units. Spawn tries up to 12 random points in a ring around the player, and turns the first
 * villager spawned there into a wanderer.
 */
using UnityEngine;
using ValheimDynasty.Core;
using ValheimDynasty.Raids;
using ValheimDynasty.Villages;
using ValheimDynasty.Villagers;

namespace ValheimDynasty.Recruitment
{
    // Wanderers walk in from the wilds near the player, a few per day of play, quieter when
    // many are already about. Only over land near no village.
    internal static class WandererSpawner
    {
        private static float _next;

        public static void Tick()
        {
            if (!RecruitConfig.EnableWanderers.Value) return;
            if (Player.m_localPlayer == null || VillagerPrefab.Prefab == null) return;
            if (Time.time < _next) return;
            // The timer is pushed forward before the night and chance checks, so checks stay 20
            // seconds apart even when they fail.
            _next = Time.time + 20f;

            if (EnvMan.IsNight()) return; // they walk in the daytime
            // With 3 per day and a 1800-second day, the chance is 3 × 20 / 1800 ≈ 0.033. Over the
            // day's 90 checks, that averages about 3 spawns.
            float chance = RecruitConfig.WanderersPerDay.Value * 20f / (float)GameApi.DayLengthSeconds;
            if (UnityEngine.Random.value > chance) return;
            if (Nearby(Player.m_localPlayer.transform.position, 150f) >= RecruitConfig.MaxNearby.Value) return;
            Spawn(Player.m_localPlayer.transform.position, 55f, 85f);
        }

        public static int Nearby(Vector3 p, float r)
        {
            int n = 0;
            foreach (VillagerCharacter v in VillagerCharacter.All)
                if (v != null && v.IsWanderer && (v.transform.position - p).sqrMagnitude < r * r) n++;
            return n;
        }

        public static bool GoodSpot(Vector3 p)
        {
            if (ZoneSystem.instance == null || WorldGenerator.instance == null) return false;
            // The ground must be at least 0.5 above water level.
            if (ZoneSystem.instance.GetGroundHeight(p) < ZoneSystem.instance.m_waterLevel + 0.5f) return false;
            Heightmap.Biome b = WorldGenerator.instance.GetBiome(p);
            if (b != Heightmap.Biome.Meadows && b != Heightmap.Biome.BlackForest) return false;
            // Only Meadows or Black Forest ground outside every village qualifies.
            return VillageInfo.At(p) == null;
        }

        public static VillagerCharacter Spawn(Vector3 around, float min, float max)
        {
            // The loop gives up after 12 bad spots, and a failed prefab spawn ends it with no
            // retry.
            for (int i = 0; i < 12; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                Vector3 p = around + dir * UnityEngine.Random.Range(min, max);
                if (!GoodSpot(p)) continue;
                // The villager is placed 0.3 above the ground.
                p.y = ZoneSystem.instance.GetGroundHeight(p) + 0.3f;
                VillagerCharacter v = VillagerPrefab.Spawn(p, p);
                if (v == null) return null;
                Wanderer.MakeWanderer(v);
                return v;
            }
            return null;
        }
    }
}
