/*
 * Stores one snapshot of position, health, sprite and scale; the setters are private, so only
 * Initialize can change the values.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

[Serializable]
[MovedFrom(true, null, "DALROVO.Runtime", null)]
public class RewindState
{
    public Vector3 Position { get; private set; }
    public float Health { get; private set; }
    public Sprite Sprite { get; private set; }
    public Vector3 Scale { get; private set; }

    /// <summary>
    /// Overwrites all four values together, so calling it again replaces the whole snapshot.
    /// </summary>
    public void Initialize(Vector3 position, float health, Sprite sprite, Vector3 scale)
    {
        Position = position;
        Health = health;
        Sprite = sprite;
        Scale = scale;
    }
}
