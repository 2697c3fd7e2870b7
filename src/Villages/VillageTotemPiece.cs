/*
 * Registers a hammer piece once vanilla prefabs are available. The piece is cloned from
 * piece_banner01, or from sign when the banner is absent, with its Sign components removed and a
 * VillageTotem behaviour added. On the client of the player who built it, VillageTotem's Update
 * keeps trying to turn the totem into a village. It checks the leader limit and the distance to
 * other villages and camps, asks VillageNet to found one, then waits up to eight seconds for
 * VillageInfo to report a village at its position. Success is stored as "vdyn_founded" on the ZDO
 * so the checks stop; failure refunds the piece cost and destroys the totem. Hovering and pressing
 * E show camp details for camp totems, and otherwise name the village and open its screen.
 */
using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimDynasty.Camps;
using ValheimDynasty.Core;

namespace ValheimDynasty.Villages
{
    // A hammer piece by hand: clone a vanilla banner piece (or the sign if there is none),
    // strip any Sign component, and put VillageTotem on it.
    internal static class VillageTotemPiece
    {
        public const string Name = "VD_VillageTotem";

        public static void Register()
        {
            // Cloning needs the vanilla prefabs, so registering only subscribes.
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribing first means the piece is built once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            Safe.Run("VillageTotem.Build", () =>
            {
                string baseName = PrefabManager.Instance.GetPrefab("piece_banner01") != null ? "piece_banner01"
                    : "sign";
                GameObject piece = PrefabManager.Instance.CreateClonedPrefab(Name, baseName);
                if (piece == null)
                {
                    DynastyPlugin.Log.LogError("Villages: couldn't build the Village Totem piece.");
                    return;
                }

                // Components are matched by type name. DestroyImmediate removes them from the
                // prefab at once, before VillageTotem is added and the piece is registered.
                foreach (Component c in piece.GetComponents<Component>().Where(c => c != null
                             && c.GetType().Name == "Sign").ToArray())
                {
                    UnityEngine.Object.DestroyImmediate(c);
                }
                piece.AddComponent<VillageTotem>();

                // In each RequirementConfig the last argument marks the material as recovered when
                // the piece is deconstructed.
                PieceConfig cfg = new PieceConfig
                {
                    Name = "Village Totem",
                    Description = "Found a village here. Villagers whose home is nearby join it; "
                                + "open the village screen to manage them.",
                    PieceTable = "Hammer",
                    Category = "Misc",
                    Requirements = new[] {
                        new RequirementConfig("Wood", 10, 0, true),
                        new RequirementConfig("Resin", 4, 0, true)
                    }
                };
                PieceManager.Instance.AddPiece(new CustomPiece(piece, false, cfg));
                DynastyPlugin.Log.LogInfo("Village Totem piece ready (from " + baseName + ").");
            });
        }
    }

