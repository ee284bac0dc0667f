/*
 * Declares the serialized data of the finite state machine. StateType gives every state slot a
 * fixed integer and an inspector menu path, and IndividualCondition and BarkString are
 * inspector-editable records. StateConditionType names the conditions. Unity stores enum fields as
 * their integers, so these numbers are what saved assets hold; renumbering a member silently
 * points existing assets at another state or condition.
 */
using System;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.Serialization;

namespace DALROVO.FSMSystem
{
    /// <summary>
    /// Values run from 0 to 72, each used exactly once, and they interleave across groups rather
    /// than follow source order; a new member takes 73, the next free value.
    /// </summary>
    public enum StateType
    {
        // Common
        [InspectorName("Common/Idle")] 
        Idle = 0,
        /// <summary>
        /// The slash in each InspectorName path becomes a submenu in the inspector dropdown, so
        /// Move is listed under Common.
        /// </summary>
        [InspectorName("Common/Move")] 
        Move = 1,
        [InspectorName("Common/Detected")] 
        Detected = 2,
        [InspectorName("Common/LFP")] 
        LookForTarget = 3,

        // Ability
        [InspectorName("Ability/Ability")] 
        Ability = 4, 
        /// <summary>
        /// SpecialAbility_0 starts at 7 because 5 and 6 already belong to Attack and KnockBack.
        /// </summary>
        [InspectorName("Ability/SpecialAbility_0")] 
        SpecialAbility_0 = 7, 
        [InspectorName("Ability/SpecialAbility_1")] 
        SpecialAbility_1 = 8, 
        [InspectorName("Ability/SpecialAbility_2")] 
        SpecialAbility_2 = 9,
        [InspectorName("Ability/SpecialAbility_3")] 
        SpecialAbility_3 = 10, 
        /// <summary>
        /// SpecialAbility_4 jumps to 23 because 11 to 22 belong to SpecialAttack_0 through
        /// SpecialAttack_10 and to Stun.
        /// </summary>
        [InspectorName("Ability/SpecialAbility_4")] 
        SpecialAbility_4 = 23,
        [InspectorName("Ability/SpecialAbility_5")] 
        SpecialAbility_5 = 24,
        [InspectorName("Ability/SpecialAbility_6")] 
        SpecialAbility_6 = 25,
        [InspectorName("Ability/SpecialAbility_7")] 
        SpecialAbility_7 = 26,
        [InspectorName("Ability/SpecialAbility_8")] 
        SpecialAbility_8 = 27,
        [InspectorName("Ability/SpecialAbility_9")] 
        SpecialAbility_9 = 28,
        [InspectorName("Ability/SpecialAbility_10")] 
        SpecialAbility_10 = 29,
        /// <summary>
        /// SpecialAbility_11 is 31; it skips 30, which Intro holds.
        /// </summary>
        [InspectorName("Ability/SpecialAbility_11")]
        SpecialAbility_11 = 31,
        [InspectorName("Ability/SpecialAbility_12")] 
        SpecialAbility_12 = 32,
        [InspectorName("Ability/SpecialAbility_13")] 
        SpecialAbility_13 = 33,
        [InspectorName("Ability/SpecialAbility_14")] 
        SpecialAbility_14 = 34,
        [InspectorName("Ability/SpecialAbility_15")]
        SpecialAbility_15 = 35,
        [InspectorName("Ability/SpecialAbility_16")] 
        SpecialAbility_16 = 36,
        [InspectorName("Ability/SpecialAbility_17")] 
        SpecialAbility_17 = 37,
        [InspectorName("Ability/SpecialAbility_18")] 
        SpecialAbility_18 = 38,
        [InspectorName("Ability/SpecialAbility_19")]
        SpecialAbility_19 = 39,
        [InspectorName("Ability/SpecialAbility_20")] 
        SpecialAbility_20 = 40,
        [InspectorName("Ability/SpecialAbility_21")] 
        SpecialAbility_21 = 41,
        [InspectorName("Ability/SpecialAbility_22")] 
        SpecialAbility_22 = 42,
        [InspectorName("Ability/SpecialAbility_23")]
        SpecialAbility_23 = 43,
        [InspectorName("Ability/SpecialAbility_24")] 
        SpecialAbility_24 = 44,
        [InspectorName("Ability/SpecialAbility_25")] 
        SpecialAbility_25 = 45,
        [InspectorName("Ability/SpecialAbility_26")] 
        SpecialAbility_26 = 46,
        [InspectorName("Ability/SpecialAbility_27")]
        SpecialAbility_27 = 47,
        [InspectorName("Ability/SpecialAbility_28")] 
        SpecialAbility_28 = 48,
        [InspectorName("Ability/SpecialAbility_29")] 
        SpecialAbility_29 = 49,
        /// <summary>
        /// SpecialAbility_30 = 50 ends the ability values, and SpecialAttack_11 picks up at 51.
        /// </summary>
        [InspectorName("Ability/SpecialAbility_30")] 
        SpecialAbility_30 = 50,
        
