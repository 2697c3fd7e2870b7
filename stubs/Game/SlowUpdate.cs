// Stand-in for the game's SlowUpdate: components that run SUpdate about once a second rather than every frame.
using UnityEngine;

public class SlowUpdate : MonoBehaviour
{
    private float _next;

    private void Update()
    {
        if (Time.time < _next)
        {
            return;
        }
        _next = Time.time + 1f;
        SUpdate();
    }

    public virtual void SUpdate()
    {
    }
}
