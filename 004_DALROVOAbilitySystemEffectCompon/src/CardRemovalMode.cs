/*
 * Selects card removal by random pick, by a specific card, or for all matching cards.
 */
using System;
using Sirenix.OdinInspector;
using DALROVO.AbilitySystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, sourceAssembly: "DALROVO.Runtime")]
    public enum CardRemovalMode
    {
        Random,
        Specific,
        AllMatching
    }
}
