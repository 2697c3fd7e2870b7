// Stand-in for the game's InventoryGui: the inventory screen that Tab opens and Tab or Escape closes.
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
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

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Tab) && !Console.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus()))
        {
            _visible = !_visible;
        }
        else if (Input.GetKeyDown(KeyCode.Escape))
        {
            _visible = false;
        }
    }

    public static bool IsVisible() => instance != null && instance._visible;
}
