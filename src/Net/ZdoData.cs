/*
 * Stores mod values on a networked object's ZDO under names with the "vdyn_" prefix. Every getter
 * returns the caller's fallback when the view is null, invalid or has no ZDO. Every setter writes
 * only through CanWrite, so only the peer that owns the object changes a value, and the returned
 * bool says whether the write happened. OwnershipTracker polls the same kind of view each frame
 * and raises an event when ownership flips, so other code can start or stop writing as this peer
 * gains or loses ownership.
 */
using System;
using UnityEngine;
using ValheimDynasty.Core;

namespace ValheimDynasty.Net
{
    /// <summary>Thin typed wrapper over direct ZDO string keys.
    /// No local dictionaries, no RPCs, no serialized attributes. ZDO ownership is the single
    /// concurrency primitive; only the owning peer writes a key.</summary>
    internal static class ZdoData
    {
        /// <summary>
        /// Each stored name gets this prefix, which keeps mod keys apart from other keys on the
        /// same ZDO.
        /// </summary>
        public const string Prefix = "vdyn_";

        /// <summary>
        /// Callers pass the bare name: Key("lost") gives "vdyn_lost", while passing an already
        /// prefixed name would produce "vdyn_vdyn_lost".
        /// </summary>
        public static string Key(string name) { return Prefix + name; }

        public static bool CanWrite(ZNetView view)
        {
            // The checks run in order, so IsValid and IsOwner are only called on a non-null view
            // and IsOwner only on a valid one.
            return view != null && view.IsValid() && view.IsOwner();
        }

        public static string GetString(ZNetView view, string name, string fallback = "")
        {
            // A destroyed or unregistered view gives null here, and the fallback is returned
            // without touching any ZDO.
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo == null ? fallback : zdo.GetString(Key(name), fallback);
        }

        public static int GetInt(ZNetView view, string name, int fallback = 0)
        {
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo == null ? fallback : zdo.GetInt(Key(name), fallback);
        }

        public static float GetFloat(ZNetView view, string name, float fallback = 0f)
        {
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo == null ? fallback : zdo.GetFloat(Key(name), fallback);
        }

        public static long GetLong(ZNetView view, string name, long fallback = 0L)
        {
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo == null ? fallback : zdo.GetLong(Key(name), fallback);
        }

        public static bool Set(ZNetView view, string name, string value)
        {
            // A non-owner gets false and the stored value stays unchanged, so callers can tell a
            // skipped write from a done one.
            if (!CanWrite(view)) return false;
            // Null is stored as an empty string, so a later GetString with the default fallback
            // reads "" either way.
            view.GetZDO().Set(Key(name), value ?? string.Empty);
            return true;
        }

        public static bool Set(ZNetView view, string name, int value)
        {
            if (!CanWrite(view)) return false;
            view.GetZDO().Set(Key(name), value);
            return true;
        }

        public static bool Set(ZNetView view, string name, float value)
        {
            if (!CanWrite(view)) return false;
            view.GetZDO().Set(Key(name), value);
            return true;
        }

        public static bool Set(ZNetView view, string name, long value)
        {
            if (!CanWrite(view)) return false;
            view.GetZDO().Set(Key(name), value);
            return true;
        }
    }

    /// <summary>Reactive wrapper around ZNetView.IsOwner(). Raises GainedOwnership when
    /// this client receives ownership and LostOwnership when it is taken away (disconnect,
    /// remote takeover).</summary>
    internal sealed class OwnershipTracker : MonoBehaviour
    {
        public event Action<OwnershipTracker> GainedOwnership;
        public event Action<OwnershipTracker> LostOwnership;

        public ZNetView View { get; private set; }
        /// <summary>
        /// Starts false, so a peer that already owns the view gets GainedOwnership on the first
        /// Update where the view is valid.
        /// </summary>
        public bool IsOwner { get; private set; }

        private void Awake()
        {
            // Cached once; if the GameObject has no ZNetView, View stays null and no event is ever
            // raised.
            View = GetComponent<ZNetView>();
        }

        private void Update()
        {
            // While the view is invalid, IsOwner keeps its last value, so invalidation alone
            // raises no LostOwnership.
            if (View == null || !View.IsValid()) return;
            bool owner = View.IsOwner();
            if (owner == IsOwner) return;
            IsOwner = owner;
            // IsOwner is updated before the handlers run, so a throwing handler is reported
            // without the same event firing again next frame.
            try
            {
                if (owner) { if (GainedOwnership != null) GainedOwnership(this); }
                else { if (LostOwnership != null) LostOwnership(this); }
            }
            catch (Exception ex)
            {
                Safe.Report("OwnershipTracker", ex);
            }
        }
    }
}
