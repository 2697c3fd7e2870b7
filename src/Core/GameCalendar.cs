using System;
using UnityEngine;

namespace ValheimDynasty.Core
{
    /// <summary>
    /// Valheim has no real calendar, so this module counts its own timeline: whole days of networked world time
    /// since Day 1, and derives the year, season and day-of-season from that with a fixed rule, so all code agrees
    /// on what "today" means.
    /// </summary>
    internal sealed class GameCalendar : IModule
    {
        public static long Day { get; private set; }
        public static long Year { get; private set; }
        public static Season Season { get; private set; }
        public static int DayOfSeason { get; private set; }
        public static bool Valid { get; private set; }

        public static GameCalendar Instance { get; private set; }

        public string Name => "Calendar";
        public bool Enabled => ModConfig.EnableCalendar.Value;

        /// <summary>
        /// A computed day is always at least 1, so -1 makes the first tick after a reset publish.
        /// </summary>
        private long _lastDay = -1L;
        private Season _lastSeason;
        private long _lastYear = -1L;

        public void Init()
        {
            Instance = this;
            // The world cleared: the days counter resets with it.
            EventBus.Subscribe<WorldDataUnloadedEvent>(_ => ResetState());
            // Configs synced: publish the season again on the next tick.
            EventBus.Subscribe<ConfigSyncedEvent>(_ => _lastYear = -1L);
        }

        public void Tick(float dt)
        {
            if (!GameApi.InWorld || EnvMan.instance == null)
            {
                if (Valid)
                {
                    // Resets once on leaving. Later ticks outside a world return without touching
                    // state.
                    ResetState();
                }
                return;
            }

            // Recomputed from NetTime every tick, so moving the network clock moves the calendar
            // with no other state to fix.
            Compute(GameApi.NetTime, GameApi.DayLengthSeconds, ModConfig.DaysPerSeason.Value,
                out long day, out long year, out Season season, out int dayOfSeason);

            Day = day;
            Year = year;
            Season = season;
            DayOfSeason = dayOfSeason;
            Valid = true;

            // Events fire after all static properties are set, so handlers read the new date.
            if (day != _lastDay)
            {
                _lastDay = day;
                EventBus.Publish(new DayChangedEvent(day));
            }
            if (season != _lastSeason || year != _lastYear)
            {
                _lastSeason = season;
                _lastYear = year;
                EventBus.Publish(new SeasonChangedEvent(season, year));
            }
        }

        public void OnDisabled() => ResetState();

        public void Shutdown() => ResetState();

        private void ResetState()
        {
            Valid = false;
            _lastDay = -1L;
            _lastYear = -1L;
        }

        /// <summary>
        /// Pure date math, separated so it can be checked without a running game: whole days of world time since
        /// Day 1; a brand-new world is Day 1 of Year 1, day 1 of the first season.
        /// </summary>
        public static void Compute(double netTimeSeconds, double dayLengthSeconds, int daysPerSeason,
            out long day, out long year, out Season season, out int dayOfSeason)
        {
            // A zero day length or zero days per season would divide by zero. Negative time would
            // give Day 0 or less.
            if (dayLengthSeconds <= 0d)
            {
                dayLengthSeconds = 1800d;
            }
            if (daysPerSeason < 1)
            {
                daysPerSeason = 1;
            }
            if (netTimeSeconds < 0d)
            {
                netTimeSeconds = 0d;
            }

            // Example: with 1800 s days and 10 days per season, a year is 40 days. A net time of
            // 72,000 s gives wholeDay 40, which is Day 41, Year 2, season index 0, day 1.
            long wholeDay = (long)Math.Floor(netTimeSeconds / dayLengthSeconds);
            long yearLength = daysPerSeason * 4L;

            day = wholeDay + 1L;
            year = wholeDay / yearLength + 1L;
            long inYear = wholeDay % yearLength;
            // inYear is below 4 × daysPerSeason, so the season index is always 0 to 3.
            season = (Season)(inYear / daysPerSeason);
            dayOfSeason = (int)(inYear % daysPerSeason) + 1;
        }

        public static string Describe()
        {
            if (!Valid)
            {
                return "not running";
            }
            // The season prints by its enum name.
            return string.Format("Year {0}, {1} day {2} (day {3})", Year, Season, DayOfSeason, Day);
        }
    }
}
