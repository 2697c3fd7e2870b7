// Stand-in for the game's GameCamera: the main camera behind the local player; frees the mouse cursor while a menu or the console is open.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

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

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            Vector3 target = player.transform.position + Vector3.up * 1.5f;
            transform.position = player.transform.position - player.transform.forward * 4f + Vector3.up * 2.5f;
            transform.rotation = Quaternion.LookRotation(target - transform.position);
        }
        UpdateMouseCapture();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible() || Console.IsVisible() || InventoryGui.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}
