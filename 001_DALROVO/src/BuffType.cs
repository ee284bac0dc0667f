/*
 * Declares BuffType, the set of buff, debuff and no-effect identifiers, and gives each member a
 * fixed integer value and a Unity Inspector label. Each label is a slash-separated path that
 * Unity's enum dropdown turns into nested submenus, so an entry can be picked as Buff, DeBuff or
 * NoEffect and then by family. Labels change only what the Inspector shows. ToString, Enum.Parse
 * and Unity's serialized data use the member name or the integer. Values run from 0 to 549 in
 * declaration order with no gap or repeat, so the next appended member takes 550. The UnityEngine
 * import supplies InspectorNameAttribute.
 */
using UnityEngine;

namespace DALROVO
{
	/// <summary>
	/// No base type is given, so the enum is backed by int. Unity stores enum fields in scenes and
	/// assets as that integer, which makes the explicit numbers a persistent contract: renumbering
	/// or inserting mid-list silently changes what saved data means. A cast such as (BuffType)600
	/// compiles but names no member, and Enum.IsDefined returns false for it.
	/// </summary>
	public enum BuffType
	{
		/// <summary>
		/// At value 0, Bleed is what default(BuffType), a new array slot or an unassigned field
		/// holds. An uninitialized BuffType therefore reads as Bleed, not as None, which is 504.
		/// </summary>
		[InspectorName("DeBuff/Bleed/Bleed")] Bleed = 0,
		[InspectorName("DeBuff/Poison/Poison")]
		Poison = 1,
		[InspectorName("DeBuff/Fire/Burn")]
		Burn = 2,
		[InspectorName("DeBuff/Common/Exhaust")]
		Exhaust = 3,
		[InspectorName("DeBuff/Lightning/Lightning_ElectroCharged")]
		Lightning_ElectroCharged = 4,
		[InspectorName("DeBuff/Bleed/Bleed_Corrosion")]
		Bleed_Corrosion = 5,
		[InspectorName("DeBuff/Poison/Poison_Decay")]
		Poison_Decay = 6,
		/// <summary>
		/// The first path segment decides the top submenu, not the value. Fury (7) falls
		/// numerically between Poison_Decay (6) and QuickAttack (8) but is listed under
		/// Buff/Common, away from the DeBuff entries around it.
		/// </summary>
		[InspectorName("Buff/Common/Fury")] Fury = 7,
		[InspectorName("Buff/Common/QuickAttack")] QuickAttack = 8,
		[InspectorName("DeBuff/Weakness/Weakness")]
		Weakness = 9,
		[InspectorName("DeBuff/Weakness/Breaking")]
		Breaking = 10,
		[InspectorName("DeBuff/Vibrate/Resonate")]
		Resonate = 11,
		/// <summary>
		/// The lowercase "buff" here is part of the member name. Enum.Parse is case-sensitive by
		/// default, so "Weakness_7_Buff" would not parse to 12.
		/// </summary>
		[InspectorName("DeBuff/Weakness/Weakness_7_buff")]
		Weakness_7_buff = 12,
		[InspectorName("DeBuff/Life/Life_11_buff")]
		Life_11_buff = 13,
		/// <summary>
		/// Life_10_buff_revive (14) and Life_10_Buff (224) are separate members that differ only in
		/// suffix and case, so they should not be merged or compared by name.
		/// </summary>
		[InspectorName("Buff/Life/Life_10_buff_revive")]
		Life_10_buff_revive = 14,
		[InspectorName("Buff/Weapon/WeaponAffixes_4_ChargeAttack_Buff")]
		WeaponAffixes_4_ChargeAttack_Buff = 15,
		[InspectorName("Buff/Life/Life_Dying")]
		Life_Dying = 16,
		[InspectorName("Buff/Life/Life_Filling")]
		Life_Filling = 17,
		[InspectorName("DeBuff/Fire/Fire_Attachment")]
		Fire_Attachment = 18,
		[InspectorName("DeBuff/Lightning/Lighting_Attachment")]
		Lighting_Attachment = 19,
		[InspectorName("DeBuff/Poison/Poison_Attachment")]
		Poison_Attachment = 20,
		[InspectorName("Buff/Life/Life_HurtDefence")]
		Life_HurtDefence = 21,
		[InspectorName("Buff/Food/French_fries_Satiety")]
		French_fries_Satiety = 22,
		[InspectorName("Buff/Preloader/Preloader")]
		Preloader = 23,
		[InspectorName("Buff/Preloader/Preloader_FirstOffensive")]
		Preloader_FirstOffensive = 24,
		[InspectorName("Buff/Preloader/Preloader_Analysis")]
		Preloader_Analysis = 25,
		[InspectorName("DeBuff/Preloader/Preloader_Lock")]
		Preloader_Lock = 26,
		[InspectorName("Buff/Normal/Normal_N11")]
		Normal_N11 = 27,
		[InspectorName("Buff/Weapon/Weapon_Affixes_3_TrueDamageHalo_Buff")]
		Weapon_Affixes_3_TrueDamageHalo_Buff = 28,
		[InspectorName("DeBuff/Poison/Poison_14_Buff")]
		Poison_14_Buff = 29,
		/// <summary>
		/// The two ArmorUP tiers are not adjacent. LevelAttributeUP (31) sits between them, so
		/// Difficulty_ArmorUP_2 minus Difficulty_ArmorUP_1 is 2, not 1.
		/// </summary>
		[InspectorName("Buff/EnemyBuff/Difficulty/ArmorUP_1")]
		Difficulty_ArmorUP_1 = 30,
		[InspectorName("Buff/EnemyBuff/Level/LevelAttributeUP")]
		LevelAttributeUP = 31,
		[InspectorName("Buff/EnemyBuff/Difficulty/ArmorUP_2")]
		Difficulty_ArmorUP_2 = 32,
		/// <summary>
		/// The name is used as spelled. Tier 1 and tier 2 are consecutive, 33 and 34.
		/// </summary>
		[InspectorName("Buff/EnemyBuff/Difficulty/APReistUP_1")]
		Difficulty_APReistUP_1 = 33,
		[InspectorName("Buff/EnemyBuff/Difficulty/APReistUP_2")]
		Difficulty_APReistUP_2 = 34,
		[InspectorName("Buff/Weapon/Weapon_Affixes_5_Buff_Impassioned")]
		Weapon_Affixes_5_Buff_Impassioned = 35,
		[InspectorName("Buff/Fire/FireSynergy_140_Buff")]
		FireSynergy_140_Buff = 36,
		/// <summary>
		/// Each of these four difficulty entries exists in a single tier, with values 37 to 40 in a
		/// row. The trailing digit in the name is not an offset from any base value.
		/// </summary>
		[InspectorName("Buff/EnemyBuff/Difficulty/MoveUP_1")]
		Difficulty_MoveUP_1 = 37,
		[InspectorName("Buff/EnemyBuff/Difficulty/AttackSpeedUP_2")]
		Difficulty_AttackSpeedUP_2 = 38,
		[InspectorName("Buff/EnemyBuff/Difficulty/ReduceUP_2")]
		Difficulty_ReduceUP_2 = 39,
		[InspectorName("Buff/EnemyBuff/Difficulty/Fortitude_3")]
		Difficulty_Fortitude_3 = 40,
		/// <summary>
		/// This label has only three segments, so Dummy appears directly under Buff/EnemyBuff,
		/// beside the Difficulty submenu rather than inside it.
		/// </summary>
		[InspectorName("Buff/EnemyBuff/Dummy")]
		Dummy = 41,
		/// <summary>
		/// ADAPUP, StaminaUP and HealthUP each hold three tiers at consecutive values: 42 to 44, 45
		/// to 47 and 48 to 50. Within a family tier n is tier 1 plus (n minus 1); for example
		/// Difficulty_HealthUP_1 + 2 equals Difficulty_HealthUP_3, which is 50.
		/// </summary>
		[InspectorName("Buff/EnemyBuff/Difficulty/ADAPUP_1")]
		Difficulty_ADAPUP_1 = 42,
		[InspectorName("Buff/EnemyBuff/Difficulty/ADAPUP_2")]
		Difficulty_ADAPUP_2 = 43,
		[InspectorName("Buff/EnemyBuff/Difficulty/ADAPUP_3")]
		Difficulty_ADAPUP_3 = 44,
		[InspectorName("Buff/EnemyBuff/Difficulty/StaminaUP_1")]
		Difficulty_StaminaUP_1 = 45,
		[InspectorName("Buff/EnemyBuff/Difficulty/StaminaUP_2")]
		Difficulty_StaminaUP_2 = 46,
		[InspectorName("Buff/EnemyBuff/Difficulty/StaminaUP_3")]
		Difficulty_StaminaUP_3 = 47,
		[InspectorName("Buff/EnemyBuff/Difficulty/HealthUP_1")]
		Difficulty_HealthUP_1 = 48,
		[InspectorName("Buff/EnemyBuff/Difficulty/HealthUP_2")]
		Difficulty_HealthUP_2 = 49,
		[InspectorName("Buff/EnemyBuff/Difficulty/HealthUP_3")]
		Difficulty_HealthUP_3 = 50,
		/// <summary>
		/// Its label starts with DeBuff, so in the dropdown this difficulty entry sits under a
		/// different top submenu from the Buff/EnemyBuff/Difficulty entries declared around it.
		/// </summary>
		[InspectorName("DeBuff/EnemyBuff/Difficulty/Difficulty_Slow_3")]
		Difficulty_Slow_3 = 51,
		/// <summary>
		/// The attribute and the member share one line here. The attribute still applies only to
		/// Tie.
		/// </summary>
		[InspectorName("DeBuff/Weapon/Tie")] Tie = 52,
		[InspectorName("Buff/EnemyBuff/Difficulty/EnemyHealthHolo")]
		EnemyHealthHolo = 53,
		[InspectorName("Buff/Fire/Fire_11_Buff")]
		Fire_11_Buff = 54,
		/// <summary>
		/// Coin_3_Buff (55) and Coin_3_Buff_Debt (56) are distinct values. Coin_9_Buff_Sale (57) is
		/// also separate from Coin_9_Count_Buff (282), declared much later.
		/// </summary>
		[InspectorName("Buff/Coin/Coin_3_Buff")]
		Coin_3_Buff = 55,
		[InspectorName("Buff/Coin/Coin_3_Buff_Debt")]
		Coin_3_Buff_Debt = 56,
		[InspectorName("Buff/Coin/Coin_9_Buff_Sale")]
		Coin_9_Buff_Sale = 57,
		[InspectorName("DeBuff/Coin/Coin_5_Buff")]
		Coin_5_Buff = 58,
		[InspectorName("Buff/Weapon/Weapon_Affixes_5_VSword")]
		Weapon_Affixes_5_VSword = 59,
		/// <summary>
		/// The trailing 0 is part of the name and is not related to the member's value, 60.
		/// </summary>
		[InspectorName("Buff/EnemyBuff/Difficulty/Difficulty_SecurityZone_0")]
		Difficulty_SecurityZone_0 = 60,
		[InspectorName("Buff/PlayerSkill/PlayerSkill_5_Buff")]
		PlayerSkill_5_Buff = 61,
		/// <summary>
		/// The five HotSpringRoom entries are consecutive, so room n has value 61 + n; room 3, for
		/// example, is 64.
		/// </summary>
		[InspectorName("Buff/HotSpring/HotSpringRoom_1")]
		HotSpringRoom_1 = 62,
		[InspectorName("Buff/HotSpring/HotSpringRoom_2")]
		HotSpringRoom_2 = 63,
		[InspectorName("Buff/HotSpring/HotSpringRoom_3")]
		HotSpringRoom_3 = 64,
		[InspectorName("Buff/HotSpring/HotSpringRoom_4")]
		HotSpringRoom_4 = 65,
		[InspectorName("Buff/HotSpring/HotSpringRoom_5")]
		HotSpringRoom_5 = 66,
		[InspectorName("Buff/EnemyBuff/Difficulty/Difficulty_NearReduce_2")]
		Difficulty_NearReduce_2 = 67,
		[InspectorName("Buff/EnemyBuff/Difficulty/Difficulty_RangedReduce_2")]
		Difficulty_RangedReduce_2 = 68,
		/// <summary>
		/// This ArmorUP (69) is a member of its own, separate from Difficulty_ArmorUP_1 and _2 (30,
		/// 32) and from Cold_ArmorUP (109). Its label places it under EnemyBuff/Common.
		/// </summary>
		[InspectorName("Buff/EnemyBuff/Common/ArmorUP")]
		ArmorUP = 69,
		[InspectorName("Buff/EnemyBuff/Lab/LabAbilityBuff")]
		LabAbilityBuff = 70,
		/// <summary>
		/// Bullet_Energy, Bullet_2_Buff and Bullet_3_Buff take 71 to 73. The later Bullet entries
		/// (188, 189, 366 to 368) and Killing_Procedure (161) share the Bullet submenu but not this
		/// value range.
		/// </summary>
		[InspectorName("Buff/Bullet/Bullet_Energy")]
		Bullet_Energy = 71,
		[InspectorName("Buff/Bullet/Bullet_2_Buff")]
		Bullet_2_Buff = 72,
		[InspectorName("Buff/Bullet/Bullet_3_Buff")]
		Bullet_3_Buff = 73,
		[InspectorName("DeBuff/Attribute/Attribute_Burn")]
		Attribute_Burn = 74,
		[InspectorName("DeBuff/Negative/Negative_TimidBattle")]
		Negative_TimidBattle = 75,
		/// <summary>
		/// DE_Primary_Buff (76) and DE_Secondary_Buff (77) are adjacent, while DE_Base_Buff is
		/// declared later at 97. All three share the Buff/Weapon submenu.
		/// </summary>
		[InspectorName("Buff/Weapon/DE_Primary_Buff")]
		DE_Primary_Buff = 76,
		[InspectorName("Buff/Weapon/DE_Secondary_Buff")]
		DE_Secondary_Buff = 77,
		/// <summary>
		/// In this block the A and B halves of each Convert pair are adjacent, with A even and B
		/// odd: 78/79, 80/81, 82/83 and 84/85. Convert_10_Buff (86) and Convert_4LockBuff (87) have
		/// no partner.
		/// </summary>
		[InspectorName("Buff/Convert/Convert_A")]
		Convert_A = 78,
		[InspectorName("Buff/Convert/Convert_B")]
		Convert_B = 79,
		[InspectorName("Buff/Convert/Convert_1_BuffA")]
		Convert_1_BuffA = 80,
		[InspectorName("Buff/Convert/Convert_1_BuffB")]
		Convert_1_BuffB = 81,
		[InspectorName("Buff/Convert/Convert_3_BuffA")]
		Convert_3_BuffA = 82,
		[InspectorName("Buff/Convert/Convert_3_BuffB")]
		Convert_3_BuffB = 83,
		[InspectorName("Buff/Convert/Convert_9_BuffA")]
		Convert_9_BuffA = 84,
		[InspectorName("Buff/Convert/Convert_9_BuffB")]
		Convert_9_BuffB = 85,
		[InspectorName("Buff/Convert/Convert_10_Buff")]
		Convert_10_Buff = 86,
		[InspectorName("Buff/Convert/Convert_4LockBuff")]
		Convert_4LockBuff = 87,
		/// <summary>
		/// Class labels drop the "Class" prefix, so Class3_Ult appears as "3Ult". The six entries
		/// 88 to 93 are not in class-number order: they run 3, 4, 4, 1, 2, 2.
		/// </summary>
		[InspectorName("Buff/Class/3Ult")]
		Class3_Ult = 88,
		[InspectorName("Buff/Class/4Passive")]
		Class4_Passive = 89,
		[InspectorName("Buff/Class/4Ult")]
		Class4_Ult = 90,
		[InspectorName("Buff/Class/1Ult")]
		Class1_Ult = 91,
		[InspectorName("Buff/Class/2Passive")]
		Class2_Passive = 92,
		[InspectorName("Buff/Class/2Ult")]
		Class2_Ult = 93,
		/// <summary>
		/// Difficulty_Hard_Buff, PB1 and PB3 occupy 94 to 96. There is no PB2 entry between them.
		/// </summary>
		[InspectorName("Buff/EnemyBuff/Difficulty/Difficulty_Hard_Buff")]
		Difficulty_Hard_Buff = 94,
		[InspectorName("Buff/EnemyBuff/Difficulty/Difficulty_PB1_Buff")]
		Difficulty_PB1_Buff = 95,
		[InspectorName("Buff/EnemyBuff/Difficulty/Difficulty_PB3_Buff")]
		Difficulty_PB3_Buff = 96,
		[InspectorName("Buff/Weapon/DE_Base_Buff")]
		DE_Base_Buff = 97,
		/// <summary>
		/// The boss-side and player-side entries are consecutive (98, 99) but sit in different
		/// submenus. The boss entry is under Buff/EnemyBuff/Difficulty and the player entry under
		/// Buff/Difficulty.
		/// </summary>
		[InspectorName("Buff/EnemyBuff/Difficulty/PB4Boss_BossBuff")]
		PB4Boss_BossBuff = 98,
		[InspectorName("Buff/Difficulty/PB4Boss_PlayerBuff")]
		PB4Boss_PlayerBuff = 99,
		[InspectorName("Buff/Weapon/Yoto_Kills")]
		Yoto_Kills = 100,
		[InspectorName("Buff/Convert/Convert_12_BuffA")]
		Convert_12_BuffA = 101,
		[InspectorName("Buff/Convert/Convert_12_BuffB")]
		Convert_12_BuffB = 102,
		/// <summary>
		/// The label leaf reads GM1_Buff while the member name is GM1_Fury. Code sees the name and
		/// the value 103, and the Inspector shows only the label.
		/// </summary>
		[InspectorName("Buff/EnemyBuff/GM1_Buff")]
		GM1_Fury = 103,
		[InspectorName("Buff/Preloader/Preloader_10_Buff")]
		Preloader_10_Buff = 104,
		[InspectorName("Buff/EnemyBuff/Level/S_Buff")]
		S_Buff = 105,
		/// <summary>
		/// The Cold family starts here. Cold, Cold_Frostbite and Cold_NoCold (106 to 108) are
		/// labelled DeBuff, while Cold_ArmorUP (109) is labelled Buff and so sits in a different
		/// top submenu.
		/// </summary>
		[InspectorName("DeBuff/Cold/Cold")] Cold = 106,
		[InspectorName("DeBuff/Cold/Cold_Frostbite")]
		Cold_Frostbite = 107,
		[InspectorName("DeBuff/Cold/Cold_NoCold")]
		Cold_NoCold = 108,
		[InspectorName("Buff/Cold/Cold_ArmorUP")]
		Cold_ArmorUP = 109,
		[InspectorName("Buff/Keepsake/Keepsake_Ying1")]
		Keepsake_Ying1 = 110,
		/// <summary>
		/// These two (111, 112) are separate from LevelAttributeUP (31), although all three share
		/// the Buff/EnemyBuff/Level submenu.
		/// </summary>
		[InspectorName("Buff/EnemyBuff/Level/InfLevelAttributeUP")]
		InfLevelAttributeUP = 111,
		[InspectorName("Buff/EnemyBuff/Level/InfLevelAttributeUP_1")]
		InfLevelAttributeUP_1 = 112,
		/// <summary>
		/// CatBarFood_000 to _006 are consecutive, so suffix k maps to 113 + k; _004, for example,
		/// is 117. CatBarFood_007 breaks the run at 124 because Drunkenness and Idol_Buff entries
		/// take 120 to 123.
		/// </summary>
		[InspectorName("Buff/Food/CatBarFood_000")]
		CatBarFood_000 = 113,
		[InspectorName("Buff/Food/CatBarFood_001")]
		CatBarFood_001 = 114,
		[InspectorName("Buff/Food/CatBarFood_002")]
		CatBarFood_002 = 115,
		[InspectorName("Buff/Food/CatBarFood_003")]
		CatBarFood_003 = 116,
		[InspectorName("Buff/Food/CatBarFood_004")]
		CatBarFood_004 = 117,
		[InspectorName("Buff/Food/CatBarFood_005")]
		CatBarFood_005 = 118,
		[InspectorName("Buff/Food/CatBarFood_006")]
		CatBarFood_006 = 119,
		/// <summary>
		/// The Drunkenness suffixes 1, 5 and 6 map to 120, 121 and 123. Idol_Buff (122) sits
		/// between the last two, so the suffix cannot be derived from the value.
		/// </summary>
		[InspectorName("DeBuff/Food/Drunkenness_1")]
		Drunkenness_1 = 120,
		[InspectorName("DeBuff/Food/Drunkenness_5")]
		Drunkenness_5 = 121,
		[InspectorName("Buff/EnemyBuff/Idol_Buff")]
		Idol_Buff = 122,
		[InspectorName("DeBuff/Food/Drunkenness_6")]
		Drunkenness_6 = 123,
		[InspectorName("Buff/Food/CatBarFood_007")]
		CatBarFood_007 = 124,
		[InspectorName("Buff/Normal/N_13")]
		N_13 = 125,
		[InspectorName("Buff/Weapon/IP_Weapon_Buff")]
		IP_Weapon_Buff = 126,
		/// <summary>
		/// Bleed_Player (127) is separate from the base Bleed (0) and from Bleed_Enemy (206). Each
		/// has its own value and its own label.
		/// </summary>
		[InspectorName("DeBuff/Bleed/Bleed_Player")]
		Bleed_Player = 127,
		[InspectorName("Buff/Weapon/MagicSniper_Weapon_Buff")]
		MagicSniper_Weapon_Buff = 128,
		/// <summary>
		/// The Summon suffixes 1, 2, 8, 9 and 10 take the consecutive values 129 to 133.
		/// Summon_10_Buff (439) and the Summon_8 Player and Summon variants (440, 441) are
		/// different members.
		/// </summary>
		[InspectorName("Buff/Summon/Summon_1")]
		Summon_1 = 129,
		[InspectorName("Buff/Summon/Summon_2")]
		Summon_2 = 130,
		[InspectorName("Buff/Summon/Summon_8")]
		Summon_8 = 131,
		[InspectorName("Buff/Summon/Summon_9")]
		Summon_9 = 132,
		[InspectorName("Buff/Summon/Summon_10")]
		Summon_10 = 133,
		[InspectorName("DeBuff/Weapon/EvilEye")]
		EvilEye = 134,
		[InspectorName("DeBuff/EnemyBuff/Lin_Lock_Boss")]
		Lin_Lock_Boss = 135,
		/// <summary>
		/// Preloader_4_0 and Preloader_4_1 (136, 137) are distinct from Preloader_4_A and
		/// Preloader_4_B (255, 256), declared much later.
		/// </summary>
		[InspectorName("Buff/Preloader/Preloader_4_0")]
		Preloader_4_0 = 136,
		[InspectorName("Buff/Preloader/Preloader_4_1")]
		Preloader_4_1 = 137,
		[InspectorName("Buff/Common/PlayerPoiseUP")]
		PlayerPoiseUP = 138,
		/// <summary>
		/// Weakness_Player (139) is separate from the base Weakness (9) and from Weakness_7_buff
		/// (12).
		/// </summary>
		[InspectorName("DeBuff/Weakness/Weakness_Player")]
		Weakness_Player = 139,
		/// <summary>
		/// Normal_N18 (140) has a separate companion, Normal_N18_Lock, at 216.
		/// </summary>
		[InspectorName("Buff/Normal/Normal_N18")]
		Normal_N18 = 140,
		/// <summary>
		/// Convert_Patient (141) is labelled DeBuff and Convert_Hatred (142) is labelled Buff.
		/// These adjacent values therefore appear under different top submenus.
		/// </summary>
		[InspectorName("DeBuff/Convert/Convert_Patient")]
		Convert_Patient = 141,
		[InspectorName("Buff/Convert/Convert_Hatred")]
		Convert_Hatred = 142,
		/// <summary>
		/// The base EquinoxFlower is labelled DeBuff and its Boss variant Buff, at 143 and 144.
		/// </summary>
		[InspectorName("DeBuff/EnemyBuff/EquinoxFlower")]
		EquinoxFlower = 143,
		[InspectorName("Buff/EnemyBuff/EquinoxFlower_Boss")]
		EquinoxFlower_Boss = 144,
		[InspectorName("Buff/Talent/Talent_18_Buff")]
		Talent_18_Buff = 145,
		/// <summary>
		/// The Armor and Attack variants of N_5 are adjacent (146, 147), under Buff/EnemyBuff.
		/// </summary>
		[InspectorName("Buff/EnemyBuff/N_5_Armor")]
		N_5_Armor = 146,
		[InspectorName("Buff/EnemyBuff/N_5_Attack")]
		N_5_Attack = 147,
		[InspectorName("Buff/Common/N22_Buff")]
		N22_Buff = 148,
		/// <summary>
		/// The member name carries the Weakness prefix, but the label leaf is only "Acupressure",
		/// under Buff/Weakness.
		/// </summary>
		[InspectorName("Buff/Weakness/Acupressure")]
		Weakness_Acupressure = 149,
		[InspectorName("Buff/Life/Life_20_DiamondBody")]
		Life_20_DiamondBody = 150,
		[InspectorName("Buff/Shield/Shield_20_Buff_ShieldFragment")]
		Shield_20_Buff_ShieldFragment = 151,
		[InspectorName("DeBuff/EnemyBuff/IP_Boss_Buff")]
		IP_Boss_Buff = 152,
		[InspectorName("Buff/Vibrate/Vibrate_19_Buff")]
		Vibrate_19_Buff = 153,
		[InspectorName("DeBuff/Weapon/DeathEye")]
		DeathEye = 154,
		/// <summary>
		/// The Weapon_Affixes_5 family is spread across the list: 35, 59, 155, 159, 160, 225, 281,
		/// 302 and 326. A numeric range check cannot select it, and matching the name prefix also
		/// needs Weapon_Affixes_3 (28) kept apart.
		/// </summary>
		[InspectorName("Buff/Weapon/Weapon_Affixes_5_FullPower")]
		Weapon_Affixes_5_FullPower = 155,
		[InspectorName("Buff/Life/Life_21")]
		Life_21 = 156,
		[InspectorName("Buff/Convert/Convert_17_A")]
		Convert_17_A = 157,
		[InspectorName("Buff/Convert/Convert_17_B")]
		Convert_17_B = 158,
		[InspectorName("Buff/Weapon/Weapon_Affixes_5_Feast_Buff")]
		Weapon_Affixes_5_Feast_Buff = 159,
		[InspectorName("DeBuff/Weapon/Weapon_Affixes_5_Feast_Debuff")]
		Weapon_Affixes_5_Feast_Debuff = 160,
		[InspectorName("Buff/Bullet/Killing_Procedure")]
		Killing_Procedure = 161,
		/// <summary>
		/// The OverHeat_DeBuff member (162) is declared before the plain OverHeat member (163).
		/// Both are labelled DeBuff/Weapon.
		/// </summary>
		[InspectorName("DeBuff/Weapon/Weapon_Gatling_OverHeat_DeBuff")]
		Weapon_Gatling_OverHeat_DeBuff = 162,
		[InspectorName("DeBuff/Weapon/Weapon_Gatling_OverHeat")]
		Weapon_Gatling_OverHeat = 163,
		/// <summary>
		/// The Teresa_Knights pair is split across menus: the Buff at 164 is under Buff and the
		/// DeBuff at 165 under DeBuff, both in EnemyBuff.
		/// </summary>
		[InspectorName("Buff/EnemyBuff/Teresa_Knights_Buff")]
		Teresa_Knights_Buff = 164,
		[InspectorName("DeBuff/EnemyBuff/Teresa_Knights_DeBuff")]
		Teresa_Knights_DeBuff = 165,
		/// <summary>
		/// Friendly is a submenu of its own, separate from EnemyBuff, and holds the two FightBuff
		/// entries (166, 167).
		/// </summary>
		[InspectorName("Buff/Friendly/NPC_FightBuff")]
		NPC_FightBuff = 166,
		[InspectorName("Buff/Friendly/Lab_FightBuff")]
		Lab_FightBuff = 167,
		/// <summary>
		/// Bleed_22, 26, 27 and 28 take 168 to 171, so here too the numeric suffix is not an offset
		/// from the value.
		/// </summary>
		[InspectorName("Buff/Bleed/Bleed_22_Buff")]
		Bleed_22_Buff = 168,
		[InspectorName("Buff/Bleed/Bleed_26_Buff")]
		Bleed_26_Buff = 169,
		[InspectorName("Buff/Bleed/Bleed_27_Buff")]
		Bleed_27_Buff = 170,
		[InspectorName("Buff/Bleed/Bleed_28_Buff")]
		Bleed_28_Buff = 171,
		/// <summary>
		/// The Lightning and Poison entries continue the same pattern. Lightning 22 and 26 are at
		/// 172 and 173, Poison_25_Buff at 174 and Poison_28_DeBuff at 175.
		/// </summary>
		[InspectorName("Buff/Lightning/Lightning_22_Buff")]
		Lightning_22_Buff = 172,
		[InspectorName("Buff/Lightning/Lightning_26_Buff")]
		Lightning_26_Buff = 173,
		[InspectorName("Buff/Poison/Poison_25_Buff")]
		Poison_25_Buff = 174,
		[InspectorName("DeBuff/Poison/Poison_28_Buff")]
		Poison_28_DeBuff = 175,
		/// <summary>
		/// Weakness_22, 24 and 25 take 176 to 178, followed by Life_22 and Life_23 at 179 and 180.
		/// </summary>
		[InspectorName("Buff/Weakness/Weakness_22_Buff")]
		Weakness_22_Buff = 176,
		[InspectorName("Buff/Weakness/Weakness_24_Buff")]
		Weakness_24_Buff = 177,
		[InspectorName("Buff/Weakness/Weakness_25_Buff")]
		Weakness_25_Buff = 178,
		[InspectorName("Buff/Life/Life_22_Buff")]
		Life_22_Buff = 179,
		[InspectorName("Buff/Life/Life_23_Buff")]
		Life_23_Buff = 180,
		/// <summary>
		/// The Fire 23, 24 and 27 entries take 181 to 183. Only Fire_24 is labelled DeBuff, so it
		/// appears under a different top submenu from its neighbours.
		/// </summary>
		[InspectorName("Buff/Fire/Fire_23_Buff")]
		Fire_23_Buff = 181,
		[InspectorName("DeBuff/Fire/Fire_24_DeBuff")]
		Fire_24_DeBuff = 182,
		[InspectorName("Buff/Fire/Fire_27_Buff")]
		Fire_27_Buff = 183,
		[InspectorName("Buff/Vibrate/Vibrate_22_Buff")]
		Vibrate_22_Buff = 184,
		[InspectorName("DeBuff/Vibrate/Vibrate_25_DeBuff")]
		Vibrate_25_DeBuff = 185,
		/// <summary>
		/// Preloader_20_Buff (186) and Preloader_21_Buff (187) are separate from their Count_Buff
		/// variants at 284 and 285.
		/// </summary>
		[InspectorName("Buff/Preloader/Preloader_20_Buff")]
		Preloader_20_Buff = 186,
		[InspectorName("Buff/Preloader/Preloader_21_Buff")]
		Preloader_21_Buff = 187,
		[InspectorName("Buff/Bullet/Bullet_22_Buff")]
		Bullet_22_Buff = 188,
		[InspectorName("Buff/Bullet/Bullet_24_Buff")]
		Bullet_24_Buff = 189,
		/// <summary>
		/// Convert_18_A_Buff and Convert_18_B_Buff (190, 191) put A before B. Convert_19_Buff (192)
		/// stands alone.
		/// </summary>
		[InspectorName("Buff/Convert/Convert_18_A_Buff")]
		Convert_18_A_Buff = 190,
		[InspectorName("Buff/Convert/Convert_18_B_Buff")]
		Convert_18_B_Buff = 191,
		[InspectorName("Buff/Convert/Convert_19_Buff")]
		Convert_19_Buff = 192,
		[InspectorName("Buff/Cold/Cold_20_Buff")]
		Cold_20_Buff = 193,
		[InspectorName("Buff/Summon/Summon_16_Buff")]
		Summon_16_Buff = 194,
		/// <summary>
		/// ChargeDamageUP_Buff_1 to _7 are consecutive, so value minus 194 gives the suffix, for
		/// example 197 − 194 = 3. ChargeDamageUP_Buff_8 is 304, where the same arithmetic gives
		/// 110.
		/// </summary>
		[InspectorName("Buff/BStrength/ChargeDamageUP_Buff_1")]
		ChargeDamageUP_Buff_1 = 195,
		[InspectorName("Buff/BStrength/ChargeDamageUP_Buff_2")]
		ChargeDamageUP_Buff_2 = 196,
		[InspectorName("Buff/BStrength/ChargeDamageUP_Buff_3")]
		ChargeDamageUP_Buff_3 = 197,
		[InspectorName("Buff/BStrength/ChargeDamageUP_Buff_4")]
		ChargeDamageUP_Buff_4 = 198,
		[InspectorName("Buff/BStrength/ChargeDamageUP_Buff_5")]
		ChargeDamageUP_Buff_5 = 199,
		[InspectorName("Buff/BStrength/ChargeDamageUP_Buff_6")]
		ChargeDamageUP_Buff_6 = 200,
		[InspectorName("Buff/BStrength/ChargeDamageUP_Buff_7")]
		ChargeDamageUP_Buff_7 = 201,
		/// <summary>
		/// BStrength_Buff, _10 and _17 occupy 202 to 204. Later BStrength entries are at 363 (_23),
		/// 378 (_26) and 379 (_27_DeBuff).
		/// </summary>
		[InspectorName("Buff/BStrength/BStrength_Buff")]
		BStrength_Buff = 202,
		[InspectorName("Buff/BStrength/BStrength_10_Buff")]
		BStrength_10_Buff = 203,
		[InspectorName("Buff/BStrength/BStrength_17_Buff")]
		BStrength_17_Buff = 204,
		[InspectorName("DeBuff/EnemyBuff/Lin_Boss_Debuff")]
		Lin_Boss_Debuff = 205,
		[InspectorName("DeBuff/Bleed/Bleed_Enemy")]
		Bleed_Enemy = 206,
		/// <summary>
		/// The member is Class1_2_Passive, while the label leaf is "1_2Passive". Class1_2_SkillBuff
		/// (217) and Class1_2_UltBuff (246) share the Class1_2 prefix.
		/// </summary>
		[InspectorName("Buff/Class/1_2Passive")]
		Class1_2_Passive = 207,
		/// <summary>
		/// Common_DeBuff_1 to _6 are consecutive, so _n has value 207 + n; _4, for example, is 211.
		/// </summary>
		[InspectorName("DeBuff/Common/Common_DeBuff_1")]
		Common_DeBuff_1 = 208,
		[InspectorName("DeBuff/Common/Common_DeBuff_2")]
		Common_DeBuff_2 = 209,
		[InspectorName("DeBuff/Common/Common_DeBuff_3")]
		Common_DeBuff_3 = 210,
		[InspectorName("DeBuff/Common/Common_DeBuff_4")]
		Common_DeBuff_4 = 211,
		[InspectorName("DeBuff/Common/Common_DeBuff_5")]
		Common_DeBuff_5 = 212,
		[InspectorName("DeBuff/Common/Common_DeBuff_6")]
		Common_DeBuff_6 = 213,
		/// <summary>
		/// Convert_5_A (214) is even and its B half (215) odd. Convert_12 (101, 102), Convert_17
		/// (157, 158) and Convert_23 (369, 370) instead start on an odd value, so the parity of a
		/// value does not identify the A or B half.
		/// </summary>
		[InspectorName("Buff/Convert/Convert_5_A")]
		Convert_5_A = 214,
		[InspectorName("Buff/Convert/Convert_5_B")]
		Convert_5_B = 215,
		[InspectorName("Buff/Normal/Normal_N18_Lock")]
		Normal_N18_Lock = 216,
		[InspectorName("Buff/Class/1_2SkillBuff")]
		Class1_2_SkillBuff = 217,
		[InspectorName("Buff/Class/4_2PassiveBuff")]
		Class4_2_Passive = 218,
		/// <summary>
		/// The suffixes do not follow value order. Keepsake_IP_Buff1 is 220, Buff3 is 221 and Buff2
		/// is 222, while the unsuffixed Keepsake_IP_Buff is 219.
		/// </summary>
		[InspectorName("Buff/Keepsake/Keepsake_IP_Buff")]
		Keepsake_IP_Buff = 219,
		[InspectorName("Buff/Keepsake/Keepsake_IP_Buff1")]
		Keepsake_IP_Buff1 = 220,
		[InspectorName("Buff/Keepsake/Keepsake_IP_Buff3")]
		Keepsake_IP_Buff3 = 221,
		[InspectorName("Buff/Keepsake/Keepsake_IP_Buff2")]
		Keepsake_IP_Buff2 = 222,
		[InspectorName("Buff/Talent/Talent_003_Buff")]
		Talent_003_Buff = 223,
		[InspectorName("Buff/Life/Life_10_Buff")]
		Life_10_Buff = 224,
		[InspectorName("Buff/Weapon/Weapon_Affixes_5_AvoidDeath_Buff")]
		Weapon_Affixes_5_AvoidDeath_Buff = 225,
		[InspectorName("Buff/Keepsake/Keepsake_V_Buff")]
		Keepsake_V_Buff = 226,
		[InspectorName("Buff/Common/MovementUP")]
		MovementUP = 227,
		/// <summary>
		/// The label leaf is "Test" while the member name is Test_Buff. The entry has value 228 and
		/// sits under Buff/Common.
		/// </summary>
		[InspectorName("Buff/Common/Test")]
		Test_Buff = 228,
		[InspectorName("Buff/Coin/CoinSynergy260_Buff")]
		CoinSynergy260_Buff = 229,
		[InspectorName("Buff/Keepsake/Keepsake_Sifu_Buff")]
		Keepsake_Sifu_Buff = 230,
		[InspectorName("Buff/Keepsake/Keepsake_Maiko_Buff")]
		Keepsake_Maiko_Buff = 231,
		[InspectorName("Buff/Keepsake/Keepsake_Pharaoh1_Buff")]
		Keepsake_Pharaoh1_Buff = 232,
		[InspectorName("Buff/Keepsake/Keepsake_Pharaoh2_Buff")]
		Keepsake_Pharaoh2_Buff = 233,
		[InspectorName("Buff/Keepsake/Keepsake_Teresa_Buff")]
		Keepsake_Teresa_Buff = 234,
		[InspectorName("Buff/Keepsake/Keepsake_Teresa_BaseBuff")]
		Keepsake_Teresa_BaseBuff = 235,
		[InspectorName("Buff/Keepsake/Keepsake_Pharaoh3_Buff")]
		Keepsake_Pharaoh3_Buff = 236,
		[InspectorName("Buff/Keepsake/Keepsake_Pharaoh3_Buff_1")]
		Keepsake_Pharaoh3_Buff_1 = 237,
		/// <summary>
		/// Keepsake_Yuki_FoodBuff1 to 5 are consecutive, so FoodBuff n has value 237 + n;
		/// FoodBuff5, for example, is 242.
		/// </summary>
		[InspectorName("Buff/Keepsake/Keepsake_Yuki_FoodBuff1")]
		Keepsake_Yuki_FoodBuff1 = 238,
		[InspectorName("Buff/Keepsake/Keepsake_Yuki_FoodBuff2")]
		Keepsake_Yuki_FoodBuff2 = 239,
		[InspectorName("Buff/Keepsake/Keepsake_Yuki_FoodBuff3")]
		Keepsake_Yuki_FoodBuff3 = 240,
		[InspectorName("Buff/Keepsake/Keepsake_Yuki_FoodBuff4")]
		Keepsake_Yuki_FoodBuff4 = 241,
		[InspectorName("Buff/Keepsake/Keepsake_Yuki_FoodBuff5")]
		Keepsake_Yuki_FoodBuff5 = 242,
		[InspectorName("Buff/Keepsake/Keepsake_Aoi_Buff1")]
		Keepsake_Aoi_Buff1 = 243,
		[InspectorName("Buff/Keepsake/Keepsake_Aoi_Buff2")]
		Keepsake_Aoi_Buff2 = 244,
		[InspectorName("Buff/Weapon/Primary_HollowKnights_Buff")]
		Primary_HollowKnights_Buff = 245,
		[InspectorName("Buff/Class/Class1_2_UltBuff")]
		Class1_2_UltBuff = 246,
		/// <summary>
		/// In the Preloader pair block from 247 to 280 every B member is its A member plus one,
		/// with A odd. The pairs are declared in the order 7, 1, 2, 3, 4, 5, 6, 8 to 11, then 14 to
		/// 19, and no pairs numbered 12 or 13 appear.
		/// </summary>
		[InspectorName("Buff/Preloader/Preloader_7_A")]
		Preloader_7_A = 247,
		[InspectorName("Buff/Preloader/Preloader_7_B")]
		Preloader_7_B = 248,
		[InspectorName("Buff/Preloader/Preloader_1_A")]
		Preloader_1_A = 249,
		[InspectorName("Buff/Preloader/Preloader_1_B")]
		Preloader_1_B = 250,
		[InspectorName("Buff/Preloader/Preloader_2_A")]
		Preloader_2_A = 251,
		[InspectorName("Buff/Preloader/Preloader_2_B")]
		Preloader_2_B = 252,
		[InspectorName("Buff/Preloader/Preloader_3_A")]
		Preloader_3_A = 253,
		[InspectorName("Buff/Preloader/Preloader_3_B")]
		Preloader_3_B = 254,
		[InspectorName("Buff/Preloader/Preloader_4_A")]
		Preloader_4_A = 255,
		[InspectorName("Buff/Preloader/Preloader_4_B")]
		Preloader_4_B = 256,
		[InspectorName("Buff/Preloader/Preloader_5_A")]
		Preloader_5_A = 257,
		[InspectorName("Buff/Preloader/Preloader_5_B")]
		Preloader_5_B = 258,
		[InspectorName("Buff/Preloader/Preloader_6_A")]
		Preloader_6_A = 259,
		[InspectorName("Buff/Preloader/Preloader_6_B")]
		Preloader_6_B = 260,
		[InspectorName("Buff/Preloader/Preloader_8_A")]
		Preloader_8_A = 261,
		[InspectorName("Buff/Preloader/Preloader_8_B")]
		Preloader_8_B = 262,
		[InspectorName("Buff/Preloader/Preloader_9_A")]
		Preloader_9_A = 263,
		[InspectorName("Buff/Preloader/Preloader_9_B")]
		Preloader_9_B = 264,
		[InspectorName("Buff/Preloader/Preloader_10_A")]
		Preloader_10_A = 265,
		[InspectorName("Buff/Preloader/Preloader_10_B")]
		Preloader_10_B = 266,
		[InspectorName("Buff/Preloader/Preloader_11_A")]
		Preloader_11_A = 267,
		[InspectorName("Buff/Preloader/Preloader_11_B")]
		Preloader_11_B = 268,
		[InspectorName("Buff/Preloader/Preloader_14_A")]
		Preloader_14_A = 269,
		[InspectorName("Buff/Preloader/Preloader_14_B")]
		Preloader_14_B = 270,
		[InspectorName("Buff/Preloader/Preloader_15_A")]
		Preloader_15_A = 271,
		[InspectorName("Buff/Preloader/Preloader_15_B")]
		Preloader_15_B = 272,
		[InspectorName("Buff/Preloader/Preloader_16_A")]
		Preloader_16_A = 273,
		[InspectorName("Buff/Preloader/Preloader_16_B")]
		Preloader_16_B = 274,
		[InspectorName("Buff/Preloader/Preloader_17_A")]
		Preloader_17_A = 275,
		[InspectorName("Buff/Preloader/Preloader_17_B")]
		Preloader_17_B = 276,
		[InspectorName("Buff/Preloader/Preloader_18_A")]
		Preloader_18_A = 277,
		[InspectorName("Buff/Preloader/Preloader_18_B")]
		Preloader_18_B = 278,
		[InspectorName("Buff/Preloader/Preloader_19_A")]
		Preloader_19_A = 279,
		[InspectorName("Buff/Preloader/Preloader_19_B")]
		Preloader_19_B = 280,
		[InspectorName("Buff/Weapon/Weapon_Affixes_5_RepeatedPunctures_Buff")]
		Weapon_Affixes_5_RepeatedPunctures_Buff = 281,
		/// <summary>
		/// The Count_Buff entries take 282 to 295. Their base names match earlier members with
		/// other values; CatBarFood_001 is 114, for example, while CatBarFood_001_Count_Buff is
		/// 287.
		/// </summary>
		[InspectorName("Buff/Coin/Coin_9_Count_Buff")]
		Coin_9_Count_Buff = 282,
		[InspectorName("Buff/Coin/Coin_15_Count_Buff")]
		Coin_15_Count_Buff = 283,
		[InspectorName("Buff/Preloader/Preloader_20_Count_Buff")]
		Preloader_20_Count_Buff = 284,
		[InspectorName("Buff/Preloader/Preloader_21_Count_Buff")]
		Preloader_21_Count_Buff = 285,
		[InspectorName("Buff/Food/CatBarFood_000_Count_Buff")]
		CatBarFood_000_Count_Buff = 286,
		[InspectorName("Buff/Food/CatBarFood_001_Count_Buff")]
		CatBarFood_001_Count_Buff = 287,
		[InspectorName("Buff/Food/CatBarFood_005_Count_Buff")]
		CatBarFood_005_Count_Buff = 288,
		[InspectorName("Buff/Food/CatBarFood_006_Count_Buff")]
		CatBarFood_006_Count_Buff = 289,
		/// <summary>
		/// The blank line between this attribute and the member does not detach it. An attribute
		/// applies to the next declaration whatever whitespace comes between.
		/// </summary>
		[InspectorName("Buff/Food/CatBarFood_007_Count_Buff")]