        // Attack
        [InspectorName("Attack/Attack")] 
        Attack = 5, 
        /// <summary>
        /// SpecialAttack_0 = 11 begins the first attack run, 11 to 22, broken only by Stun at 17.
        /// </summary>
        [InspectorName("Attack/SpecialAttack_0")] 
        SpecialAttack_0 = 11,
        [InspectorName("Attack/SpecialAttack_1")] 
        SpecialAttack_1 = 12,
        [InspectorName("Attack/SpecialAttack_2")] 
        SpecialAttack_2 = 13,
        [InspectorName("Attack/SpecialAttack_3")] 
        SpecialAttack_3 = 14,
        [InspectorName("Attack/SpecialAttack_4")] 
        SpecialAttack_4 = 15,
        [InspectorName("Attack/SpecialAttack_5")] 
        SpecialAttack_5 = 16,
        /// <summary>
        /// SpecialAttack_6 is 18, not 17, because Stun owns 17.
        /// </summary>
        [InspectorName("Attack/SpecialAttack_6")] 
        SpecialAttack_6 = 18,
        [InspectorName("Attack/SpecialAttack_7")] 
        SpecialAttack_7 = 19,
        [InspectorName("Attack/SpecialAttack_8")] 
        SpecialAttack_8 = 20,
        [InspectorName("Attack/SpecialAttack_9")] 
        SpecialAttack_9 = 21,
        [InspectorName("Attack/SpecialAttack_10")] 
        SpecialAttack_10 = 22,
        /// <summary>
        /// SpecialAttack_11 continues at 51, after the ability values end at 50.
        /// </summary>
        [InspectorName("Attack/SpecialAttack_11")] 
        SpecialAttack_11 = 51,
        [InspectorName("Attack/SpecialAttack_12")] 
        SpecialAttack_12 = 52,
        [InspectorName("Attack/SpecialAttack_13")] 
        SpecialAttack_13 = 53,
        [InspectorName("Attack/SpecialAttack_14")] 
        SpecialAttack_14 = 54,
        [InspectorName("Attack/SpecialAttack_15")] 
        SpecialAttack_15 = 55,
        [InspectorName("Attack/SpecialAttack_16")] 
        SpecialAttack_16 = 56,
        [InspectorName("Attack/SpecialAttack_17")] 
        SpecialAttack_17 = 57,
        [InspectorName("Attack/SpecialAttack_18")] 
        SpecialAttack_18 = 58,
        [InspectorName("Attack/SpecialAttack_19")] 
        SpecialAttack_19 = 59,
        [InspectorName("Attack/SpecialAttack_20")] 
        SpecialAttack_20 = 60,
        [InspectorName("Attack/SpecialAttack_21")] 
        SpecialAttack_21 = 61,
        [InspectorName("Attack/SpecialAttack_22")] 
        SpecialAttack_22 = 62,
        [InspectorName("Attack/SpecialAttack_23")] 
        SpecialAttack_23 = 63,
        [InspectorName("Attack/SpecialAttack_24")] 
        SpecialAttack_24 = 64,
        /// <summary>
        /// SpecialAttack_25 = 65 closes the attack range, and Decision_1 follows at 66.
        /// </summary>
        [InspectorName("Attack/SpecialAttack_25")] 
        SpecialAttack_25 = 65,
        
