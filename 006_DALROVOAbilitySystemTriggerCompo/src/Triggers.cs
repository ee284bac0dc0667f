/*
 * Declares small shared types for trigger components: whether a room-entry trigger applies before
 * or after entering, which skill or ultimate events a trigger can react to, and a serializable
 * pair of delay and count values.
 */
using System;
using DG.Tweening;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.Projectiles;
using DALROVO.UI;
using DALROVO.Utilities;
using UnityEngine;
using UnityEngine.Serialization;
using DALROVO.Weapons;
using UnityEngine.Scripting.APIUpdating;
using Random = UnityEngine.Random;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    [Serializable]
    public enum EnterRoomType
    {
        Before,
        After
    }

    /// <summary>
    /// 技能/终结技事件触发器的单个触发条件。
    /// </summary>
    public enum SkillUltTriggerType
    {
        SkillUsed,
        /// <summary>回复技能行动计数</summary>
        SkillStackRecovered,
        UltActivated,
        UltEnded
    }
    [System.Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public struct PersistState
    {
        public int Delay;   // 状态前多久
        public int Count;   // 状态持续多久
    }
}
