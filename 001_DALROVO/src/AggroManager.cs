using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps each target's threat table: how much threat every source has built up against it. The top threat is the
/// living source with the most threat; clearing a target forgets its table and, if asked, its threat on others.
/// </summary>
public class AggroManager : MonoSingleton<AggroManager>
{
    private readonly Dictionary<Transform, Dictionary<Transform, float>> tables =
        new Dictionary<Transform, Dictionary<Transform, float>>();

    public void Emit(AggroEvent aggroEvent) => Emit(ref aggroEvent);

    public void Emit(ref AggroEvent aggroEvent)
    {
        if (!aggroEvent.Target || !aggroEvent.Source || aggroEvent.Target == aggroEvent.Source || aggroEvent.Amount <= 0f)
            return;
        if (!tables.TryGetValue(aggroEvent.Target, out var table))
            tables[aggroEvent.Target] = table = new Dictionary<Transform, float>();
        table.TryGetValue(aggroEvent.Source, out float threat);
        table[aggroEvent.Source] = threat + aggroEvent.Amount;
    }

    public Transform GetTopThreat(Transform target)
    {
        if (!target || !tables.TryGetValue(target, out var table))
            return null;
        Transform top = null;
        float best = float.MinValue;
        foreach (var pair in table)
        {
            if (pair.Key && pair.Key.gameObject.activeInHierarchy && pair.Value > best)
            {
                top = pair.Key;
                best = pair.Value;
            }
        }
        return top;
    }

    public void Clear(Transform target, bool removeAsSource)
    {
        if (!target)
            return;
        tables.Remove(target);
        if (!removeAsSource)
            return;
        foreach (var table in tables.Values)
            table.Remove(target);
    }
}
