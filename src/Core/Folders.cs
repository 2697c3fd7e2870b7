using System;
using System.IO;
using BepInEx;

namespace ValheimDynasty.Core
{
    /// <summary>
    /// Where the mod's BepInEx data lives. A one-time move carries any older data folder over so nothing is lost.
    /// </summary>
    internal static class Folders
    {
        private static string _root;

        public static string Root
        {
            get
            {
                // Cached after the first read, so the move below is tried at most once per run.
                if (_root != null)
                {
                    return _root;
                }
                _root = Path.Combine(Paths.ConfigPath, "LivingWorld");

                string legacy = Path.Combine(Paths.ConfigPath, "ValheimDynasty");
                try
                {
                    if (!Directory.Exists(_root) && Directory.Exists(legacy))
                    {
                        // Moves only when the new folder doesn't exist yet, so existing data is
                        // never overwritten. If the move throws, the old folder is used for this
                        // run and the move is tried again on the next.
                        Directory.Move(legacy, _root);
                    }
                }
                catch (Exception e)
                {
                    DynastyPlugin.Log.LogWarning("Living World: could not move " + legacy + " to " + _root + ": " + e.Message);
                    _root = legacy;
                }

                return _root;
            }
        }
    }
}