		CatBarFood_007_Count_Buff = 290,
		[InspectorName("Buff/Difficulty/Difficulty_Negative_Count_Buff")]
		Difficulty_Negative_Count_Buff = 291,
		/// <summary>
		/// The random weapon Count_Buff entries take 292 to 295: Primary 1 and 2, then Second 1 and
		/// 2.
		/// </summary>
		[InspectorName("Buff/Difficulty/Difficulty_RandomPrimaryWeapon1_Count_Buff")]
		Difficulty_RandomPrimaryWeapon1_Count_Buff = 292,
		[InspectorName("Buff/Difficulty/Difficulty_RandomPrimaryWeapon2_Count_Buff")]
		Difficulty_RandomPrimaryWeapon2_Count_Buff = 293,
		[InspectorName("Buff/Difficulty/Difficulty_RandomSecondWeapon1_Count_Buff")]
		Difficulty_RandomSecondWeapon1_Count_Buff = 294,
		[InspectorName("Buff/Difficulty/Difficulty_RandomSecondWeapon2_Count_Buff")]
		Difficulty_RandomSecondWeapon2_Count_Buff = 295,
		/// <summary>
		/// These three use the prefix "Class_1_2" with an underscore after Class, unlike
		/// Class1_2_Passive. A string match on "Class1_2" does not find 296 to 298.
		/// </summary>
		[InspectorName("Buff/Class/1_2_Step1_Buff")]
		Class_1_2_Step1_Buff = 296,

