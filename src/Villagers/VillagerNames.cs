/*
 * Picks villager first names from fixed male and female pools with a caller-supplied
 * System.Random, and holds a small table of hair colours. Pick draws uniformly from one pool.
 * PickUnique walks the pool from a random start and skips names already in the caller's taken set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimDynasty.Villagers;

internal static class VillagerNames
{
    private static readonly string[] Male =
    {
        "Arne", "Bjorn", "Eirik", "Gunnar", "Halfdan", "Ivar", "Knut", "Leif", "Orm",
        "Ragnar", "Sigurd", "Sten", "Torvald", "Ulf", "Vidar", "Asger", "Brand",
        "Einar", "Frode", "Hakon", "Ketil", "Njal", "Olaf", "Rolf", "Sven", "Toke",
        "Grim", "Hrafn", "Kol", "Yngvar",
    };
    private static readonly string[] Female =
    {
        "Astrid", "Bodil", "Dagny", "Eira", "Freydis", "Gudrun", "Helga", "Inga",
        "Jorunn", "Liv", "Ragnhild", "Sigrid", "Solveig", "Thora", "Ylva", "Asa",
        "Brynja", "Gyda", "Hild", "Ingrid", "Ragna", "Runa", "Signy", "Tove", "Unn",
        "Valdis", "Alfhild", "Embla", "Saga", "Yrsa",
    };

    public static string Pick(bool female, System.Random rng)
    {
        string[] pool = female ? Female : Male;
        return pool[rng.Next(pool.Length)];
    }

    public static readonly Vector3[] HairColors =
    {
        new Vector3(1f, 0.86f, 0.55f), new Vector3(0.75f, 0.55f, 0.3f),
        new Vector3(0.45f, 0.28f, 0.14f), new Vector3(0.18f, 0.12f, 0.08f),
        new Vector3(0.7f, 0.3f, 0.12f),
    };

    /// <summary>One name per villager, none repeated while the pool lasts.</summary>
    public static string PickUnique(bool female, System.Random rng, HashSet<string> taken)
    {
        string[] pool = female ? Female : Male;
        int start = rng.Next(pool.Length);
        for (int i = 0; i < pool.Length; i++)
        {
            // The modulo wraps the walk so each name is tried once. With 30 names and start 28,
            // the order is 28, 29, 0, 1 and so on up to 27.
            string candidate = pool[(start + i) % pool.Length];
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }

        // Nothing is added to taken here, so the caller must record the returned name for later
        // picks to avoid it.
        return pool[start]; // pool exhausted: accept a repeat
    }
}
