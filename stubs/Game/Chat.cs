// Stand-in for the game's Chat: the chat box (Return opens and closes its input) and chat lines printed as "[Chat] name: text".
using UnityEngine;

public class Chat : Terminal
{
    private static Chat s_instance;

    public static Chat instance => s_instance;

    protected override void Awake()
    {
        base.Awake();
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Return) && !Console.IsVisible())
        {
            m_chatWindow.gameObject.SetActive(!m_chatWindow.gameObject.activeSelf);
        }
        else if (Input.GetKeyDown(KeyCode.Escape))
        {
            m_chatWindow.gameObject.SetActive(false);
        }
    }

    public bool HasFocus() => m_chatWindow != null && m_chatWindow.gameObject.activeInHierarchy;

    public void SendText(string text)
    {
        string name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
        AddString(name + ": " + text);
    }
}