    // The hammer piece itself: press E on it to found a village, or to open an existing one.
    public class VillageTotem : MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView _nview;
        private Piece _piece;
        /// <summary>
        /// Set to -1 when no founding request is pending; otherwise it holds the deadline for the
        /// village to appear.
        /// </summary>
        private float _waitUntil = -1f;
        /// <summary>
        /// Time of the last founding attempt, used to space attempts two seconds apart.
        /// </summary>
        private float _foundTried;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
        }

        private void Update()
        {
            if (_nview == null || !_nview.IsValid() || _piece == null || Player.m_localPlayer == null)
            {
                return;
            }
            // A founded totem does nothing more in Update.
            if (_nview.GetZDO().GetBool("vdyn_founded", false))
            {
                return;
            }
            if (!string.IsNullOrEmpty(_nview.GetZDO().GetString("vdyn_camp", "")))
            {
                return;                                 // a materialized camp, not a player totem
            }

            Player player = Player.m_localPlayer;
            if (_piece.GetCreator() != player.GetPlayerID())
            {
                return;                                 // not the one who built it (or an old save)
            }

            // Waiting for the request sent below. Found at t = 100 sets the deadline to 108: a
            // village seen at t = 101 calls Founded, and none by t = 108 takes the totem down.
            if (_waitUntil > 0f)
            {
                if (VillageInfo.At(transform.position) != null)
                {
                    Founded();
                }
                else if (Time.time >= _waitUntil)
                {
                    TakeDown("Couldn't found a village here (the reason is shown above).");
                }
                return;
            }

            // Since _foundTried starts at 0, the first attempt can happen only once Time.time
            // reaches 2 seconds.
            if (Time.time - _foundTried < 2f)
            {
                return;
            }
            _foundTried = Time.time;

            // There is already a village here: this totem is a second marker (or an upgrade).
            if (VillageInfo.At(transform.position) != null)
            {
                Founded();
                return;
            }

            VillageInfo old = VillageInfo.LedBy(player.GetPlayerID());
            // With AllowMultiple enabled, a player who already leads a village may found another.
            if (old != null && !VillagesConfig.AllowMultiple.Value)
            {
                TakeDown("You already lead " + old.Name + ". One village per player on this server: "
                       + "build totems inside " + old.Name + ", or disband it first (F7, Members tab).");
                return;
            }

            float radius = VillagesConfig.Radius.Value;
            foreach (VillageInfo v in VillageInfo.All())
            {
                // The two circles must not overlap: an existing radius of 40 and a new radius of
                // 50 need at least 90 m between centers.
                if (Vector3.Distance(v.Center, transform.position) < v.Radius + radius)
                {
                    TakeDown("Too close to " + v.Name + ".");
                    return;
                }
            }
            foreach (CampInfo camp in CampInfo.All())
            {
                // Camps use only the new radius plus a fixed 30 m margin.
                if (Vector3.Distance(camp.Center, transform.position) < radius + 30f)
                {
                    TakeDown("Too close to the camp " + camp.Name + ". Camps can't be claimed; "
                           + "win their people over by talking and trading.");
                    return;
                }
            }

            VillageNet.Found("", transform.position, radius);
            // Starts the eight-second wait handled at the top of Update.
            _waitUntil = Time.time + 8f;
        }

        private void Founded()
        {
            // Claims ownership before writing the flag, so this client owns the ZDO it sets.
            _nview.ClaimOwnership();
            _nview.GetZDO().Set("vdyn_founded", true);
            _waitUntil = -1f;
        }

        // No village wanted here: hand back the materials and remove the totem from the world.
        private void TakeDown(string why)
        {
            Player player = Player.m_localPlayer;
            player.Message(MessageHud.MessageType.Center, why);
            DynastyPlugin.Log.LogInfo("Village Totem taken down: " + why);

            // The piece cost comes back: the totem isn't meant as wood filler.
            foreach (Piece.Requirement req in _piece.m_resources)
            {
                // Skips entries with no item or no positive amount.
                if (req == null || req.m_resItem == null || req.m_amount <= 0)
                {
                    continue;
                }
                Inventory inv = player.GetInventory();
                // Each requirement goes wholly into the inventory if it fits; otherwise the full
                // stack is dropped one meter above the totem.
                if (inv.CanAddItem(req.m_resItem.gameObject, req.m_amount))
                {
                    inv.AddItem(req.m_resItem.gameObject, req.m_amount);
                }
                else
                {
                    UnityEngine.Object.Instantiate(req.m_resItem.gameObject, transform.position
                        + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>().SetStack(req.m_amount);
                }
            }
            // So the removal is recorded on the server (if it's not mine the request is forwarded).
            _nview.ClaimOwnership();
            // Removes the totem through ZNetScene, which destroys its networked object.
            ZNetScene.instance.Destroy(gameObject);
        }

        public string GetHoverName()
        {
            return "Village Totem";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            // Camp totems are checked first and show camp details instead of village details.
            string campId = CampMaterializer.CampOf(this);
            if (!string.IsNullOrEmpty(campId))
            {
                CampInfo camp = CampInfo.ById(campId);
                // A camp id with no matching camp just shows "Camp".
                return camp == null ? "Camp"
                    : camp.Title + "\n<color=#bbbbbb>" + camp.People + " people</color>";
            }

            VillageInfo v = VillageInfo.At(transform.position);
            string name = v != null ? v.Name : "Village Totem";
            string info = v != null
                ? "Leader: " + v.LeaderName + " · " + v.Members.Count + " member(s)"
                : "No village here";
            string text = name + "\n<color=#bbbbbb>" + info + "</color>\n"
                        + "[<color=yellow><b>$KEY_Use</b></color>] Open village screen";
            // Localization replaces the $KEY_Use token with the bound key; without an instance the
            // raw text is shown.
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a single press by a player is handled; holds and other humanoids are ignored.
            if (hold || !(user is Player))
            {
                return false;
            }
            string campId = CampMaterializer.CampOf(this);
            if (!string.IsNullOrEmpty(campId))
            {
                CampInfo camp = CampInfo.ById(campId);
                if (camp != null)
                {
                    ((Player)user).Message(MessageHud.MessageType.Center, camp.Hostile
                        ? camp.Name + " has been taken by bandits."
                        : camp.Title + ": " + camp.People + " people. Talk to them to earn their trust.");
                }
                // Camp totems consume the press even when the camp isn't found.
                return true;
            }
            VillageInfo v = VillageInfo.At(transform.position);
            if (v == null)
            {
                // With no village here, pressing E asks VillageNet to found one with the
                // configured radius.
                VillageNet.Found("", transform.position, VillagesConfig.Radius.Value);
                return true;
            }
            VillageScreen.Open(v.Id);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // No item can be used on the totem.
            return false;
        }
    }
}