		[InspectorName("Buff/Class/1_2_Step2_Buff")]
		Class_1_2_Step2_Buff = 297,

		[InspectorName("Buff/Class/1_2_Step3_Buff")]
		Class_1_2_Step3_Buff = 298,


		/// <summary>
		/// The Horserace entries are not contiguous: C2 is at 299 and 300, I3 at 301, M1 at 303,
		/// Common 1 to 12_2 at 305 to 312, and Common_18 at 322.
		/// </summary>
		[InspectorName("Buff/EnemyBuff/HorseraceC2_Buff1")]
		HorseraceC2_Buff1 = 299,

		[InspectorName("Buff/EnemyBuff/HorseraceC2_Buff2")]
		HorseraceC2_Buff2 = 300,

		[InspectorName("Buff/EnemyBuff/HorseraceI3_Buff")]
		HorseraceI3_Buff = 301,

		[InspectorName("Buff/Weapon/Weapon_Affixes_5_EnhanceDamage_Buff")]
		Weapon_Affixes_5_EnhanceDamage_Buff = 302,

		[InspectorName("Buff/EnemyBuff/HorseraceM1_Buff")]
		HorseraceM1_Buff = 303,

		[InspectorName("Buff/BStrength/ChargeDamageUP_Buff_8")]
		ChargeDamageUP_Buff_8 = 304,