        // KnockBack && Stun
        [InspectorName("Common/KnockBack")] 
        KnockBack = 6,
        /// <summary>
        /// Stun's path files it under Common, as KnockBack's does, although both sit apart from
        /// Idle and Move in source.
        /// </summary>
        [InspectorName("Common/Stun")] 
        Stun = 17,

        // Decision
        [InspectorName("Decision/Decision_1")] 
        Decision_1 = 66,
        /// <summary>
        /// Decision_1 to Decision_4 take 66 to 69 in order.
        /// </summary>
        [InspectorName("Decision/Decision_2")] 
        Decision_2 = 67,
        [InspectorName("Decision/Decision_3")] 
        Decision_3 = 68,
        [InspectorName("Decision/Decision_4")] 
        Decision_4 = 69,
        
        // Sumon Action
        [InspectorName("Common/Intro")]
        Intro = 30,
        
        /// <summary>
        /// 用于在Raid中显示Entity
        /// </summary>
        [InspectorName("Common/Intro0")]
        Intro0 = 70,

        /// <summary>
        /// Intro0 to Intro2 hold 70 to 72, while plain Intro keeps 30, between SpecialAbility_10
        /// and SpecialAbility_11.
        /// </summary>
        [InspectorName("Common/Intro1")]
        Intro1 = 71,
        
        /// <summary>
        /// Intro2 = 72 is the highest value in use.
        /// </summary>
        [InspectorName("Common/Intro2")]
        Intro2 = 72,
        
    }
    
    /// <summary>
    /// Serializable lets Unity store this struct inline in any serialized field or list that holds
    /// it.
    /// </summary>
    [Serializable]
    public struct IndividualCondition
    {
        /// <summary>
        /// FormerlySerializedAs keeps values saved under the old lowercase name expectedValue
        /// loading into this field.
        /// </summary>
        [FormerlySerializedAs("expectedValue")] 
        public bool ExpectedValue;

        /// <summary>
        /// The same attribute carries over data saved as logicalOperator; without either attribute,
        /// those saved values would be dropped on load.
        /// </summary>
        [FormerlySerializedAs("logicalOperator")]
        public LogicalOperator LogicalOperator;
    };
    
    /// <summary>
    /// A serializable record around a single string.
    /// </summary>
    [Serializable]
    public struct BarkString
    {
        /// <summary>
        /// ConversationPopup, from the PixelCrushers Dialogue System, draws this string in the
        /// inspector as a conversation picker; the stored value is still a plain string.
        /// </summary>
        [ConversationPopup(true, false)]
        public string BarkConversation;
    };

    // This enum gets have the types of transition that happens within the game.
    public enum StateConditionType
    {
        /// <summary>
        /// 这个是用于拉近敌人的意思.
        /// </summary>
        TargetInMaxAgro = 0,

        /// <summary>
        /// 这个是用来让敌人 "后退", 不然就会被玩家很好欺负.
        /// </summary>
        TargetInMinAgro,

        /// <summary>
        /// 敌人贴脸指标, 用于如果贴脸就使用近身技能.
        /// </summary>
        TargetInCloseAction,
        /// <summary>
        /// Members from here on take implicit values counted from TargetInMaxAgro = 0, so
        /// DetectingFrontWall is 3 and DetectingBackWall is 4; inserting a member above shifts
        /// every later implicit value, along with the saved data that uses them.
        /// </summary>
        DetectingFrontWall,
        DetectingBackWall,

