/*
 * Tracks hunger, thirst and energy for the local player and turns them into prompts, status
 * effects and damage. Tick runs the loop: it loads state when a player appears, resets needs once
 * on death, drains or restores needs from elapsed game-clock time, handles the drink key, toggles
 * status effects, applies periodic damage while hunger or thirst is empty, and saves every five
 * seconds. NeedsState holds the three values clamped to 0..100 and round-trips them through a
 * versioned semicolon string. That string lives in the player's m_customData dictionary, or in a
 * per-instance fallback dictionary when that field cannot be reached. OnConsumed is a static entry
 * point that only acts while Instance and State are set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimDynasty.Core;

namespace ValheimDynasty.Needs
{
    /// <summary>
    /// Hunger / Thirst / Energy ("Rest") for the local player:
    /// short prompts when low or empty, status effects while a need is low,
    /// and damage over time while hunger or thirst is empty.
    /// Food restores hunger from its health and stamina values; drinks restore thirst.
    /// </summary>
    internal sealed class NeedsModule : IModule
    {
        /// <summary>
        /// Key of the serialized NeedsState inside the player's custom data dictionary; Load reads
        /// it and Save writes it.
        /// </summary>
        private const string SaveKey = "vdyn_needs";

        // Reflection against the game's own odd corners. Resolved once and cached, and
        // the calls below go through Safe.Run / Safe.Get so a renamed member degrades to
        // "this feature stops working" instead of a NullReferenceException in the tick.
        private static readonly FieldInfo CustomDataField = AccessTools.Field(typeof(Player), "m_customData");
        /// <summary>
        /// Used by Hurt only for non-lethal damage; when null, every hit goes through the HitData
        /// path instead.
        /// </summary>
        private static readonly MethodInfo SetHealthMethod = AccessTools.Method(typeof(Character), "SetHealth", new[] { typeof(float) });
        /// <summary>
        /// When null, NotifyChanged skips notification and the prefab swap is still made.
        /// </summary>
        private static readonly MethodInfo InventoryChanged = AccessTools.Method(typeof(Inventory), "Changed");

        /// <summary>
        /// The player whose state is loaded; comparing it to Player.m_localPlayer each tick detects
        /// entering or leaving a world.
        /// </summary>
        private Player _player;
        private float _saveTimer;
        private float _damageTimer;
        private float _warnTimer;
        private float _drinkCooldown;
        /// <summary>
        /// Makes the death reset run once per death rather than on every tick spent dead.
        /// </summary>
        private bool _wasDead;
        /// <summary>
        /// Overwritten when a player is first seen, before AdvanceTime ever reads it.
        /// </summary>
        private double _lastNetTime = -1;

        public static NeedsModule Instance { get; private set; }

        /// <summary>The local player's current needs; null outside a world.</summary>
        public static NeedsState State { get; private set; }

        public string Name => "Needs";
        public bool Enabled => NeedsConfig.Enable.Value;

        /// <summary>
        /// Without the field, Data always returns _fallbackStore, which lasts only as long as this
        /// module instance.
        /// </summary>
        public void Init()
        {
            Instance = this;
            if (CustomDataField == null)
            {
                DynastyPlugin.Log.LogWarning("Player.m_customData not found: needs will only last for this session.");
            }
        }

        /// <summary>
        /// AdvanceTime runs before effects and damage so both see this tick's values.
        /// </summary>
        public void Tick(float dt)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                if (_player != null)
                {
                    Save();          // the player left the world; nothing may be lost
                    _player = null;
                    State = null;
                }
                return;
            }

            // A newly seen player gets the saved state, or a full 100/100/100 state when nothing
            // valid is stored.
            if (p != _player)
            {
                _player = p;
                State = Load(p);
                _lastNetTime = GameApi.NetTime;   // a fresh session starts its own clock
                _wasDead = false;
            }

            if (p.IsDead())
            {
                if (!_wasDead)
                {
                    _wasDead = true;
                    // SetAll clamps, so a RespawnLevel outside 0..100 still yields valid needs.
                    State.SetAll(NeedsConfig.RespawnLevel.Value);
                    Save();                      // a crash before respawn must not undo the deed
                }
                // Moving the clock forward on every dead tick means time spent dead is never
                // drained after respawn.
                _lastNetTime = GameApi.NetTime;  // a death skips no time worth crediting
                return;
            }
            _wasDead = false;

            AdvanceTime(p);
            HandleDrinkKey(p, dt);
            ApplyStatusEffects(p);
            ApplyEmptyDamage(p, dt);

            _saveTimer += dt;
            // The timer is reset to zero rather than reduced by 5, so saves are at least five
            // seconds apart.
            if (_saveTimer >= 5f) { _saveTimer = 0f; Save(); }
        }

        public void OnDisabled()
        {
            Player p = Player.m_localPlayer;
            // Only the status effects are removed; State and the saved data are kept.
            if (p != null) RemoveAllEffects(p);
        }

        public void Shutdown() => Save();

        // --------------------------------------------------------------- the clock

        /// <summary>
        /// Needs advance with game time, so everything is derived from the shared clock
        /// rather than per-frame deltas: sleeping drains hunger and thirst at half rate and
        /// restores energy; sitting drains hunger and thirst and restores energy; walking
        /// drains all three; running or swimming drains thirst and energy harder.
        /// Large gaps while awake (load hitches, menus) are ignored.
        /// </summary>
        private void AdvanceTime(Player p)
        {
            // Example: if DayLengthSeconds were 1800 and 18 s passed asleep, days is 0.01; hunger
            // and thirst drain at 0.005 days' worth, and energy rises by 0.01 × 24 ×
            // SleepEnergyPerHour.
            double now = GameApi.NetTime;
            double elapsed = now - _lastNetTime;
            _lastNetTime = now;

            // The clock is already updated, so a non-advancing clock changes nothing.
            if (elapsed <= 0) return;

            bool sleeping = p.InBed();
            double dayLen = GameApi.DayLengthSeconds;
            // Sleep accepts any gap, since skipped time counts; an awake gap over 120 s is dropped
            // entirely, and because _lastNetTime is already updated that time is never credited.
            if (!sleeping && elapsed > 120) return;   // tick hitch; don't treat as waiting

            double days = elapsed / dayLen;
            if (sleeping)
            {
                // Energy rate 0, multiplier 1 and awake false, so only hunger and thirst fall, at
                // half rate.
                State.Drain(days * 0.5, NeedsConfig.HungerPerDay.Value, NeedsConfig.ThirstPerDay.Value,
                            0, 1, false);
                State.Rest((float)(days * 24 * NeedsConfig.SleepEnergyPerHour.Value));
                return;
            }

            // Sitting or being attached to anything but a ship counts as resting; on a ship the
            // walking drain below applies.
            if (p.IsSitting() || (p.IsAttached() && !p.IsAttachedToShip()))
            {
                State.Drain(days, NeedsConfig.HungerPerDay.Value, NeedsConfig.ThirstPerDay.Value, 0, 1, false);
                // The "Resting" effect doubles sitting recovery.
                bool resting = p.GetSEMan() != null && p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectResting);
                State.Rest((float)(days * 24 * NeedsConfig.SitEnergyPerHour.Value * (resting ? 2f : 1f)));
                return;
            }

            // The multiplier reaches thirst and energy only; hunger drains at its base rate.
            float mult = p.IsRunning() || p.IsSwimming() ? NeedsConfig.RunMultiplier.Value : 1f;
            State.Drain(days, NeedsConfig.HungerPerDay.Value, NeedsConfig.ThirstPerDay.Value,
                        NeedsConfig.EnergyPerDay.Value, mult, true);
        }

        // ---------------------------------------------------------------- consuming

        /// <summary>Called with the item being eaten or drunk.</summary>
        public static void OnConsumed(Player p, ItemDrop.ItemData item)
        {
            // Ignores consumption while the module is disabled, outside a world, by another
            // player, or with no item data.
            if (Instance == null || State == null || !NeedsConfig.Enable.Value) return;
            if (p != Player.m_localPlayer || item == null || item.m_shared == null) return;

            ItemDrop.ItemData.SharedData sd = item.m_shared;
            // Lower-cased so the soup, stew and broth checks are case-insensitive substring
            // matches.
            string name = (sd.m_name ?? string.Empty).ToLowerInvariant();
            float food = sd.m_food, stamina = sd.m_foodStamina;

            // Example: food 30, stamina 20, multiplier 1 gives +50 hunger; a name containing
            // "stew" also gives +15 thirst. The return keeps the +20 drink branch off all food.
            if (food > 0f || stamina > 0f)
            {
                State.Eat(food, stamina, NeedsConfig.FoodMultiplier.Value);
                if (name.Contains("soup") || name.Contains("stew") || name.Contains("broth"))
                {
                    State.Drink(15f);
                }
                return;
            }

            // Non-food items with a consume effect count as a drink.
            if (sd.m_consumeStatusEffect != null)
            {
                State.Drink(20f);
            }
        }

        // -------------------------------------------------------- drinking from water

        private void HandleDrinkKey(Player p, float dt)
        {
            if (_drinkCooldown > 0) _drinkCooldown -= dt;
            // The one-second cooldown is set before the outcome is known, so even a "not thirsty"
            // press uses it.
            if (!Input.GetKeyDown(NeedsConfig.DrinkKey.Value) || _drinkCooldown > 0 || IsTyping()) return;
            _drinkCooldown = 1f;

            if (p.InWater())
            {
                // In water, every empty waterskin is filled whether or not the player is thirsty.
                int filled = FillWaterskins(p);
                bool wasThirsty = State.Thirst < 99.5f;
                if (wasThirsty) State.Drink(NeedsConfig.DrinkAmount.Value);
                string msg = wasThirsty ? "You drink the water." : "You're not thirsty.";
                if (filled > 0) msg += filled == 1 ? " Filled 1 waterskin." : $" Filled {filled} waterskins.";
                p.Message(MessageHud.MessageType.Center, msg);
                return;
            }

            // Thirst is checked first so a full waterskin is not emptied when drinking would add
            // almost nothing.
            if (State.Thirst >= 99.5f)
            {
                p.Message(MessageHud.MessageType.Center, "You're not thirsty.");
            }
            else if (DrinkFromWaterskin(p))
            {
                State.Drink(NeedsConfig.DrinkAmount.Value);
                p.Message(MessageHud.MessageType.Center, "You drink from your waterskin.");
            }
            else
            {
                p.Message(MessageHud.MessageType.Center, "No water. Stand in water, or carry a full waterskin.");
            }
        }

        private static int FillWaterskins(Player p)
        {
            GameObject full = NeedsItems.Prefab(NeedsItems.WaterskinFull);
            if (full == null) return 0;
            int count = 0;
            Inventory inv = p.GetInventory();
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            // Counts matching inventory entries, not stack sizes, and converts every empty
            // waterskin found.
            for (int i = 0; i < items.Count; i++)
            {
                if (NeedsItems.Is(items[i], NeedsItems.WaterskinEmpty))
                {
                    Swap(items[i], full);
                    count++;
                }
            }
            // One notification covers all the swaps.
            if (count > 0) NotifyChanged(inv);
            return count;
        }

        private static bool DrinkFromWaterskin(Player p)
        {
            GameObject empty = NeedsItems.Prefab(NeedsItems.WaterskinEmpty);
            if (empty == null) return false;
            Inventory inv = p.GetInventory();
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                // Only the first full waterskin found is emptied per drink.
                if (NeedsItems.Is(items[i], NeedsItems.WaterskinFull))
                {
                    Swap(items[i], empty);
                    NotifyChanged(inv);      // prefab swap doesn't touch inventory networking
                    return true;
                }
            }
            return false;
        }

        private static void Swap(ItemDrop.ItemData item, GameObject prefab)
        {
            // Inventory items are instances of a shared definition; swapping the definition
            // changes what the stack is without losing the extra instance data.
            ItemDrop d = prefab.GetComponent<ItemDrop>();
            // The same ItemData object stays in its slot; only its shared definition and drop
            // prefab are replaced.
            item.m_shared = d.m_itemData.m_shared;
            item.m_dropPrefab = prefab;
        }

        /// <summary>
        /// Built once from the Changed method's parameters; an empty array means the method takes
        /// none.
        /// </summary>
        private static object[] _changedArgs;     // resolved once; usually just () but versions differ

        private static object[] ChangedArgs()
        {
            // A zero-length cache is returned as null so Invoke receives no argument array.
            if (_changedArgs != null) return _changedArgs.Length > 0 ? _changedArgs : null;
            ParameterInfo[] ps = InventoryChanged.GetParameters();
            _changedArgs = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                // Each parameter gets its declared default, or else its type's default: zero or
                // false for value types, null for reference types.
                _changedArgs[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue
                    : ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null;
            }
            return _changedArgs.Length > 0 ? _changedArgs : null;
        }

        private static void NotifyChanged(Inventory inv)
        {
            // Inventory.Changed() is how the game learns the inventory's contents changed.
            if (InventoryChanged != null)
            {
                Safe.Run("NeedsModule.InventoryChanged", () => InventoryChanged.Invoke(inv, ChangedArgs()));
            }
        }

        /// <summary>
        /// True while the console, a text prompt, the menu, the inventory or the map is open, or
        /// chat has focus; false if the check itself fails.
        /// </summary>
        private static bool IsTyping() =>
            Safe.Get("NeedsModule.IsTyping", () =>
                Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()
                || Minimap.IsOpen() || (Chat.instance != null && Chat.instance.HasFocus()), false);

        // ----------------------------------------------------------------- effects

        private static void ApplyStatusEffects(Player p)
        {
            // Each need is compared on its own, strictly below the threshold, so sitting exactly
            // at it adds no effect.
            float low = NeedsConfig.LowThreshold.Value;
            SetEffect(p, NeedsItems.HungryHash, State.Hunger < low);
            SetEffect(p, NeedsItems.ThirstyHash, State.Thirst < low);
            SetEffect(p, NeedsItems.ExhaustedHash, State.Energy < low);
        }

        private static void SetEffect(Player p, int hash, bool on)
        {
            // A hash of 0 means the effect is not available and is skipped.
            if (hash == 0) return;
            SEMan man = p.GetSEMan();
            if (man == null) return;
            bool has = man.HaveStatusEffect(hash);
            // Adding or removing only on a change keeps a present effect from being re-added every
            // tick.
            if (on && !has) man.AddStatusEffect(hash, true, 0, 0f, -1);
            else if (!on && has) man.RemoveStatusEffect(hash, true);
        }

        private static void RemoveAllEffects(Player p)
        {
            SetEffect(p, NeedsItems.HungryHash, false);
            SetEffect(p, NeedsItems.ThirstyHash, false);
            SetEffect(p, NeedsItems.ExhaustedHash, false);
        }

        // ------------------------------------------------------------ empty penalties

        private void ApplyEmptyDamage(Player p, float dt)
        {
            float rate = NeedsConfig.EmptyDamagePerMinute.Value;
            // Only hunger and thirst count; empty energy causes no damage, and a non-positive rate
            // turns damage off.
            int empties = (State.Hunger <= 0 ? 1 : 0) + (State.Thirst <= 0 ? 1 : 0);
            if (empties == 0 || rate <= 0)
            {
                _damageTimer = 0;
                return;
            }

            _warnTimer -= dt;
            // The warn timer starts at zero, so the first empty tick warns immediately, then every
            // 30 seconds while empty.
            if (_warnTimer <= 0)
            {
                _warnTimer = 30f;
                string what = State.Hunger <= 0 && State.Thirst <= 0 ? "starving and dehydrated"
                            : State.Hunger <= 0 ? "starving" : "dehydrated";
                p.Message(MessageHud.MessageType.Center, "You are " + what + "!");
            }

            _damageTimer += dt;
            if (_damageTimer < 5f) return;   // applied as one hit every 5s
            // Example: rate 6 per minute, both needs empty, timer 5.02 gives 6 / 60 × 5.02 × 2 ≈
            // 1.004 damage.
            float dmg = rate / 60f * _damageTimer * empties;
            _damageTimer = 0;
            Hurt(p, dmg);
        }

        private static void Hurt(Player p, float amount)
        {
            float hp = p.GetHealth();
            // Non-lethal damage sets health directly through SetHealth and leaves at least 0.5
            // health.
            if (SetHealthMethod != null && hp - amount > 0.5f)
            {
                Safe.Run("NeedsModule.SetHealth", () => SetHealthMethod.Invoke(p, new object[] { hp - amount }));
                return;
            }
            HitData hit = new HitData();
            // Example: hp 3 and amount 5 leave -2, so the hit deals 3 × 10 + 1000 = 1030 damage.
            hit.m_damage.m_damage = hp - amount > 0.5f ? amount : hp * 10 + 1000f;   // fallback: out-damage death
            hit.m_point = p.GetCenterPoint();
            p.Damage(hit);
        }

        // ---------------------------------------------------------------- storage

        private readonly Dictionary<string, string> _fallbackStore = new Dictionary<string, string>();

        private NeedsState Load(Player p)
        {
            Dictionary<string, string> data = Data(p);
            string raw;
            NeedsState s;
            // A null dictionary, a missing key or an unparsable string all give a fresh full
            // state.
            if (data != null && data.TryGetValue(SaveKey, out raw) && NeedsState.TryParse(raw, out s)) return s;
            return new NeedsState();
        }

        private void Save()
        {
            // With no loaded player or state, nothing is written.
            if (_player == null || State == null) return;
            Dictionary<string, string> data = Data(_player);
            if (data != null) data[SaveKey] = State.Serialize();
        }

        /// <summary>
        /// A missing field uses the fallback store; the cast yields null when the field holds
        /// another type, and Load and Save both check for null.
        /// </summary>
        private Dictionary<string, string> Data(Player p) =>
            CustomDataField == null
                ? _fallbackStore
                : Safe.Get("NeedsModule.CustomData", () => CustomDataField.GetValue(p) as Dictionary<string, string>, _fallbackStore);

        public static string Describe()
        {
            // Values are rounded to whole percentages.
            return State == null ? "no local player"
                : $"Hunger {State.Hunger:0}%, Thirst {State.Thirst:0}%, Energy {State.Energy:0}%";
        }

        public static void DebugSet(float hunger, float thirst, float energy)
        {
            if (State == null) return;
            // Clamped values take effect at once and are written at the next save.
            State.Hunger = NeedsState.Clamp(hunger);
            State.Thirst = NeedsState.Clamp(thirst);
            State.Energy = NeedsState.Clamp(energy);
        }
    }

    /// <summary>The three needs, always 0..100.</summary>
    internal sealed class NeedsState
    {
        public float Hunger = 100f;
        public float Thirst = 100f;
        public float Energy = 100f;
        public const float Max = 100f;

        /// <summary>
        /// Used by every mutator and by TryParse, so stored values stay within 0..100.
        /// </summary>
        public static float Clamp(float v) => v < 0 ? 0 : (v > Max ? Max : v);

        /// <summary>
        /// Drain over <paramref name="days"/> of game time. Energy only drains while awake;
        /// <paramref name="activityMultiplier"/> applies to thirst and energy (walking, running).
        /// </summary>
        public void Drain(double days, float hungerPerDay, float thirstPerDay, float energyPerDay,
                         float activityMultiplier, bool awake)
        {
            // Example: days 0.5, thirstPerDay 40 and multiplier 1.5 lower thirst by 30.
            if (days <= 0) return;
            Hunger = Clamp(Hunger - (float)(days * hungerPerDay));
            Thirst = Clamp(Thirst - (float)(days * thirstPerDay * activityMultiplier));
            if (awake) Energy = Clamp(Energy - (float)(days * energyPerDay * activityMultiplier));
        }

        /// <summary>Energy recovery.</summary>
        public void Rest(float amount) => Energy = Clamp(Energy + amount);

        // A food's health and stamina values (negatives ignored) restore hunger,
        // scaled by the config multiplier.
        public void Eat(float foodHealth, float foodStamina, float multiplier)
        {
            // Negative health or stamina values add nothing, so food never lowers hunger.
            Hunger = Clamp(Hunger + (Math.Max(0f, foodHealth) + Math.Max(0f, foodStamina)) * multiplier);
        }

        public void Drink(float amount) => Thirst = Clamp(Thirst + amount);

        public void SetAll(float v) => Hunger = Thirst = Energy = Clamp(v);

        /// <summary>
        /// Example: 87.5, 100 and 42.125 serialize as "1;87.5;100;42.125", with up to three
        /// decimals in invariant culture.
        /// </summary>
        public string Serialize() => string.Format(CultureInfo.InvariantCulture,
            "1;{0:0.###};{1:0.###};{2:0.###}", Hunger, Thirst, Energy);

        public static bool TryParse(string s, out NeedsState state)
        {
            state = null;
            if (string.IsNullOrEmpty(s)) return false;
            string[] f = s.Split(';');
            // Needs the version field "1" plus three values; fields after the fourth are ignored.
            if (f.Length < 4 || f[0] != "1") return false;
            if (!float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float h)) return false;
            if (!float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float t)) return false;
            if (!float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float e)) return false;
            // Loaded values are clamped, so an out-of-range save still yields a valid state.
            state = new NeedsState { Hunger = Clamp(h), Thirst = Clamp(t), Energy = Clamp(e) };
            return true;
        }
    }
}
