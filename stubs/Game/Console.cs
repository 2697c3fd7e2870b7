// Stand-in for the game's Console: the console window (F5 opens and closes it) where typed lines run and output is printed.
using UnityEngine;

public class Console : Terminal
{
    private static Console s_instance;

    public static Console instance => s_instance;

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
        if (Input.GetKeyDown(KeyCode.F5))
        {
            m_chatWindow.gameObject.SetActive(!m_chatWindow.gameObject.activeSelf);
        }
    }

    public static bool IsVisible() => s_instance != null && s_instance.m_chatWindow != null && s_instance.m_chatWindow.gameObject.activeInHierarchy;

    public void Print(string text) => AddString(text);
}
