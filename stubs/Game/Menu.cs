// Stand-in for the game's Menu: the pause menu that Escape opens and closes.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool _visible;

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

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape) && !Console.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus()))
        {
            _visible = !_visible;
        }
    }

    public static bool IsVisible() => instance != null && instance._visible;
}
