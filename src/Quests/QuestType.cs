namespace ValheimDynasty.Quests;

/// <summary>What a job asks for; saved as an int in the quest record.</summary>
internal enum QuestType { Deliver, Hunt, Bandits, Rescue }

/// <summary>Where a job stands; saved as an int in the quest record.</summary>
internal enum QuestState { Open, Active, Done, Failed }
