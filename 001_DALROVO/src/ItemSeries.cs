using System;
namespace DALROVO
{
    /// <summary>
    /// The Extraction_ members mirror the earlier series under separate values, and casting one to
    /// the other does not map between them. Append new series at the end so stored values keep
    /// their meaning.
    /// </summary>
    public enum ItemSeries
    {
        Bleed,
        Lightning,
        Poison,
        Weakness,
        Normal,
        Life,
        Blast,//爆炸
        Fire,
        Vibrate,//震颤
        Preloader,//预加载
        Coin,
        Bullet,
        Attribute,//属性
        Negative,//负面
        Convert,//转换系
        Cold,
        Stats,
        Drunkenness,//醉酒
        Cocktail,
        Summon,
        Shield,
        BStrength,
        Enemy_Enhancement,//敌人强化
        Keepsake,//遗物
        Extraction_Bleed,//出击流血
        Extraction_Lightning,//出击雷电
        Extraction_Poison,//出击中毒
        Extraction_Weakness,//出击衰弱
        Extraction_Normal,//出击普通
        Extraction_Life,//出击生命
        Extraction_Fire,//出击火焰
        Extraction_Vibrate,//出击震颤
        Sky,
        Blue,
    }
}
