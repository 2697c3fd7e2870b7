/*
 * Keeps registered modules in a list and drives them through init, per-frame ticks and shutdown.
 * On every call TickAll checks each module's Enabled flag, runs OnDisabled when a running module
 * turns off, initializes lazily and then ticks. Every exception goes through Fail, which counts it
 * and faults the entry once the count reaches MaxErrors. Faulted entries are skipped by TickAll
 * for the rest of the session, and Describe reports each entry's name, state and last error.
 */
using System;
using System.Collections.Generic;

namespace ValheimDynasty.Core
{
    // The host runs modules in registration order (the order is the dependency order) and
    // quarantines any module that keeps faulting, disabling it for the session.
    internal sealed class ModuleHost
    {
        /// <summary>
        /// The error count is never reset, so five failures spread over a whole session fault a
        /// module just as five in a row do.
        /// </summary>
        private const int MaxErrors = 5;

        private sealed class Entry
        {
            public IModule Module;
            public bool Initialized;
            public int Errors;
            public ModuleState State;
            public string LastError;
        }

        private readonly List<Entry> _entries = new List<Entry>();

        public void Register(IModule module)
        {
            // Entries start Disabled, and the first tick where Enabled is true makes them Running.
            _entries.Add(new Entry { Module = module, State = ModuleState.Disabled });
        }

        public void InitAll()
        {
            foreach (var e in _entries) TryInit(e);
        }

        public void TickAll(float dt)
        {
            foreach (var e in _entries)
            {
                if (e.State == ModuleState.Faulted) continue;

                bool enabled = SafeEnabled(e);
                if (!enabled)
                {
                    if (e.State == ModuleState.Running && e.Initialized)
                    {
                        try { e.Module.OnDisabled(); } catch (Exception ex) { Safe.Report($"Module {e.Module.Name} OnDisabled", ex); }
                    }
                    // SafeEnabled may have just faulted the entry, so Faulted must not be
                    // overwritten here.
                    if (e.State != ModuleState.Faulted) e.State = ModuleState.Disabled;
                    continue;
                }

                // Covers entries that InitAll didn't initialize. A failed Init faults the entry at
                // once, so this is attempted only once.
                if (!e.Initialized && !TryInit(e)) continue;

                e.State = ModuleState.Running;
                try
                {
                    // A Tick throw below the limit leaves the entry Running, so it is ticked again
                    // on the next call.
                    e.Module.Tick(dt);
                }
                catch (Exception ex)
                {
                    Fail(e, "Tick", ex);
                }
            }
        }

        public void ShutdownAll()
        {
            // Faulted modules that had initialized still get Shutdown.
            foreach (var e in _entries)
                if (e.Initialized)
                    try { e.Module.Shutdown(); } catch (Exception ex) { Safe.Report($"Module {e.Module.Name} Shutdown", ex); }
        }

        public List<ModuleStatus> Describe()
        {
            var result = new List<ModuleStatus>(_entries.Count);
            foreach (var e in _entries)
                result.Add(new ModuleStatus(e.Module.Name, e.State, e.LastError));
            return result;
        }

        private bool TryInit(Entry e)
        {
            if (e.Initialized) return true;
            try
            {
                e.Module.Init();
                e.Initialized = true;
                return true;
            }
            catch (Exception ex)
            {
                // Setting Errors to the limit first means Fail's increment takes it from 5 to 6,
                // past MaxErrors, so an Init failure faults immediately.
                e.Errors = MaxErrors;
                Fail(e, "Init", ex);
                return false;
            }
        }

        private bool SafeEnabled(Entry e)
        {
            try { return e.Module.Enabled; }
            catch (Exception ex) { Fail(e, "Enabled", ex); return false; }
        }

        private void Fail(Entry e, string stage, Exception ex)
        {
            e.Errors++;
            e.LastError = $"{stage}: {ex.Message}";
            Safe.Report($"Module {e.Module.Name} {stage}", ex);

            if (e.Errors >= MaxErrors)
            {
                e.State = ModuleState.Faulted;
                DynastyPlugin.Log.LogError($"Module '{e.Module.Name}' disabled for this session after repeated errors. The rest of the mod keeps running.");
            }
        }
    }
}