		[InspectorName("Buff/EnemyBuff/Horserace_Common_1")]
		Horserace_Common_1 = 305,

		[InspectorName("Buff/EnemyBuff/Horserace_Common_2")]
		Horserace_Common_2 = 306,

		[InspectorName("Buff/EnemyBuff/Horserace_Common_3")]
		Horserace_Common_3 = 307,

		[InspectorName("Buff/EnemyBuff/Horserace_Common_10")]
		Horserace_Common_10 = 308,

		[InspectorName("Buff/EnemyBuff/Horserace_Common_11_1")]
		Horserace_Common_11_1 = 309,

		[InspectorName("Buff/EnemyBuff/Horserace_Common_11_2")]
		Horserace_Common_11_2 = 310,

		[InspectorName("Buff/EnemyBuff/Horserace_Common_12_1")]
		Horserace_Common_12_1 = 311,

		[InspectorName("Buff/EnemyBuff/Horserace_Common_12_2")]
		Horserace_Common_12_2 = 312,



		/// <summary>
		/// Weapon_CardMaster_Buff1 to 5 are consecutive, so Buff n has value 312 + n.
		/// Weapon_Mods_CardMaster6_Buff is a separate member at 539.
		/// </summary>
		[InspectorName("Buff/Weapon/Weapon_CardMaster_Buff1")]
		Weapon_CardMaster_Buff1 = 313,