        /// <summary>
        /// 玩家在敌人的背后了，这个时候应该使用明确的提示.
        /// </summary>
        TargetInBackAgro,
        /// <summary>
        /// Grounded is 6 and DetectingLedge is 7, and the Summon members continue up to
        /// SummonTargetInBack = 21. FloatingReachedOrbit and FloatingInAttackRange are pinned at 23
        /// and 24, so 22 is unused, and a member appended after SummonTargetInBack would take it.
        /// </summary>
        Grounded,

        /// <summary>
        /// 检测到面前是不是有悬崖
        /// </summary>
        DetectingLedge,

        /// <summary>
        /// 召唤物自身是否已经挂载了跟随目标. 用于决定 SummonLookingForTargetState 该往哪儿走.
        /// </summary>
        SummonHasTarget,

        /// <summary>
        /// 召唤物跟随目标是否已经超出了主人身边可接受半径. 超出就触发瞬移回主人身边.
        /// </summary>
        SummonIsOwnerTooFar,

        /// <summary>
        /// 召唤物主人依旧存活且距离在瞬移触发线以内. 用于保证瞬移只会发生在主人还活着时, 主人死亡则召唤物直接消亡.
        /// </summary>
        SummonIsNearOwner,

        /// <summary>
        /// 召唤物是否绑定了主人 Core. 缺少主人时执行跟随/瞬移类行为会因为没有参照点而无意义, 应直接切入死亡.
        /// </summary>
        SummonHasOwner,

        /// <summary>
        /// 召唤物是否应该接管主人当前的敌对目标. 主人主动攻击时由它决定是否跟随主人一起进入攻击流程.
        /// </summary>
        SummonOwnerHasTarget,

        /// <summary>
        /// 主人当前目标是否位于召唤物背后. 用于让召唤物在身后出现敌人时先掉头再攻击.
        /// </summary>
        SummonOwnerInBack,

        /// <summary>
        /// 跟随路径是否要求召唤物起跳. 每一轮主人位置刷新都会重新评估.
        /// </summary>
        SummonShouldJump,

        /// <summary>
        /// 召唤物当前是否站在地面. 起跳/下落决策需要结合地面状态使用.
        /// </summary>
        SummonIsGrounded,

        /// <summary>
        /// 召唤物当前是否处于空中. 空中阶段不再重复起跳, 并允许下落跟随与目标重获.
        /// </summary>
        SummonIsInAir,

        /// <summary>
        /// 跟随路径是否要求召唤物主动下落. 用于分离向下方平台跳跃与普通位移式下落.
        /// </summary>
        SummonShouldDropDown,

        /// <summary>
        /// 当前路径节点是否明确要求起跳. 与空间阻挡推导出的 SummonShouldJump 区分开.
        /// </summary>
        SummonHasJumpCommand,

        /// <summary>
        /// 当前路径节点是否明确要求下送. 用于空中操控和下落状态切换.
        /// </summary>
        SummonHasDropCommand,

        /// <summary>
        /// 召唤物是否已经收到敌人锁定, 应该进入近战转向评估.
        /// </summary>
        SummonNeedsTurn,

        /// <summary>
        /// 当前待锁敌人是否位于召唤物背后, 需要先转身再近战追击.
        /// </summary>
        SummonTargetInBack,
        
        /// <summary>
        /// 悬浮者：当前是否已贴近所属编队环上的目标槽位（避免在栈落点停更久才进追击判定）
        /// </summary>
        FloatingReachedOrbit = 23,

        /// <summary>
        /// 悬浮者：当前 Core 位置到缓存目标的距离是否处于「攻击范围内」（与 FloatingAttackThresholdMin/Max 对齐）
        /// </summary>
        FloatingInAttackRange = 24,
    };
}
