/*
 * Draws a yellow wire box around this object's renderer bounds in the Scene view while it is
 * selected.
 */
using UnityEngine;

public class DrawBounds : MonoBehaviour
{
    void OnDrawGizmosSelected()
    {
        Renderer rend = GetComponent<Renderer>();
        if (rend != null)
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawWireCube(rend.bounds.center, rend.bounds.size);
        }
    }
}
