using UnityEngine;

/// <summary>
/// One portion of threat: Source made Target angry by Amount (damage dealt, healing and the like).
/// </summary>
public readonly struct AggroEvent
{
    public readonly Transform Target;
    public readonly Transform Source;
    public readonly float Amount;
    public readonly ThreatType Type;

    public AggroEvent(Transform target, Transform source, float amount, ThreatType type)
    {
        Target = target;
        Source = source;
        Amount = amount;
        Type = type;
    }
}
