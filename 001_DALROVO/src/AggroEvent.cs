using UnityEngine;

/// <summary>
/// One piece of threat: the target now holds Amount more threat toward the source, of the given kind.
/// </summary>
public struct AggroEvent
{
    public Transform Target;
    public Transform Source;
    public float Amount;
    public ThreatType Type;

    public AggroEvent(Transform target, Transform source, float amount, ThreatType type)
    {
        Target = target;
        Source = source;
        Amount = amount;
        Type = type;
    }
}
