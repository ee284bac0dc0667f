/*
 * Console commands that change the player's weapons at runtime. changeweap loads a weapon asset by
 * id, wraps it in a new WeaponStatus and raises an AddWeaponEvent on the player core. add-w-mod
 * hands off to the forge or affix command. Each of those loads the mod data it needs (one id, the
 * weapon series pool, or everything when forced), reads the player's resources and the forge or
 * re-affix price, and passes all of it to WeaponConsoleCommandHelper, whose message is then
 * logged.
 */
using System.Collections.Generic;
using QFSW.QC;
using UnityEngine;
using DALROVO.CoreSystem;
using DALROVO.ItemData;
using DALROVO.Weapons;

namespace DALROVO
{
    internal static class WeaponConsoleCommands
    {
        /// <summary>
        /// UniTaskVoid means the console gets no result to await. The outcome of the load shows up
        /// only in the log.
        /// </summary>
        [Command("changeweap", "Change the player weapon in runtime", CommandPlatform.Editor | CommandPlatform.Standalone)]
        [CommandDescription("Changes the player's weapon in runtime if the weapon id is found.")]
        private static async Cysharp.Threading.Tasks.UniTaskVoid ChangeWeapon([CommandParameterDescription("要切换到的武器 ID。"), WeaponName()] string id)
        {
            WeaponDataSO response = await WeaponDataProvider.LoadWeaponAsync(id);
            // Unity's bool check treats a null or destroyed asset as not found, which sends it to
            // the error branch.
            if (response)
            {
                // The new status is filled from the asset before the event fires, so receivers get
                // a fully populated WeaponStatus.
                WeaponStatus status = new WeaponStatus();
                status.SetData(response);
                SubjectEvent<AddWeaponEvent, Core, WeaponStatus>.Trigger(ConsoleCommandUtilities.PlayerCore, status);
            }
            else
            {
                Debug.LogError("Weapon with ID '" + id + "' not found.");
            }
        }

        /// <summary>
        /// The lower-case member names are the exact words typed in the console for the action
        /// argument.
        /// </summary>
        private enum WeaponModAction
        {
            forge,
            affix
        }

        [Command("add-w-mod", "Add forge / affix to the weapon / 给当前武器添加铸造强化 / 锻造预设 / 词缀", CommandPlatform.Editor | CommandPlatform.Standalone)]
        private static async Cysharp.Threading.Tasks.UniTaskVoid AddWeaponMod(WeaponModAction action,
            [WeaponModName] string modId = null, WeaponType weaponType = WeaponType.Primary, bool force = false)
        {
            switch (action)
            {
                case WeaponModAction.forge:
                    await AddWeaponForge(modId, weaponType, force);
                    break;
                case WeaponModAction.affix:
                    await AddWeaponAffix(modId, weaponType, force);
                    break;
                // This branch is reached only when a value outside the two named members is cast
                // to the enum.
                default:
                    Debug.LogWarning("[Console] Unknown weapon mod action. Use: forge / affix.");
                    break;
            }
        }

        [Command("add-w-forge", "Add a forge to the weapon / 给当前武器添加铸造强化 / 留空可从池内抽一个", CommandPlatform.Editor | CommandPlatform.Standalone)]
        private static async Cysharp.Threading.Tasks.UniTask AddWeaponForge(string forgeId = null,
            WeaponType weaponType = WeaponType.Primary, bool force = false)
        {
            // When no player inventory can be found, the command does nothing and logs nothing.
            if (ConsoleCommandUtilities.TryGetPlayerInventory(out Core core, out PlayerInventory inventory))
            {
                // Mod data is loaded only when the chosen slot holds a weapon with data. Otherwise
                // loading is skipped, but the helper is still called and reports the outcome.
                if (inventory.WeaponInventory.CurrentStatus.TryGetValue(weaponType, out WeaponStatus weaponStatus) && weaponStatus?.WeaponData)
                {
                    // An empty id means a mod will be drawn from a pool. Force loads every forge
                    // regardless of series; without it, only the pool for the weapon's series is
                    // made ready.
                    if (string.IsNullOrWhiteSpace(forgeId))
                    {
                        if (force)
                        {
                            await WeaponModDataProvider.EnsureAllForgesReadyAsync();
                        }
                        else
                        {
                            await WeaponModDataProvider.EnsureForgePoolReadyAsync(weaponStatus.WeaponData.WeaponSeries);
                        }
                    }
                    else
                    {
                        // With a named id, only that one forge is loaded before the helper tries
                        // to apply it.
                        await WeaponModDataProvider.LoadForgeAsync(forgeId);
                    }
                }

                // ResourceInventory may be null, in which case the helper receives null materials.
                // The price is computed from the core.
                Dictionary<ResourceType, int> materials = inventory.ResourceInventory?.CurrentResources;
                Dictionary<ResourceType, int> resourcePrice = POBAssets.WeaponConfig.FinalForgePrice(core);
                // The helper always produces a message: success is logged as info and failure as a
                // warning.
                if (WeaponConsoleCommandHelper.TryApplyForge(core, inventory.WeaponInventory, materials, resourcePrice, weaponType, forgeId, force, out string message))
                {
                    Debug.Log($"[Console] {message}");
                }
                else
                {
                    Debug.LogWarning($"[Console] {message}");
                }
            }
        }

        [Command("add-w-affix", "Add an affix to the weapon / 给当前武器添加词缀 / 留空可从池内抽一个", CommandPlatform.Editor | CommandPlatform.Standalone)]
        private static async Cysharp.Threading.Tasks.UniTask AddWeaponAffix(string affixId = null,
            WeaponType weaponType = WeaponType.Primary, bool force = false)
        {
            // This follows the same steps as the forge command, but uses the affix pools or id and
            // the re-affix price.
            if (ConsoleCommandUtilities.TryGetPlayerInventory(out Core core, out PlayerInventory inventory))
            {
                if (inventory.WeaponInventory.CurrentStatus.TryGetValue(weaponType, out WeaponStatus weaponStatus) && weaponStatus?.WeaponData)
                {
                    if (string.IsNullOrWhiteSpace(affixId))
                    {
                        if (force)
                        {
                            await WeaponModDataProvider.EnsureAllAffixesReadyAsync();
                        }
                        else
                        {
                            await WeaponModDataProvider.EnsureAffixPoolReadyAsync(weaponStatus.WeaponData.WeaponSeries);
                        }
                    }
                    else
                    {
                        await WeaponModDataProvider.LoadAffixAsync(affixId);
                    }
                }

                Dictionary<ResourceType, int> materials = inventory.ResourceInventory?.CurrentResources;
                Dictionary<ResourceType, int> resourcePrice = POBAssets.WeaponConfig.FinalReAffixesPrice(core);
                if (WeaponConsoleCommandHelper.TryApplyAffix(core, inventory.WeaponInventory, materials, resourcePrice, weaponType, affixId, force, out string message))
                {
                    Debug.Log($"[Console] {message}");
                }
                else
                {
                    Debug.LogWarning($"[Console] {message}");
                }
            }
        }
    }
}