		[InspectorName("Buff/Weapon/Weapon_CardMaster_Buff2")]
		Weapon_CardMaster_Buff2 = 314,

		[InspectorName("Buff/Weapon/Weapon_CardMaster_Buff3")]
		Weapon_CardMaster_Buff3 = 315,

		[InspectorName("Buff/Weapon/Weapon_CardMaster_Buff4")]
		Weapon_CardMaster_Buff4 = 316,

		[InspectorName("Buff/Weapon/Weapon_CardMaster_Buff5")]
		Weapon_CardMaster_Buff5 = 317,


		[InspectorName("Buff/Common/Rebirth_ReDamageBuff")]
		Rebirth_ReDamageBuff = 318,


		/// <summary>
		/// Keepsake_Robo_Buff1 to 3 (319 to 321) are separate from the Keepsake_Robo1_1 to 1_3
		/// members at 463 to 465.
		/// </summary>
		[InspectorName("Buff/Keepsake/Keepsake_Robo_Buff1")]
		Keepsake_Robo_Buff1 = 319,


		[InspectorName("Buff/Keepsake/Keepsake_Robo_Buff2")]
		Keepsake_Robo_Buff2 = 320,


		[InspectorName("Buff/Keepsake/Keepsake_Robo_Buff3")]
		Keepsake_Robo_Buff3 = 321,

		[InspectorName("Buff/EnemyBuff/Horserace_Common_18_Buff")]
		Horserace_Common_18_Buff = 322,


		[InspectorName("Buff/Summon/Summon_21_Buff1")]
		Summon_21_Buff1 = 323,


		[InspectorName("Buff/Summon/Summon_21_Buff2")]
		Summon_21_Buff2 = 324,



		/// <summary>
		/// The PB4 purchase entry (325) joins PB4Boss_PlayerBuff (99) under Buff/Difficulty rather
		/// than the EnemyBuff/Difficulty submenu.
		/// </summary>
		[InspectorName("Buff/Difficulty/Difficulty_PB4_PurchaseUP_Buff")]
		Difficulty_PB4_PurchaseUP_Buff = 325,

		[InspectorName("Buff/Weapon/Weapon_Affixes_5_HeartShot_Buff")]
		Weapon_Affixes_5_HeartShot_Buff = 326,

		[InspectorName("Buff/Difficulty/Difficulty_BossUP_4_Buff")]
		Difficulty_BossUP_4_Buff = 327,

		[InspectorName("Buff/Difficulty/Difficulty_BossUP_4_Buff_Player")]
		Difficulty_BossUP_4_Buff_Player = 328,


		/// <summary>
		/// The member has a _Buff suffix that the label leaf "Summon_22" lacks. Summon_24_Buff and
		/// Summon_26_Buff (380, 381) follow the same pattern.
		/// </summary>
		[InspectorName("Buff/Summon/Summon_22")]
		Summon_22_Buff = 329,

		[InspectorName("Buff/Summon/Summon_Player_Buff")]
		Summon_Player_Buff = 330,

		[InspectorName("Buff/Summon/Summon_Boss_Buff")]
		Summon_Boss_Buff = 331,

		/// <summary>
		/// Class2_2 entries take 332 to 334, separate from Class2_Passive (92) and Class2_Ult (93).
		/// </summary>
		[InspectorName("Buff/Class/Class2_2_Buff")]
		Class2_2_Buff = 332,

		[InspectorName("Buff/Class/Class2_2_Ult_Buff")]
		Class2_2_Ult_Buff = 333,

		[InspectorName("Buff/Class/Class2_2_Passive_Buff")]
		Class2_2_Passive_Buff = 334,

        /// <summary>
        /// Declaration order is not suffix order here. Bleed_33_Buff (336) comes before
        /// Bleed_31_Buff (337).
        /// </summary>
        [InspectorName("Buff/Bleed/Bleed_29_Buff")]
        Bleed_29_Buff = 335,

        [InspectorName("Buff/Bleed/Bleed_33_Buff")]
        Bleed_33_Buff = 336,


        [InspectorName("Buff/Bleed/Bleed_31_Buff")]
        Bleed_31_Buff = 337,


        [InspectorName("Buff/Lightning/Lightning_31_Buff")]
        Lightning_31_Buff = 338,

        [InspectorName("DeBuff/Poison/Poison_32_Buff")]
        Poison_32_DeBuff = 339,

