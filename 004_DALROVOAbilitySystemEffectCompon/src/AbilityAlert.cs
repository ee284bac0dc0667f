/*
 * Enums that select how an ability alert is presented, how abilities are added, and how health is
 * rewound. HealthRewindMode sits in the global namespace. MovedFrom lets Unity resolve serialized
 * data that names these types under DALROVO.Runtime.
 */
using System;
using DG.Tweening;
using Cysharp.Threading.Tasks;
using DALROVO.AbilitySystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.AddressableAssets;

namespace DALROVO.AbilitySystem.EffectComponents
{
    public enum AbilityAlertPresentationMode
    {
        Toast,
        UITableToast,
        InteractionPrompt,
        DialogueAlert
    }

    [MovedFrom(true, sourceAssembly: "DALROVO.Runtime")]
    public enum AddAbilityMode
    {
        SpecificOrSelection,
        Random,
        RandomFromAllCards
    }
}

[MovedFrom(true, sourceAssembly: "DALROVO.Runtime")]
public enum HealthRewindMode
{
    EarliestSample,
    PreserveIfHigher,
    MaxInWindow
}
