using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimDynasty.Camps;
using ValheimDynasty.Core;
using ValheimDynasty.Villagers;

namespace ValheimDynasty.Villages
{
    // Moves a village's core buildings to new ground by translating them all by the same
    // vector - the buildings keep their shape and their positions relative to each other,
    // so the layout the villagers work with is still true afterwards.
    internal static class VillageMover
    {
        public static bool FindSpot(VillageInfo v, out Vector3 spot)
        {
            spot = Vector3.zero;
            float water = ZoneSystem.instance.m_waterLevel;
            // Rings from 60 to 110 m in 10 m steps, 24 bearings 15° apart. The first spot that
            // passes is taken, so nearer rings come first.
            for (float dist = 60f; dist <= 110f; dist += 10f)
            {
                for (int i = 0; i < 24; i++)
                {
                    Vector3 d = Quaternion.Euler(0f, i * 15f, 0f) * Vector3.forward * dist;
                    // Generated world height, not edited terrain.
                    Vector3 p = v.Center + d; p.y = WorldGenerator.instance.GetHeight(p);
                    string named;
                    if (p.y < water + 2f) continue;
                    if (WorldGenerator.instance.GetBiome(p) != Heightmap.Biome.Meadows) continue;
                    if (!ZoneSystem.instance.IsZoneLoaded(p)) continue;
                    if (!CampSim.Flat(p, 16f, 2f)) continue;
                    if (Landmarks.OnTop(p, out named)) continue;
                    bool clash = false;
                    foreach (VillageInfo o in VillageInfo.All())
                        if (o.Id != v.Id && Vector3.Distance(o.Center, p) < o.Radius + v.Radius) clash = true;
                    foreach (CampInfo c in CampInfo.All())
                        if (Vector3.Distance(c.Center, p) < v.Radius + 30f) clash = true;
                    if (clash) continue;
                    spot = p;
                    return true;
                }
            }
            return false;
        }

        // Returns a one-line summary.
        public static string Move(VillageInfo v, Vector3 to)
        {
            if (!ZoneSystem.instance.IsZoneLoaded(to))
                return "That spot isn't loaded; stand closer to it.";
            // Only the horizontal shift is used. Each piece and home is re-set on the ground at
            // its new place.
            to.y = ZoneSystem.instance.GetGroundHeight(to);
            Vector3 from = v.Center;
            Vector3 delta = to - from; delta.y = 0f;
            float rs = v.Radius * v.Radius;
            int moved = 0, freed = 0;
            var hallPieces = new List<Piece>();
            foreach (Piece p in UnityEngine.Object.FindObjectsOfType<Piece>())
            {
                if (p == null) continue;
                Vector3 d = p.transform.position - from; d.y = 0f;
                if (d.sqrMagnitude > rs) continue;
                // Player-built pieces (non-zero creator) stay put, except the totem.
                if (p.GetComponent<VillageTotem>() == null && p.GetCreator() != 0L) continue;
                if (p.GetComponent<Plant>() != null) continue;
                string name = Utils.GetPrefabName(p.gameObject);
                // Hall pieces are gathered here and taken down after the centre moves.
                if (name == "wood_pole2" || name == "wood_floor") { hallPieces.Add(p); continue; }
                Vector3 world = p.transform.position;
                Vector3 np = world + delta;
                // Keep the same height-above-ground as before so nothing nests into a slope.
                np.y = ZoneSystem.instance.GetGroundHeight(np) + (world.y - ZoneSystem.instance.GetGroundHeight(world));
                VillageLayout.Move(p.gameObject, new VillageLayout.Slot { Pos = np, Rot = p.transform.rotation });
                moved++;
            }
            foreach (VillagerCharacter villager in VillagerCharacter.All)
            {
                // Camp villagers belong to their camp and keep their homes.
                if (villager == null || villager.IsDead() || !string.IsNullOrEmpty(villager.CampId)) continue;
                Vector3 h = villager.Home;
                Vector3 hd = h - from; hd.y = 0f;
                if (hd.sqrMagnitude > rs) continue;
                ZNetView hzn = villager.GetComponent<ZNetView>();
                // Ownership is taken before the ZDO is written, so the new home is set by the
                // owner.
                hzn.ClaimOwnership();
                Vector3 hh = h + delta; hh.y = ZoneSystem.instance.GetGroundHeight(hh);
                hzn.GetZDO().Set("vdyn_home", hh);
            }
            // The new centre is saved, the old spot's ground level forgotten (the next hand decides
            // one at the new centre), and caches are dropped, before Dismantle and Tidy run, so
            // they work from the new centre.
            v.Center = to;
            ModData.ServerApply(v.Key, v.Serialize());
            ModData.ServerApply(VillageGround.Key(v.Id), null);
            VillageInfo.Invalidate();
            WorldScan.Invalidate<Container>(); WorldScan.Invalidate<Fireplace>();
            WorldScan.Invalidate<Piece>(); WorldScan.Invalidate<CookingStation>();
            VillagerPlaces.Invalidate();
            // The hall pieces are taken down to be rebuilt at the new centre.
            foreach (Piece p in hallPieces) { VillageLayout.Dismantle(p, to, v.Radius); freed++; }
            string tidied = VillageLayout.Tidy(to, v.Radius);
            string summary = $"Moved {v.Name} {delta.magnitude:0} m: {moved} building(s) moved, {freed} hall piece(s) taken down to rebuild. {tidied}";
            DynastyPlugin.Log.LogInfo(summary);
            return summary;
        }
    }
}
