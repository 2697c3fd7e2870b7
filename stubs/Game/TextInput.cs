// Stand-in for the game's TextInput: the text entry dialog (signs, naming); open while it waits for text.
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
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
        if (_visible && (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Return)))
        {
            _visible = false;
        }
    }

    public static bool IsVisible() => instance != null && instance._visible;
}
