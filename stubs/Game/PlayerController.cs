// Stand-in for the game's PlayerController: the local player's input; each frame it asks TakeInput and, when input is taken, the attack button swings.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    private static float s_takeInputDelay;
    private Player m_character;

    private void Awake()
    {
        m_character = GetComponent<Player>();
    }

    private void Update()
    {
        if (m_character == null || m_character != Player.m_localPlayer)
        {
            return;
        }
        s_takeInputDelay = Mathf.Max(0f, s_takeInputDelay - Time.deltaTime);
        if (TakeInput() && Input.GetMouseButtonDown(0))
        {
            m_character.StartAttack(null, false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput()
    {
        return s_takeInputDelay <= 0f && !Console.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible()
            && !TextInput.IsVisible() && !Minimap.IsOpen() && (Chat.instance == null || !Chat.instance.HasFocus());
    }

    public static void SetTakeInputDelay(float delayInSeconds) => s_takeInputDelay = delayInSeconds;
}
