using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Threat tables: for each entity, how much threat each source has built up on it. The source
/// with the most threat that is still alive is its top threat.
/// </summary>
public class AggroManager : MonoSingleton<AggroManager>
{
    private readonly Dictionary<Transform, Dictionary<Transform, float>> tables =
        new Dictionary<Transform, Dictionary<Transform, float>>();

    /// <summary>
    /// Adds the event's amount to the threat its source holds on its target. Events without a
    /// target or source, or with no positive amount, change nothing.
    /// </summary>
    public void Emit(in AggroEvent aggroEvent)
    {
        if (!aggroEvent.Target || !aggroEvent.Source || aggroEvent.Amount <= 0f) return;
        if (!tables.TryGetValue(aggroEvent.Target, out var table))
        {
            table = new Dictionary<Transform, float>();
            tables[aggroEvent.Target] = table;
        }

        table.TryGetValue(aggroEvent.Source, out float threat);
        table[aggroEvent.Source] = threat + aggroEvent.Amount;
    }

    /// <summary>
    /// The source with the most threat on the target among those still alive and active; null
    /// when there is none. Destroyed sources are dropped from the table on the way.
    /// </summary>
    public Transform GetTopThreat(Transform target)
    {
        if (!target || !tables.TryGetValue(target, out var table)) return null;
        Transform top = null;
        float topThreat = float.MinValue;
        List<Transform> dead = null;
        foreach (var pair in table)
        {
            if (!pair.Key)
            {
                (dead ??= new List<Transform>()).Add(pair.Key);
                continue;
            }

            if (!pair.Key.gameObject.activeInHierarchy || pair.Value <= topThreat) continue;
            top = pair.Key;
            topThreat = pair.Value;
        }

        if (dead != null)
        {
            foreach (var key in dead) table.Remove(key);
        }

        return top;
    }

    /// <summary>
    /// Forgets the threat that the entity holds; with asSource, also the threat it holds on
    /// every other entity (it died or left).
    /// </summary>
    public void Clear(Transform entity, bool asSource)
    {
        if (!entity) return;
        tables.Remove(entity);
        if (!asSource) return;
        foreach (var table in tables.Values)
        {
            table.Remove(entity);
        }
    }
}
