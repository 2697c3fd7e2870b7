// Stand-in for the game's Minimap: the map's pins (added, removed, listed) and the large map that M opens and closes.
using System.Collections.Generic;
using Splatform;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    /// <summary>
    /// The game's PinType also has kinds such as death, bed and boss pins; this stub has only
    /// these.
    /// </summary>
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Icon4,
        None
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public PlatformUserID m_author;
    }

    public static Minimap instance;
    public List<PinData> m_pins = new List<PinData>();
    private bool _large;

    private void Awake()
    {
        instance = this;
        m_pins = new List<PinData>();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.M) && !Console.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus()))
        {
            _large = !_large;
        }
        else if (Input.GetKeyDown(KeyCode.Escape))
        {
            _large = false;
        }
    }

    public static bool IsOpen() => instance != null && instance._large;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        PinData pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}
