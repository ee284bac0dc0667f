using Sirenix.OdinInspector;
using System;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// 战斗阻挡数据结构体 - 用于定义战斗模式下的初始敌人放置和战斗结束条件
    /// </summary>
    /// <remarks>
    /// BlockBattle结构体包含以下功能：
    /// - 战斗绑定: 关联特定的战斗配置和敌人数据
    /// - 回合控制: 定义战斗开始和结束的回合条件
    /// - 敌人管理: 控制初始敌人生成和战斗中敌人出现
    /// </remarks>    
    [Serializable]
    public struct BlockBattle
    {
        public ChanceObject Battle;
        /// <summary>
        /// StartTurn and EndTurn bound the turns in which this battle is in effect.
        /// </summary>
        public int StartTurn;
        public int EndTurn;
        public bool HasStartEnemy;
        public bool HasEnterEnemy;
    }
}