        /// <summary>
        /// Weakness_28 has two members, a Buff at 340 and a DeBuff at 341, listed under different
        /// top submenus.
        /// </summary>
        [InspectorName("Buff/Weakness/Weakness_28_Buff")]
        Weakness_28_Buff = 340,

        [InspectorName("DeBuff/Weakness/Weakness_28_DeBuff")]
        Weakness_28_DeBuff = 341,

        [InspectorName("DeBuff/Weakness/Weakness_31_DeBuff")]
        Weakness_31_DeBuff = 342,

        [InspectorName("Buff/Normal/Normal_27_Buff")]
        Normal_27_Buff = 343,

        [InspectorName("Buff/Normal/Normal_30_Buff")]
        Normal_30_Buff = 344,

        [InspectorName("Buff/Normal/Normal_31_Buff")]
        Normal_31_Buff = 345,

        /// <summary>
        /// Life 25, 26 and 27 take 346 to 348. Life_25 is labelled DeBuff and so appears apart from
        /// the other two.
        /// </summary>
        [InspectorName("DeBuff/Life/Life_25_DeBuff")]
        Life_25_DeBuff = 346,

        [InspectorName("Buff/Life/Life_26_Buff")]
        Life_26_Buff = 347,

        [InspectorName("Buff/Life/Life_27_Buff")]
        Life_27_Buff = 348,

        [InspectorName("Buff/Lightning/Lightning_29_Buff")]
        Lightning_29_Buff = 349,

        [InspectorName("DeBuff/Fire/Fire_28_DeBuff")]
        Fire_28_DeBuff = 350,

        [InspectorName("DeBuff/Fire/Fire_30_DeBuff")]
        Fire_30_DeBuff = 351,

        [InspectorName("Buff/Preloader/Preloader_27_Buff")]
        Preloader_27_Buff = 352,

        [InspectorName("Buff/Preloader/Preloader_25_Buff_A")]
        Preloader_25_Buff_A = 353,

        [InspectorName("Buff/Preloader/Preloader_29_Buff_A")]
        Preloader_29_Buff_A = 354,

        [InspectorName("Buff/Preloader/Preloader_30_Buff_A")]
        Preloader_30_Buff_A = 355,

        [InspectorName("Buff/Preloader/Preloader_30_DeBuff")]
        Preloader_30_DeBuff = 356,

        /// <summary>
        /// The numbered Coin_26_Buff1 (357) and Buff2 (358) come before the unnumbered Coin_26_Buff
        /// (359).
        /// </summary>
        [InspectorName("Buff/Coin/Coin_26_Buff1")]
        Coin_26_Buff1 = 357,

        [InspectorName("Buff/Coin/Coin_26_Buff2")]
        Coin_26_Buff2 = 358,

        [InspectorName("Buff/Coin/Coin_26_Buff")]
        Coin_26_Buff = 359,

        [InspectorName("DeBuff/Coin/Coin_27_DeBuff")]
        Coin_27_DeBuff = 360,

        [InspectorName("DeBuff/Coin/Coin_30_Buff")]
        Coin_30_Buff = 361,

        [InspectorName("Buff/Coin/Coin_24_Buff")]
        Coin_24_Buff = 362,

        [InspectorName("Buff/BStrength/BStrength_23_Buff")]
        BStrength_23_Buff = 363,

        /// <summary>
        /// The Weekly entries are spread out: Debuff_1 and Debuff_2 at 364 and 365, Debuff_3 at
        /// 466, and Buff_8 at 549, the last value.
        /// </summary>
        [InspectorName("Buff/Weekly/Weekly_Debuff_1")]
        Weekly_Debuff_1 = 364,

        [InspectorName("Buff/Weekly/Weekly_Debuff_2")]
        Weekly_Debuff_2 = 365,

        [InspectorName("Buff/Bullet/Bullet_26_Buff")]
        Bullet_26_Buff = 366,

        [InspectorName("Buff/Bullet/Bullet_29_Buff")]
        Bullet_29_Buff = 367,

        [InspectorName("DeBuff/Bullet/Bullet_30_DeBuff")]
        Bullet_30_DeBuff = 368,

        [InspectorName("Buff/Convert/Convert_23_A")]
        Convert_23_A = 369,

        [InspectorName("Buff/Convert/Convert_23_B")]
        Convert_23_B = 370,

        /// <summary>
        /// The Convert_26 pair takes 371 and 372 with A first, directly after the Convert_23 pair.
        /// </summary>
        [InspectorName("Buff/Convert/Convert_26_A")]
        Convert_26_A = 371,
        [InspectorName("Buff/Convert/Convert_26_B")]
        Convert_26_B = 372,

        [InspectorName("Buff/Shield/Shield_24_Buff")]
        Shield_24_Buff = 373,

        /// <summary>
        /// Cold_24_Buff (374) is followed by the Cold 25, 29 and 31 DeBuff entries (375 to 377).
        /// Cold_26_Buff is declared much later at 494.
        /// </summary>
        [InspectorName("Buff/Cold/Cold_24_Buff")]
        Cold_24_Buff = 374,

        [InspectorName("DeBuff/Cold/Cold_25_DeBuff")]
        Cold_25_DeBuff = 375,

        [InspectorName("DeBuff/Cold/Cold_29_DeBuff")]
        Cold_29_DeBuff = 376,

        [InspectorName("DeBuff/Cold/Cold_31_DeBuff")]
        Cold_31_DeBuff = 377,


        [InspectorName("Buff/BStrength/BStrength_26_Buff")]
        BStrength_26_Buff = 378,

        [InspectorName("DeBuff/BStrength/BStrength_27_DeBuff")]
        BStrength_27_DeBuff = 379,


        [InspectorName("Buff/Summon/Summon_24")]
        Summon_24_Buff = 380,


        [InspectorName("Buff/Summon/Summon_26")]
        Summon_26_Buff = 381,


        /// <summary>
        /// This member uses "Weapon_Mod_1_" where the ones that follow use "Weapon_Mods_". A prefix
        /// match on "Weapon_Mods_" therefore misses 382.
        /// </summary>
        [InspectorName("Buff/Weapon/Weapon_Mod_1_Katana10_Buff")]
        Weapon_Mod_1_Katana10_Buff = 382,

        [InspectorName("Buff/Weapon/Weapon_Mods_TwinBlade9_Buff")]
        Weapon_Mods_TwinBlade9_Buff = 383,

        /// <summary>
        /// The Weapon_Mods entries fill 383 to 418, then 420 to 424, with
        /// Weapon_Mods_Parrykatana7_Buff at 479 and Weapon_Mods_CardMaster6_Buff at 539.
        /// Difficulty_PB6_Buff (419) interrupts the run.
        /// </summary>
        [InspectorName("Buff/Weapon/Weapon_Mods_Yoto2_Buff")]
        Weapon_Mods_Yoto2_Buff = 384,

        [InspectorName("Buff/Weapon/Weapon_Mods_BloodMagicRepeating6_Buff")]
        Weapon_Mods_BloodMagicRepeating6_Buff = 385,

        [InspectorName("Buff/Weapon/Weapon_Mods_BloodMagicRepeating9_Buff")]
        Weapon_Mods_BloodMagicRepeating9_Buff = 386,

        [InspectorName("Buff/Weapon/Weapon_Mods_Bow8_Buff")]
        Weapon_Mods_Bow8_Buff = 387,

        [InspectorName("Buff/Weapon/Weapon_Mods_Glock2_Buff")]
        Weapon_Mods_Glock2_Buff = 388,

        [InspectorName("Buff/Weapon/Weapon_Mods_Glock9_Buff")]
        Weapon_Mods_Glock9_Buff = 389,

        [InspectorName("Buff/Weapon/Weapon_Mods_Glock5_Buff")]
        Weapon_Mods_Glock5_Buff = 390,

        [InspectorName("Buff/Weapon/Weapon_Mods_Sakura4_Buff")]
        Weapon_Mods_Sakura4_Buff = 391,

        [InspectorName("Buff/Weapon/Weapon_Mods_Sakura5_Buff")]
        Weapon_Mods_Sakura5_Buff = 392,

        [InspectorName("Buff/Weapon/Weapon_Mods_Sakura8_Buff")]
        Weapon_Mods_Sakura8_Buff = 393,

        [InspectorName("Buff/Weapon/Weapon_Mods_LightningStaff8_Buff")]
        Weapon_Mods_LightningStaff8_Buff = 394,

        [InspectorName("Buff/Weapon/Weapon_Mods_BubblesGun2_Buff")]
        Weapon_Mods_BubblesGun2_Buff = 395,

        [InspectorName("Buff/Weapon/Weapon_Mods_BubblesGun3_Buff")]
        Weapon_Mods_BubblesGun3_Buff = 396,

        [InspectorName("Buff/Weapon/Weapon_Mods_BubblesGun6_Buff")]
        Weapon_Mods_BubblesGun6_Buff = 397,

        /// <summary>
        /// The _1 variant (398) is a separate member from Weapon_Mods_BubblesGun6_Buff (397).
        /// </summary>
        [InspectorName("Buff/Weapon/Weapon_Mods_BubblesGun6_Buff_1")]
        Weapon_Mods_BubblesGun6_Buff_1 = 398,

        [InspectorName("Buff/Weapon/Weapon_Mods_BubblesGun8_Buff")]
        Weapon_Mods_BubblesGun8_Buff = 399,

        [InspectorName("Buff/Weapon/Weapon_Mods_Gatling7_Buff")]
        Weapon_Mods_Gatling7_Buff = 400,

        [InspectorName("DeBuff/Weapon/Weapon_Mods_Gatling8_DeBuff")]
        Weapon_Mods_Gatling8_DeBuff = 401,

        [InspectorName("DeBuff/Weapon/Weapon_Mods_Kunai6_DeBuff")]
        Weapon_Mods_Kunai6_DeBuff = 402,

        [InspectorName("Buff/Weapon/Weapon_Mods_Kunai7_Buff")]
        Weapon_Mods_Kunai7_Buff = 403,

        [InspectorName("Buff/Weapon/Weapon_Mods_ParryBM6_Buff")]
        Weapon_Mods_ParryBM6_Buff = 404,

        [InspectorName("Buff/Weapon/Weapon_Mods_Revolver1_Buff")]
        Weapon_Mods_Revolver1_Buff = 405,

        [InspectorName("Buff/Weapon/Weapon_Mods_MedicalKit2_Buff")]
        Weapon_Mods_MedicalKit2_Buff = 406,

        [InspectorName("Buff/Weapon/Weapon_Mods_MedicalKit3_Buff")]
        Weapon_Mods_MedicalKit3_Buff = 407,

        [InspectorName("Buff/Weapon/Weapon_Mods_MedicalKit4_Buff")]
        Weapon_Mods_MedicalKit4_Buff = 408,

        [InspectorName("Buff/Weapon/Weapon_Mods_MagicSniper2_Buff")]
        Weapon_Mods_MagicSniper2_Buff = 409,

