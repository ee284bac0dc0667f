/*
 * Works out the distance band within which a floating summon attacks, by reading attack data from
 * objects known only by their member names. Resolve first calls TryGetConfiguredAttackRange, which
 * tries weapon components under the summon's root and then the entity's Attack and Idle state
 * data. If none of these yields a range, it falls back to a band from 0 up to the entity's
 * close-range action distance. All data access goes through TryGetMemberValue, so a renamed or
 * retyped member makes that source yield nothing and the search moves on.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;

namespace DALROVO.Summon
{
    internal static class SummonFloatingAttackRangeResolver
    {
        internal static SummonComponent.FloatingAttackRange Resolve(SummonComponent owner)
        {
            if (TryGetConfiguredAttackRange(owner, out SummonComponent.FloatingAttackRange configuredRange))
            {
                return configuredRange;
            }

            // Example: a CloseRangeActionDistance of 2 gives the band 0 to 2. A value of 0, or
            // EntityData that is not a BaseEntityData, gives 0 to 1.5.
            BaseEntityData entityData = owner.Core.EntityData as BaseEntityData;
            float fallbackMax = entityData != null && entityData.CloseRangeActionDistance > 0f
                ? entityData.CloseRangeActionDistance
                : 1.5f;

            return new SummonComponent.FloatingAttackRange(0f, fallbackMax);
        }

        private static bool TryGetConfiguredAttackRange(
            SummonComponent owner,
            out SummonComponent.FloatingAttackRange range)
        {
            range = default;

            // Weapon data takes precedence over state data. Only when no weapon produces a range
            // are the Attack state data and then the Idle state data consulted, in that order.
            if (TryGetWeaponAttackRange(owner, out range))
            {
                return true;
            }

            Core summonCore = owner.Core;
            Entity entity = summonCore.Root != null ? summonCore.Root.GetComponent<Entity>() : null;
            if (entity?.Data == null)
            {
                return false;
            }

            if (entity.Data.TryGetValue(StateType.Attack, out StateDataSO attackData)
                && TryGetAttackRangeFromData(attackData, out range))
            {
                return true;
            }

            return entity.Data.TryGetValue(StateType.Idle, out StateDataSO idleData)
                && TryGetAttackRangeFromData(idleData, out range);
        }

        private static bool TryGetWeaponAttackRange(
            SummonComponent owner,
            out SummonComponent.FloatingAttackRange range)
        {
            range = default;

            Core summonCore = owner.Core;
            if (summonCore.Root == null)
            {
                return false;
            }

            // The search includes inactive children. Weapons are recognised by their exact full
            // type name, so a subclass of that type is skipped, and the first weapon that yields a
            // range is used.
            Component[] weapons = summonCore.Root.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < weapons.Length; i++)
            {
                Component weapon = weapons[i];
                if (weapon == null || weapon.GetType().FullName != "DALROVO.Weapons.Weapon")
                {
                    continue;
                }

                if (!TryGetWeaponMovementData(weapon, out object movementData))
                {
                    continue;
                }

                // The weapon's current state and attack counter steer which entry is picked. A
                // missing counter, or one that is not a boxed int, counts as 0.
                TryGetMemberValue(weapon, "CurrentState", out object preferredState);
                int attackCounter = TryGetMemberValue(weapon, "CurrentAttackCounter", out object attackCounterValue)
                    && attackCounterValue is int value
                        ? value
                        : 0;

                if (TryGetAttackRangeFromWeaponMovementData(movementData, preferredState, attackCounter, out range))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Follows WeaponData, then its ComponentData dictionary, to the entry whose key prints as
        /// AttackMovementData. Any missing link returns false with movementData left null.
        /// </summary>
        private static bool TryGetWeaponMovementData(Component weapon, out object movementData)
        {
            movementData = null;
            if (!TryGetMemberValue(weapon, "WeaponData", out object weaponData) || weaponData == null)
            {
                return false;
            }

            if (!TryGetMemberValue(weaponData, "ComponentData", out object componentDataObject)
                || !(componentDataObject is IDictionary))
            {
                return false;
            }

            return TryGetDictionaryValueByName((IDictionary)componentDataObject, "AttackMovementData", out movementData);
        }

        private static bool TryGetAttackRangeFromWeaponMovementData(
            object data,
            object preferredState,
            int attackCounter,
            out SummonComponent.FloatingAttackRange range)
        {
            range = default;

            // When repeatAllData is set and allData yields a range, that range applies to every
            // state and attack. Otherwise, or if allData yields nothing, the per-state lookup
            // below runs.
            if (TryGetBoolMember(data, "repeatAllData", out bool repeatAllData)
                && repeatAllData
                && TryGetMemberValue(data, "allData", out object allData)
                && TryGetAttackRangeFromData(allData, out range))
            {
                return true;
            }

            if (!TryGetMemberValue(data, "data", out object stateDictionaryObject)
                || !(stateDictionaryObject is IDictionary stateDictionary)
                || stateDictionary.Count == 0)
            {
                return false;
            }

            // States are tried in this order: the weapon's current state by name, then the one
            // named normal, then every entry in dictionary order. The normal check is skipped when
            // normal is already the current state.
            if (TryGetDictionaryValueByName(stateDictionary, preferredState?.ToString(), out object stateData)
                && TryGetAttackRangeFromWeaponStateData(stateData, attackCounter, out range))
            {
                return true;
            }

            if (preferredState?.ToString() != "normal"
                && TryGetDictionaryValueByName(stateDictionary, "normal", out object normalData)
                && TryGetAttackRangeFromWeaponStateData(normalData, attackCounter, out range))
            {
                return true;
            }

            foreach (DictionaryEntry entry in stateDictionary)
            {
                if (TryGetAttackRangeFromWeaponStateData(entry.Value, attackCounter, out range))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool TryGetAttackRangeFromWeaponStateData(
            object stateData,
            int attackCounter,
            out SummonComponent.FloatingAttackRange range)
        {
            range = default;

            if (stateData == null
                || !TryGetMemberValue(stateData, "AttackData", out object attackDataObject)
                || !(attackDataObject is IList attackDataList)
                || attackDataList.Count == 0)
            {
                return false;
            }

            // The counter picks the entry for the current attack step, clamped into the list. For
            // example, a counter of 5 with three entries uses index 2, and a negative counter uses
            // index 0. If that entry yields nothing, each entry is tried from the start.
            int clampedCounter = Mathf.Clamp(attackCounter, 0, attackDataList.Count - 1);
            if (TryGetAttackRangeFromData(attackDataList[clampedCounter], out range))
            {
                return true;
            }

            foreach (object attackData in attackDataList)
            {
                if (TryGetAttackRangeFromData(attackData, out range))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches on the key's string form, so enum keys such as weapon states are found by their
        /// name. The first match wins, and no match returns false with a null value.
        /// </summary>
        private static bool TryGetDictionaryValueByName(
            IDictionary dictionary,
            string keyName,
            out object value)
        {
            foreach (DictionaryEntry entry in dictionary)
            {
                if (entry.Key?.ToString() == keyName)
                {
                    value = entry.Value;
                    return true;
                }
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Searches one data object depth first. Each value in a ComponentData dictionary is
        /// searched recursively before the object's own FixDistMin and FixDistMax, which count only
        /// when both are floats and the maximum is above zero. The MovementInfos entries are
        /// checked last.
        /// </summary>
        private static bool TryGetAttackRangeFromData(
            object data,
            out SummonComponent.FloatingAttackRange range)
        {
            range = default;

            if (data == null)
            {
                return false;
            }

            if (TryGetMemberValue(data, "ComponentData", out object componentDataObject)
                && componentDataObject is IDictionary componentData)
            {
                foreach (DictionaryEntry entry in componentData)
                {
                    if (TryGetAttackRangeFromData(entry.Value, out range))
                    {
                        return true;
                    }
                }
            }

            if (TryGetFloatMember(data, "FixDistMin", out float directMin)
                && TryGetFloatMember(data, "FixDistMax", out float directMax)
                && directMax > 0f)
            {
                range = new SummonComponent.FloatingAttackRange(directMin, directMax);
                return true;
            }

            if (!TryGetMemberValue(data, "MovementInfos", out object movementInfosObject)
                || !(movementInfosObject is IEnumerable movementInfos))
            {
                return false;
            }

            foreach (object movementInfo in movementInfos)
            {
                if (movementInfo == null)
                {
                    continue;
                }

                // An entry without an AttackDistanceFix bool is still considered; only an explicit
                // false skips it.
                if (TryGetBoolMember(movementInfo, "AttackDistanceFix", out bool attackDistanceFix)
                    && !attackDistanceFix)
                {
                    continue;
                }

                // The first entry with both limits as floats and a positive maximum decides the
                // range, and its minimum is taken as it is.
                if (!TryGetFloatMember(movementInfo, "FixDistMin", out float minRange)
                    || !TryGetFloatMember(movementInfo, "FixDistMax", out float maxRange)
                    || maxRange <= 0f)
                {
                    continue;
                }

                range = new SummonComponent.FloatingAttackRange(minRange, maxRange);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only a boxed float counts, so an int or double member of that name reads as missing and
        /// yields 0.
        /// </summary>
        private static bool TryGetFloatMember(object source, string name, out float value)
        {
            if (TryGetMemberValue(source, name, out object memberValue)
                && memberValue is float floatValue)
            {
                value = floatValue;
                return true;
            }

            value = 0f;
            return false;
        }

        private static bool TryGetBoolMember(object source, string name, out bool value)
        {
            if (TryGetMemberValue(source, name, out object memberValue)
                && memberValue is bool boolValue)
            {
                value = boolValue;
                return true;
            }

            value = false;
            return false;
        }

        /// <summary>
        /// Looks up a property, then the backing field C# generates for an auto-property of that
        /// name, then a plain field, among both public and non-public instance members. A member
        /// that exists returns true even when its value is null. The source must not be null.
        /// </summary>
        private static bool TryGetMemberValue(object source, string name, out object value)
        {
            Type sourceType = source.GetType();
            const BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

            PropertyInfo property = sourceType.GetProperty(name, bindingFlags);
            if (property != null)
            {
                value = property.GetValue(source);
                return true;
            }

            FieldInfo backingField = sourceType.GetField($"<{name}>k__BackingField", bindingFlags);
            FieldInfo field = backingField ?? sourceType.GetField(name, bindingFlags);
            if (field != null)
            {
                value = field.GetValue(source);
                return true;
            }

            value = null;
            return false;
        }
    }
}
