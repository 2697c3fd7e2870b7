// Stand-in for the game's Player: a named person with an id, input (move, sit, use), eating, sleeping and sitting, known recipes, messages, death and respawn.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player : Humanoid
{
    private const float InteractRange = 4f;
    private const float RespawnDelay = 10f;
    private static readonly List<Player> s_players = new List<Player>();

    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    internal HashSet<string> m_knownRecipes = new HashSet<string>();
    internal HashSet<string> m_knownMaterial = new HashSet<string>();
    private long m_playerID;
    private string m_playerName = "";
    private Vector3 _spawnPoint;
    private float _respawnTime;
    private float _knownTimer;
    private bool _sitting;
    private Transform _attachPoint;
    private bool _attachedBed;
    private bool _attachedShip;
    private Vector3 _detachOffset;
    private bool _teleporting;
    private Vector3 _teleportTo;
    private Quaternion _teleportRotation;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_customData = new Dictionary<string, string>();
        m_knownRecipes = new HashSet<string>();
        m_knownMaterial = new HashSet<string>();
        s_players.Add(this);
    }

    protected override void Start()
    {
        base.Start();
        _spawnPoint = transform.position;
    }

    protected override void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
        base.OnDestroy();
    }

    protected override void Update()
    {
        if (_teleporting)
        {
            _teleporting = false;
            transform.position = new Vector3(_teleportTo.x, Mathf.Max(_teleportTo.y, Engine.GroundHeight(_teleportTo.x, _teleportTo.z)), _teleportTo.z);
            transform.rotation = _teleportRotation;
        }
        if (IsDead())
        {
            if (Time.time >= _respawnTime)
            {
                Respawn();
            }
            return;
        }
        _knownTimer -= Time.deltaTime;
        if (_knownTimer <= 0f)
        {
            _knownTimer = 1f;
            UpdateKnownRecipesList();
        }
        if (this == m_localPlayer)
        {
            UpdateInput();
        }
        if (_attachPoint != null)
        {
            transform.position = _attachPoint.position;
            transform.rotation = _attachPoint.rotation;
        }
        else if (IsAttached())
        {
            AttachStop();
        }
        base.Update();
    }

    private void UpdateInput()
    {
        if (!TakeInput())
        {
            SetMoveDir(Vector3.zero);
            return;
        }
        Vector3 move = Vector3.zero;
        // Movement reads fixed keyboard keys in this stub. The game reads its rebindable input
        // actions through its own input layer instead.
        if (Input.GetKey(KeyCode.W)) move += transform.forward;
        if (Input.GetKey(KeyCode.S)) move -= transform.forward;
        if (Input.GetKey(KeyCode.D)) move += transform.right;
        if (Input.GetKey(KeyCode.A)) move -= transform.right;
        SetRun(Input.GetKey(KeyCode.LeftShift));
        if (move != Vector3.zero)
        {
            _sitting = false;
            if (IsAttached())
            {
                AttachStop();
            }
        }
        SetMoveDir(move);
        if (Input.GetKeyDown(KeyCode.X) && !IsAttached())
        {
            _sitting = !_sitting;
        }
        if (Input.GetKeyDown(KeyCode.E))
        {
            Interactable target = FindInteractable();
            if (target != null)
            {
                target.Interact(this, false, Input.GetKey(KeyCode.LeftShift));
            }
        }
    }

    /// <summary>
    /// The stub picks the nearest interactable within 4 metres on the ground plane. Objects behind
    /// the player score 4 metres further away. The game instead takes whatever the crosshair ray
    /// hits.
    /// </summary>
    private Interactable FindInteractable()
    {
        Interactable best = null;
        float bestScore = float.MaxValue;
        foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>())
        {
            if (!(b is Interactable i) || b.gameObject == gameObject)
            {
                continue;
            }
            Vector3 offset = b.transform.position - transform.position;
            offset.y = 0f;
            float d = offset.magnitude;
            float score = Vector3.Dot(transform.forward, offset) >= 0f ? d : d + InteractRange;
            if (d <= InteractRange && score < bestScore)
            {
                bestScore = score;
                best = i;
            }
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput()
    {
        return !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible()
            && !Minimap.IsOpen() && (Chat.instance == null || !Chat.instance.HasFocus());
    }

    public override bool IsPlayer()
    {
        return true;
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDistance = maxRange;
        foreach (Player p in s_players)
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (!p.IsDead() && d <= bestDistance)
            {
                bestDistance = d;
                best = p;
            }
        }
        return best;
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("playerID", playerID);
            m_nview.GetZDO().Set("playerName", name);
        }
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    public override string GetHoverName()
    {
        return m_playerName;
    }

    /// <summary>
    /// This stub ignores amount, icon and addToLog. The game passes amount and icon on to the
    /// message display.
    /// </summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool addToLog = true)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg);
        }
    }

    public static void MessageAllInRange(Vector3 point, float range, MessageHud.MessageType type, string msg, Sprite icon = null)
    {
        foreach (Player p in s_players)
        {
            if (Vector3.Distance(p.transform.position, point) <= range)
            {
                p.Message(type, msg, 0, icon);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (IsDead() || item == null || inventory == null || !inventory.ContainsItem(item))
        {
            return false;
        }
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        if (shared.m_food <= 0f && shared.m_foodStamina <= 0f && shared.m_consumeStatusEffect == null)
        {
            Message(MessageHud.MessageType.Center, "You can't eat that.");
            return false;
        }
        // Only the consume status effect is applied here. Eating in the game also puts the food's
        // health and stamina values into the player's food slots.
        if (shared.m_consumeStatusEffect != null)
        {
            m_seman.AddStatusEffect(shared.m_consumeStatusEffect, true);
        }
        inventory.RemoveItem(item, 1);
        return true;
    }

    public void TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        _teleporting = true;
        _teleportTo = pos;
        _teleportRotation = rot;
    }

    public bool IsTeleporting()
    {
        return _teleporting;
    }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset)
    {
        _attachPoint = attachPoint;
        _attachedBed = isBed;
        _attachedShip = onShip;
        _detachOffset = detachOffset;
        _sitting = false;
        SetMoveDir(Vector3.zero);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("inBed", isBed);
        }
    }

    public void AttachStop()
    {
        if (_attachPoint != null)
        {
            transform.position = _attachPoint.TransformPoint(_detachOffset);
        }
        _attachPoint = null;
        _attachedBed = false;
        _attachedShip = false;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("inBed", false);
        }
    }

    public override bool IsAttached()
    {
        return _attachPoint != null;
    }

    public bool IsAttachedToShip()
    {
        return IsAttached() && _attachedShip;
    }

    public bool InBed()
    {
        return IsAttached() && _attachedBed;
    }

    public bool IsSitting()
    {
        return _sitting;
    }

    protected override void Died()
    {
        if (IsAttached())
        {
            AttachStop();
        }
        _sitting = false;
        // Here the same object stays in place and is revived at its spawn point after RespawnDelay
        // seconds. In the game the dead player's object is destroyed, a tombstone is left, and a
        // new player is spawned.
        _respawnTime = Time.time + RespawnDelay;
        Message(MessageHud.MessageType.Center, "You died");
    }

    private void Respawn()
    {
        transform.position = new Vector3(_spawnPoint.x, Engine.GroundHeight(_spawnPoint.x, _spawnPoint.z), _spawnPoint.z);
        Revive(GetMaxHealth());
    }

    private void UpdateKnownRecipesList()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            m_knownMaterial.Add(item.m_shared.m_name);
        }
        if (ObjectDB.instance == null)
        {
            return;
        }
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe != null && recipe.m_enabled && recipe.m_item != null && KnowsAll(recipe.m_resources))
            {
                m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
            }
        }
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (item.m_shared.m_buildPieces == null || item.m_shared.m_buildPieces.m_pieces == null)
            {
                continue;
            }
            foreach (GameObject prefab in item.m_shared.m_buildPieces.m_pieces)
            {
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece != null && KnowsAll(piece.m_resources))
                {
                    m_knownRecipes.Add(piece.m_name);
                }
            }
        }
    }

    private bool KnowsAll(Piece.Requirement[] requirements)
    {
        if (requirements == null || requirements.Length == 0)
        {
            return false;
        }
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem != null && !m_knownMaterial.Contains(req.m_resItem.m_itemData.m_shared.m_name))
            {
                return false;
            }
        }
        return true;
    }
}