        [InspectorName("DeBuff/Weapon/Weapon_Mods_MagicSniper4_DeBuff")]
        Weapon_Mods_MagicSniper4_DeBuff = 410,

        [InspectorName("Buff/Weapon/Weapon_Mods_ShotGun2_Buff")]
        Weapon_Mods_ShotGun2_Buff = 411,

        [InspectorName("DeBuff/Weapon/Weapon_Mods_ShotGun3_DeBuff")]
        Weapon_Mods_ShotGun3_DeBuff = 412,

        [InspectorName("DeBuff/Weapon/Weapon_Mods_Sniper3_DeBuff")]
        Weapon_Mods_Sniper3_DeBuff = 413,

        [InspectorName("Buff/Weapon/Weapon_Mods_Sniper7_Buff")]
        Weapon_Mods_Sniper7_Buff = 414,

        [InspectorName("Buff/Weapon/Weapon_Mods_ShieldBattery2_Buff")]
        Weapon_Mods_ShieldBattery2_Buff = 415,


        [InspectorName("Buff/Weapon/Weapon_Mods_ShieldBattery3_Buff")]
        Weapon_Mods_ShieldBattery3_Buff = 416,

        [InspectorName("Buff/Weapon/Weapon_Mods_YingScythe8_Buff")]
        Weapon_Mods_YingScythe8_Buff = 417,

        [InspectorName("Buff/Weapon/Weapon_Mods_Kusanagi5_Buff")]
        Weapon_Mods_Kusanagi5_Buff = 418,

        /// <summary>
        /// The two PB6 entries are split: Difficulty_PB6_Buff at 419 and
        /// Difficulty_PB6_DamageUP_Buff at 425.
        /// </summary>
        [InspectorName("Buff/EnemyBuff/Difficulty/Difficulty_PB6_Buff")]
        Difficulty_PB6_Buff = 419,

        [InspectorName("Buff/Weapon/Weapon_Mods_Parrykatana1_Buff")]
        Weapon_Mods_Parrykatana1_Buff = 420,

        [InspectorName("Buff/Weapon/Weapon_Mods_Parrykatana5_Buff")]
        Weapon_Mods_Parrykatana5_Buff = 421,

        [InspectorName("Buff/Weapon/Weapon_Mods_Parrykatana6_Buff")]
        Weapon_Mods_Parrykatana6_Buff = 422,

        [InspectorName("Buff/Weapon/Weapon_Mods_SifuSword1_Buff")]
        Weapon_Mods_SifuSword1_Buff = 423,

        [InspectorName("Buff/Weapon/Weapon_Mods_SifuSword7_Buff")]
        Weapon_Mods_SifuSword7_Buff = 424,

        [InspectorName("Buff/EnemyBuff/Difficulty/Difficulty_PB6_DamageUP_Buff")]
        Difficulty_PB6_DamageUP_Buff = 425,

        [InspectorName("Buff/Life/Life_14_Buff")]
        Life_14_Buff = 426,

        [InspectorName("Buff/Normal/Normal_33_Buff")]
        Normal_33_Buff = 427,

        /// <summary>
        /// The Relic entries take 428 to 438, then 442, then 467 to 478. The _1 variants (472 to
        /// 478) carry their own values, apart from the base Relic numbers.
        /// </summary>
        [InspectorName("Buff/Relic/Relic_2_Buff")]
        Relic_2_Buff = 428,

        [InspectorName("Buff/Relic/Relic_6_Buff1")]
        Relic_6_Buff1 = 429,

        [InspectorName("Buff/Relic/Relic_6_Buff2")]
        Relic_6_Buff2 = 430,

        [InspectorName("Buff/Relic/Relic_12_Buff")]
        Relic_12_Buff = 431,

        [InspectorName("Buff/Relic/Relic_14_Buff1")]
        Relic_14_Buff1 = 432,

        [InspectorName("Buff/Relic/Relic_14_Buff2")]
        Relic_14_Buff2 = 433,

        [InspectorName("Buff/Relic/Relic_17_Buff")]
        Relic_17_Buff = 434,

        [InspectorName("Buff/Relic/Relic_20_Buff")]
        Relic_20_Buff = 435,


        [InspectorName("Buff/Relic/Relic_35_Buff")]
        Relic_35_Buff = 436,

        [InspectorName("Buff/Relic/Relic_39_Buff")]
        Relic_39_Buff = 437,

        [InspectorName("Buff/Relic/Relic_40_Buff")]
        Relic_40_Buff = 438,

        /// <summary>
        /// Summon_10_Buff (439) is distinct from Summon_10 (133). The two Summon_8 variants at 440
        /// and 441 likewise differ from Summon_8 (131).
        /// </summary>
        [InspectorName("Buff/Summon/Summon_10_Buff")]
        Summon_10_Buff = 439,

        [InspectorName("Buff/Summon/Summon_8_Buff_Player")]
        Summon_8_Buff_Player = 440,

        [InspectorName("Buff/Summon/Summon_8_Buff_Summon")]
        Summon_8_Buff_Summon = 441,

        [InspectorName("Buff/Relic/Relic_32_Buff")]
        Relic_32_Buff = 442,

        /// <summary>
        /// Enemy_Enhancement 1 to 15 map to 442 + n; 7, for example, is 449. After that the
        /// suffixes jump to 17, 18, 21 and 22 at 458 to 461, so the offset no longer holds.
        /// </summary>
        [InspectorName("Buff/Enemy_Enhancement/Enemy_Enhancement_1_Buff")]
        Enemy_Enhancement_1_Buff = 443,

        [InspectorName("Buff/Enemy_Enhancement/Enemy_Enhancement_2_Buff")]
        Enemy_Enhancement_2_Buff = 444,

        [InspectorName("Buff/Enemy_Enhancement/Enemy_Enhancement_3_Buff")]
        Enemy_Enhancement_3_Buff = 445,

        [InspectorName("Buff/Enemy_Enhancement/Enemy_Enhancement_4_Buff")]
        Enemy_Enhancement_4_Buff = 446,

        [InspectorName("Buff/Enemy_Enhancement/Enemy_Enhancement_5_Buff")]
        Enemy_Enhancement_5_Buff = 447,

        [InspectorName("Buff/Enemy_Enhancement/Enemy_Enhancement_6_Buff")]
        Enemy_Enhancement_6_Buff = 448,

        [InspectorName("Buff/Enemy_Enhancement/Enemy_Enhancement_7_Buff")]
        Enemy_Enhancement_7_Buff = 449,

        [InspectorName("Buff/Enemy_Enhancement/Enemy_Enhancement_8_Buff")]
        Enemy_Enhancement_8_Buff = 450,

        [InspectorName("Buff/Enemy_Enhancement/Enemy_Enhancement_9_Buff")]
        Enemy_Enhancement_9_Buff = 451,

        [InspectorName("Buff/Enemy_Enhancement/Enemy_Enhancement_10_Buff")]
        Enemy_Enhancement_10_Buff = 452,

        [InspectorName("Buff/Enemy_Enhancement/Enemy_Enhancement_11_Buff")]
        Enemy_Enhancement_11_Buff = 453,

        [InspectorName("Buff/Enemy_Enhancement/Enemy_Enhancement_12_Buff")]
        Enemy_Enhancement_12_Buff = 454,

        [InspectorName("Buff/Enemy_Enhancement/Enemy_Enhancement_13_Buff")]
        Enemy_Enhancement_13_Buff = 455,

        [InspectorName("Buff/Enemy_Enhancement/Enemy_Enhancement_14_Buff")]
        Enemy_Enhancement_14_Buff = 456,

        [InspectorName("Buff/Enemy_Enhancement/Enemy_Enhancement_15_Buff")]
        Enemy_Enhancement_15_Buff = 457,

        [InspectorName("Buff/Enemy_Enhancement/Enemy_Enhancement_17_Buff")]
        Enemy_Enhancement_17_Buff = 458,

        [InspectorName("Buff/Enemy_Enhancement/Enemy_Enhancement_18_Buff")]
        Enemy_Enhancement_18_Buff = 459,

        [InspectorName("Buff/Enemy_Enhancement/Enemy_Enhancement_21_Buff")]
        Enemy_Enhancement_21_Buff = 460,

        [InspectorName("Buff/Enemy_Enhancement/Enemy_Enhancement_22_Buff")]
        Enemy_Enhancement_22_Buff = 461,

        [InspectorName("Buff/Enemy_Enhancement/Enemy_Enhancement_Synergy_120_Buff")]
        Enemy_Enhancement_Synergy_120_Buff = 462,

        [InspectorName("Buff/Keepsake/Keepsake_Robo1_1_Buff")]
        Keepsake_Robo1_1_Buff = 463,

        [InspectorName("Buff/Keepsake/Keepsake_Robo1_2_Buff")]
        Keepsake_Robo1_2_Buff = 464,

        [InspectorName("Buff/Keepsake/Keepsake_Robo1_3_Buff")]
        Keepsake_Robo1_3_Buff = 465,

        /// <summary>
        /// Weekly_Debuff_3 (466) is far from Debuff_1 and Debuff_2 (364, 365), though all three
        /// share Buff/Weekly.
        /// </summary>
        [InspectorName("Buff/Weekly/Weekly_Debuff_3")]
        Weekly_Debuff_3 = 466,

        [InspectorName("Buff/Relic/Relic_43_Buff")]
        Relic_43_Buff = 467,

        [InspectorName("Buff/Relic/Relic_47_Buff")]
        Relic_47_Buff = 468,

        [InspectorName("Buff/Relic/Relic_48_Buff")]
        Relic_48_Buff = 469,

        [InspectorName("Buff/Relic/Relic_49_Buff")]
        Relic_49_Buff = 470,

        [InspectorName("Buff/Relic/Relic_50_Buff")]
        Relic_50_Buff = 471,

        /// <summary>
        /// These Relic _1 variants take 472 to 478 and are separate members from the unsuffixed
        /// Relic entries with the same base number.
        /// </summary>
        [InspectorName("Buff/Relic/Relic_14_1_Buff")]
        Relic_14_1_Buff = 472,

        [InspectorName("Buff/Relic/Relic_16_1_Buff")]
        Relic_16_1_Buff = 473,

        [InspectorName("Buff/Relic/Relic_20_1_Buff")]
        Relic_20_1_Buff = 474,

        [InspectorName("Buff/Relic/Relic_32_1_Buff")]
        Relic_32_1_Buff = 475,

        [InspectorName("Buff/Relic/Relic_33_1_Buff")]
        Relic_33_1_Buff = 476,

        [InspectorName("Buff/Relic/Relic_35_1_Buff")]
        Relic_35_1_Buff = 477,

        [InspectorName("Buff/Relic/Relic_39_1_Buff")]
        Relic_39_1_Buff = 478,

        [InspectorName("Buff/Weapon/Weapon_Mods_Parrykatana7_Buff")]
        Weapon_Mods_Parrykatana7_Buff = 479,

        [InspectorName("Buff/Keepsake/Keepsake_V1_1_Buff")]
        Keepsake_V1_1_Buff = 480,

