// Stand-in for the game's MessageHud: on-screen messages, printed as "[HUD] text".
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string line = Localization.instance.Localize(text);
        // Type and icon are ignored; the game's HUD places the text and shows both.
        System.Console.WriteLine("[HUD] " + (amount > 1 ? line + " x" + amount : line));
    }
}
