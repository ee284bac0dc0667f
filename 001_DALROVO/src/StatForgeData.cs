/*
 * Plain data types for forging. ForgedEntry holds one stat value with its modifier type, and
 * ForgedStat groups entries under a definition id. StatForgeSave is the persisted snapshot of
 * those records plus a pity counter. ForgeOption pairs a definition with its rolled result.
 * ForgeRollSet bundles a batch of options with the pity counter to store when one is chosen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// 强化槽内单条属性记录。
    /// </summary>
    [Serializable]
    public class ForgedEntry
    {
        public StatType StatType;
        public ModifierSystem.StatModType ModType;
        public float Value;
    }

    /// <summary>
    /// 一件已强化物品的运行时记录。
    /// </summary>
    [Serializable]
    public class ForgedStat
    {
        public string DefinitionId;
        public List<ForgedEntry> Entries = new List<ForgedEntry>();
    }

    /// <summary>
    /// 序列化进 POB SaveUtilities 的存档快照。
    /// </summary>
    [Serializable]
    public class StatForgeSave
    {
        public List<ForgedStat> Forged = new List<ForgedStat>();
        /// <summary>
        /// Restored into StatForgeInventory.PityCounter by LoadData.
        /// </summary>
        public int PityCounter;
    }

    /// <summary>
    /// 候选强化选项。
    /// </summary>
    public readonly struct ForgeOption
    {
        public readonly StatForgeDefinition Def;
        public readonly ForgedStat Rolled;

        public ForgeOption(StatForgeDefinition def, ForgedStat rolled)
        {
            Def = def;
            Rolled = rolled;
        }
    }

    /// <summary>
    /// 一次候选生成的原子结果。<br/>
    /// 包含所有候选选项和下次保底计数。
    /// </summary>
    public readonly struct ForgeRollSet
    {
        public readonly IReadOnlyList<ForgeOption> Options;
        public readonly int NextPityCounter;

        public ForgeRollSet(List<ForgeOption> options, int nextPityCounter)
        {
            // Copies the list so later changes to the caller's list do not alter Options. A null
            // list becomes an empty one.
            Options = options != null ? new List<ForgeOption>(options) : new List<ForgeOption>();
            NextPityCounter = nextPityCounter;
        }
    }
}
