namespace ValheimDynasty.Villagers;

/// <summary>A villager's trade; stored as an int and cycled by count, so the order is fixed.</summary>
internal enum VillagerJob { None, Gatherer, Woodcutter, Miner, Hunter, Farmer, Cook, Guard }

/// <summary>What a villager is doing now; stored as an int, so the order is fixed.</summary>
internal enum VillagerActivity { Idle, Wandering, Working, GoingToFire, AtFire, GoingToBed, Sleeping, Sheltering, Fleeing, Fighting }