        [InspectorName("Buff/Keepsake/Keepsake_W1_1_Buff")]
        Keepsake_W1_1_Buff = 481,

        /// <summary>
        /// The Drone_Talent entries take 482 to 489, then 491 and 492, with Keepsake_Teresa1_Buff
        /// at 490 between them. Drone_Talent_4_1_Buff and Drone_Talent_4_05_Buff are different
        /// names.
        /// </summary>
        [InspectorName("Buff/Drone/Drone_Talent_1_01_Buff")]
        Drone_Talent_1_01_Buff = 482,

        [InspectorName("Buff/Drone/Drone_Talent_1_02_Buff")]
        Drone_Talent_1_02_Buff = 483,

        [InspectorName("DeBuff/Drone/Drone_Talent_1_09_DeBuff")]
        Drone_Talent_1_09_DeBuff = 484,

        [InspectorName("Buff/Drone/Drone_Talent_2_01_Buff")]
        Drone_Talent_2_01_Buff = 485,

        [InspectorName("Buff/Drone/Drone_Talent_2_02_Buff")]
        Drone_Talent_2_02_Buff = 486,

        [InspectorName("Buff/Drone/Drone_Talent_3_01_Buff")]
        Drone_Talent_3_01_Buff = 487,

        [InspectorName("Buff/Drone/Drone_Talent_4_05_Buff")]
        Drone_Talent_4_05_Buff = 488,

        [InspectorName("Buff/Drone/Drone_Talent_4_10_Buff")]
        Drone_Talent_4_10_Buff = 489,

        [InspectorName("Buff/Keepsake/Keepsake_Teresa1_Buff")]
        Keepsake_Teresa1_Buff = 490,

        [InspectorName("Buff/Drone/Drone_Talent_4_1_Buff")]
        Drone_Talent_4_1_Buff = 491,

        [InspectorName("Buff/Drone/Drone_Talent_4_2_Buff")]
        Drone_Talent_4_2_Buff = 492,

        /// <summary>
        /// Sumire_Buff (493) and Sumire_DeBuff (496) are not adjacent. Cold_26_Buff and
        /// Class5_Passive sit between them.
        /// </summary>
        [InspectorName("Buff/EnemyBuff/Sumire_Buff")]
        Sumire_Buff = 493,

        [InspectorName("Buff/Cold/Cold_26_Buff")]
        Cold_26_Buff = 494,

        /// <summary>
        /// The Class5 entries span 495 to 506, except 504, which is None. Nothing can therefore
        /// test Class5 membership as a single numeric range.
        /// </summary>
        [InspectorName("Buff/Class/5Passive")]
        Class5_Passive = 495,

        [InspectorName("DeBuff/EnemyBuff/Sumire_DeBuff")]
        Sumire_DeBuff = 496,

        [InspectorName("Buff/Class/5Passive1")]
        Class5_Passive1 = 497,

        [InspectorName("Buff/Class/5Hunt")]
        Class5_Hunt = 498,

        [InspectorName("Buff/Class/5Growth")]
        Class5_Growth = 499,

        /// <summary>
        /// A Class5_Growth leaf also exists at the path "Buff/Class/5Growth", so that path is both
        /// a selectable entry and the parent of these labels.
        /// </summary>
        [InspectorName("Buff/Class/5Growth/VitalDamage")]
        Class5_Growth_VitalDamage = 500,

        [InspectorName("Buff/Class/5Growth/Hunt")]
        Class5_Growth_Hunt = 501,

        [InspectorName("Buff/Class/5Growth/NormalVitalEnergy")]
        Class5_Growth_NormalVitalEnergy = 502,

        [InspectorName("Buff/Class/5Growth/SpecialVitalEnergy")]
        Class5_Growth_SpecialVitalEnergy = 503,

        /// <summary>
        /// None is the only member whose name and label mark no effect. At 504 it is not the zero
        /// default, so a field meant to start empty must be set to None explicitly.
        /// </summary>
        [InspectorName("NoEffect/None")]
        None = 504,

        [InspectorName("Buff/Class/5Growth/VitalPierce")]
        Class5_Growth_VitalPierce = 505,

        [InspectorName("Buff/Class/5Growth/HomingDash")]
        Class5_Growth_HomingDash = 506,

        [InspectorName("Buff/Talent/Talent_47_Buff")]
        Talent_47_Buff = 507,

        /// <summary>
        /// Class7 entries take 508 to 513 and then 516, with Fire_36_SummonBuff (514) and
        /// Cold_29_SummonBuff (515) between them.
        /// </summary>
        [InspectorName("Buff/Class/7Rally")]
        Class7_Rally = 508,

        [InspectorName("Buff/Class/7Growth")]
        Class7_Growth = 509,

        [InspectorName("Buff/Class/7Growth/TwinBloodkin")]
        Class7_Growth_TwinBloodkin = 510,

        [InspectorName("Buff/Class/7Growth/LoveEcho")]
        Class7_Growth_LoveEcho = 511,

        [InspectorName("Buff/Class/7Growth/EndlessAttachment")]
        Class7_Growth_EndlessAttachment = 512,

        [InspectorName("Buff/Class/7Growth/CollectiveRevelry")]
        Class7_Growth_CollectiveRevelry = 513,

        [InspectorName("Buff/Fire/Fire_36_SummonBuff")]
        Fire_36_SummonBuff = 514,

        [InspectorName("Buff/Cold/Cold_29_SummonBuff")]
        Cold_29_SummonBuff = 515,

        [InspectorName("Buff/Class/7Passive")]
        Class7_Passive = 516,

        /// <summary>
        /// This is the second entry under the NoEffect top submenu, together with None.
        /// </summary>
        [InspectorName("NoEffect/Class/4SkillKillMark")]
        Class4_SkillKillMark = 517,

        /// <summary>
        /// The Extraction entries take 518 to 538. Their labels form top-level families with the
        /// "Extraction_" prefix, separate from the plain Bleed, Fire, Weakness and Vibrate
        /// submenus.
        /// </summary>
        [InspectorName("DeBuff/Extraction_Bleed/Extraction_Bleed")]
        Extraction_Bleed = 518,

        [InspectorName("Buff/Extraction_Bleed/Extraction_Bleed_11_Buff")]
        Extraction_Bleed_11_Buff = 519,

        [InspectorName("DeBuff/Extraction_Lightning/Extraction_Lightning_Charge")]
        Extraction_Lightning_Charge = 520,

        [InspectorName("DeBuff/Extraction_Lightning/Extraction_Poison")]
        Extraction_Poison = 521,

        [InspectorName("DeBuff/Extraction_Lightning/Extraction_Poison_8_DeBuff")]
        Extraction_Poison_8_DeBuff = 522,

        [InspectorName("DeBuff/Extraction_Weeknesss/Extraction_Weakness")]
        Extraction_Weakness = 523,

        [InspectorName("DeBuff/Extraction_Weeknesss/Extraction_Weakness_3_DeBuff")]
        Extraction_Weakness_3_DeBuff = 524,

        [InspectorName("DeBuff/Extraction_Weeknesss/Extraction_Weakness_11_DeBuff")]
        Extraction_Weakness_11_DeBuff = 525,

        /// <summary>
        /// Extraction_Life suffixes 1, 2, 3, 5, 6, 7, 9 and 10 take the consecutive values 526 to
        /// 533. From suffix 5 onward, the suffix no longer equals the value minus 525.
        /// </summary>
        [InspectorName("Buff/Extraction_Life/Extraction_Life_1_Buff")]
        Extraction_Life_1_Buff = 526,

        [InspectorName("Buff/Extraction_Life/Extraction_Life_2_Buff")]
        Extraction_Life_2_Buff = 527,

        [InspectorName("Buff/Extraction_Life/Extraction_Life_3_Buff")]
        Extraction_Life_3_Buff = 528,

        [InspectorName("Buff/Extraction_Life/Extraction_Life_5_Buff")]
        Extraction_Life_5_Buff = 529,

        [InspectorName("Buff/Extraction_Life/Extraction_Life_6_Buff")]
        Extraction_Life_6_Buff = 530,

        [InspectorName("Buff/Extraction_Life/Extraction_Life_7_Buff")]
        Extraction_Life_7_Buff = 531,

        [InspectorName("Buff/Extraction_Life/Extraction_Life_9_Buff")]
        Extraction_Life_9_Buff = 532,

        [InspectorName("Buff/Extraction_Life/Extraction_Life_10_Buff")]
        Extraction_Life_10_Buff = 533,

        [InspectorName("DeBuff/Extraction_Fire/Extraction_Fire")]
        Extraction_Fire = 534,

        [InspectorName("Buff/Extraction_Fire/Extraction_Fire_3_Buff")]
        Extraction_Fire_3_Buff = 535,

        [InspectorName("DeBuff/Extraction_Fire/Extraction_Fire_11_DeBuff")]
        Extraction_Fire_11_DeBuff = 536,

        [InspectorName("DeBuff/Extraction_Vibrate/Extraction_Resonate")]
        Extraction_Resonate = 537,

        [InspectorName("DeBuff/Extraction_Vibrate/Extraction_Vibrate_7_DeBuff")]
        Extraction_Vibrate_7_DeBuff = 538,

        [InspectorName("Buff/Weapon/Weapon_Mods_CardMaster6_Buff")]
        Weapon_Mods_CardMaster6_Buff = 539,

        /// <summary>
        /// The Tower entries take 540 to 548: Normal 2 to 5, Negative 1, 5 and 6, and Positive 2
        /// and 4. Each number is unique across the three groups.
        /// </summary>
        [InspectorName("Buff/Tower/Tower_Normal_Buff2")]
        Tower_Normal_Buff2 = 540,

        [InspectorName("Buff/Tower/Tower_Normal_Buff3")]
        Tower_Normal_Buff3 = 541,

        [InspectorName("Buff/Tower/Tower_Normal_Buff4")]
        Tower_Normal_Buff4 = 542,

        [InspectorName("Buff/Tower/Tower_Normal_Buff5")]
        Tower_Normal_Buff5 = 543,

        [InspectorName("Buff/Tower/Tower_Negative_Buff1")]
        Tower_Negative_Buff1 = 544,

        [InspectorName("Buff/Tower/Tower_Negative_Buff5")]
        Tower_Negative_Buff5 = 545,

        [InspectorName("Buff/Tower/Tower_Negative_Buff6")]
        Tower_Negative_Buff6 = 546,

        [InspectorName("Buff/Tower/Tower_Positive_Buff2")]
        Tower_Positive_Buff2 = 547,

        [InspectorName("Buff/Tower/Tower_Positive_Buff4")]
        Tower_Positive_Buff4 = 548,

        /// <summary>
        /// This is the highest value. The trailing comma after it is legal C#, and a new member
        /// appended below would take 550 without shifting any stored value.
        /// </summary>
        [InspectorName("Buff/Weekly/Weekly_Buff_8")]
        Weekly_Buff_8 = 549,
    }
}
