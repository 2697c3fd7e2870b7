using System;
using System.Collections.Generic;

namespace ValheimDynasty.Core
{
    /// <summary>
    /// A tiny typed pub/sub bus. This is how modules talk to each other without a web of hard references.
    ///
    /// Handlers are invoked through Safe.Run, so one subscriber throwing can't break publishing to the rest.
    /// Subscribers may publish back or change subscriptions, so Publish walks a snapshot of each handler list.
    /// </summary>
    internal static class EventBus
    {
        /// <summary>
        /// Keyed by the type argument T, not by the payload's runtime type. There is no lock, so
        /// all calls must come from one thread.
        /// </summary>
        private static readonly Dictionary<Type, List<Delegate>> Handlers = new Dictionary<Type, List<Delegate>>();

        public static void Subscribe<T>(Action<T> handler)
        {
            if (handler == null)
            {
                return;
            }
            List<Delegate> list;
            if (!Handlers.TryGetValue(typeof(T), out list))
            {
                list = new List<Delegate>();
                Handlers[typeof(T)] = list;
            }
            // Subscribing the same delegate twice is ignored, so it runs once per publish.
            // Delegates compare equal by target and method.
            if (!list.Contains(handler))
            {
                list.Add(handler);
            }
        }

        public static void Unsubscribe<T>(Action<T> handler)
        {
            List<Delegate> list;
            if (handler != null && Handlers.TryGetValue(typeof(T), out list))
            {
                // Removing a handler that was never added does nothing. An emptied list stays in
                // the dictionary, and Publish skips it.
                list.Remove(handler);
            }
        }

        public static void Publish<T>(T evt)
        {
            List<Delegate> list;
            if (!Handlers.TryGetValue(typeof(T), out list) || list.Count == 0)
            {
                return;
            }
            // This copy lets handlers subscribe, unsubscribe or publish during the loop. Changes
            // apply from the next Publish.
            Delegate[] snapshot = list.ToArray();
            foreach (Delegate d in snapshot)
            {
                Action<T> h = (Action<T>)d;
                // Each handler gets its own Safe.Run, so a throw in one is reported and the rest
                // still run.
                Safe.Run("EventBus:" + typeof(T).Name, () => h(evt));
            }
        }
    }

    // ---- Event payloads -------------------------------------------------------------------------

    /// <summary>Published when configs have been synced.</summary>
    internal readonly struct ConfigSyncedEvent
    {
        public readonly bool Initial;
        public ConfigSyncedEvent(bool initial) { Initial = initial; }
    }

    /// <summary>Published when a world's data file has been read.</summary>
    internal readonly struct WorldDataLoadedEvent
    {
        public readonly string World;
        public WorldDataLoadedEvent(string world) { World = world; }
    }

    /// <summary>Published when the world's data has been cleared on leaving it.</summary>
    internal readonly struct WorldDataUnloadedEvent
    {
    }

    /// <summary>Published when one mod-data entry changes.</summary>
    internal readonly struct ModDataChangedEvent
    {
        public readonly string Key;
        public readonly bool Removed;
        public ModDataChangedEvent(string key, bool removed) { Key = key; Removed = removed; }
    }

    /// <summary>Published when the calendar moves to a new day.</summary>
    internal readonly struct DayChangedEvent
    {
        public readonly long Day;
        public DayChangedEvent(long day) { Day = day; }
    }

    /// <summary>Published when the calendar moves to a new season or year.</summary>
    internal readonly struct SeasonChangedEvent
    {
        public readonly Season Season;
        public readonly long Year;
        public SeasonChangedEvent(Season season, long year) { Season = season; Year = year; }
    }
}
