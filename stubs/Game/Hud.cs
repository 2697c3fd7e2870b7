// Stand-in for the game's Hud: the in-game HUD's root and health bar (Ctrl+F3 hides the HUD).
using TMPro;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    private static bool s_userHidden;
    public GameObject m_rootObject;
    public RectTransform m_healthBarRoot;
    public TMP_Text m_healthText;
    public RectTransform m_gpRoot;
    public TMP_Text m_gpName;
    public TMP_Text m_gpCooldown;

    /// <summary>
    /// Builds the root, canvas and health bar in code. The game's Hud gets them from its prefab,
    /// and the text and rect fields not set here stay null.
    /// </summary>
    private void Awake()
    {
        instance = this;
        s_userHidden = false;
        m_rootObject = new GameObject("hudroot");
        m_rootObject.transform.SetParent(transform);
        m_rootObject.AddComponent<Canvas>();
        GameObject healthBar = new GameObject("HealthBar");
        m_healthBarRoot = healthBar.AddComponent<RectTransform>();
        m_healthBarRoot.SetParent(m_rootObject.transform);
        m_healthBarRoot.position = new Vector3(40f, 60f, 0f);
        m_healthBarRoot.rect = new Rect(0f, 0f, 200f, 24f);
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
        if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.F3))
        {
            s_userHidden = !s_userHidden;
            m_rootObject.SetActive(!s_userHidden);
        }
    }

    public static bool IsUserHidden() => s_userHidden;
}
