/*
 * Imports dialogue conditions from an Excel sheet and tests them against the player's state.
 * ImportConditionsFromExcel maps the header names in row 3 to column indexes, then turns each row
 * from row 4 onward into a DialogueCondition using the small Parse helpers. Those helpers log a
 * warning and fall back to an empty or default value on bad cells instead of throwing.
 * CheckInventory and CheckProgress later test a condition against the player's inventory and
 * against saved game progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OfficeOpenXml;
using PixelCrushers.DialogueSystem;
using DALROVO.CoreSystem;
using DALROVO.Item;
using UnityEngine;

namespace DALROVO
{
    public static class DialogueUtilities
    {
        /// <summary>
        /// Resolved against the parent folder of Application.dataPath.
        /// </summary>
        private const string relativePath = "Assets/_Data/ExcelData/DialogueExcel.xlsx";

        /// <summary>
        /// Maps each header text in row 3 to its 1-based column; blank headers are skipped, and for
        /// a repeated header TryAdd keeps the first column.
        /// </summary>
        private static Dictionary<string, int> CreateColumnIndexMapping(ExcelWorksheet worksheet)
        {
            var columnIndexOfField = new Dictionary<string, int>();
            for (int col = 1; col <= worksheet.Dimension.End.Column; col++) // ✅ 从 1 开始
            {
                string headerText = worksheet.Cells[3, col].Text.Trim(); // ✅ 第三行
                if (string.IsNullOrEmpty(headerText)) continue;

                columnIndexOfField.TryAdd(headerText, col);
            }

            return columnIndexOfField;
        }

        public static void ImportConditionsFromExcel(List<DialogueCondition> conditions, WeaponConfig weaponConfig, CardConfig cardConfig, Dictionary<string, TalentDataSO> talentData)
        {
            string absolutePath = Path.Combine(Path.GetDirectoryName(Application.dataPath) ?? string.Empty, relativePath);
            FileInfo fileInfo = new FileInfo(absolutePath);
            // A missing file returns before the list is cleared, so conditions loaded earlier stay
            // in place.
            if (!fileInfo.Exists)
            {
                Debug.LogWarning("File not found: " + absolutePath);
                return;
            }

            using (var package = new ExcelPackage(fileInfo))
            {
                var worksheet = package.Workbook.Worksheets[1];

                var columnIndexOfField = CreateColumnIndexMapping(worksheet);

                int rowCount = worksheet.Dimension.End.Row;
                // Cleared only once the workbook is open, then refilled row by row.
                conditions.Clear(); // ✅ 清除旧数据

                // Every column lookup in this loop uses the dictionary indexer, so a header
                // missing from row 3 throws KeyNotFoundException on the first data row, after the
                // list has already been cleared.
                for (int row = 4; row <= rowCount; row++) // ✅ 跳过前三行
                {
                    // 解析基础类型
                    string npcName = ParseString(worksheet.Cells[row, columnIndexOfField["NPCData"]]);
                    int startID = ParseInt(worksheet.Cells[row, columnIndexOfField["StartID"]]);
                    bool persistent = ParseBoolFromInt(worksheet.Cells[row, columnIndexOfField["Persistent"]]);
                    bool isReaction = ParseBoolFromInt(worksheet.Cells[row, columnIndexOfField["IsReaction"]]);
                    int priority = ParseInt(worksheet.Cells[row, columnIndexOfField["Priority"]]);
                    var preconditionIDs = ParseIntArray(worksheet.Cells[row, columnIndexOfField["Preconditions"]]);
                    int relationship = ParseInt(worksheet.Cells[row, columnIndexOfField["Relationship"]]);


                    bool checkProgress = ParseBoolFromInt(worksheet.Cells[row, columnIndexOfField["CheckProgress"]]);
                    LevelType levelProgress = ParseEnum<LevelType>(worksheet.Cells[row, columnIndexOfField["LevelProgress"]]);
                    int levelRoomProgress = ParseInt(worksheet.Cells[row, columnIndexOfField["LevelRoomProgress"]]);
                    int totalDeathTime = ParseInt(worksheet.Cells[row, columnIndexOfField["TotalDeathTime"]]);
                    int totalFinishTime = ParseInt(worksheet.Cells[row, columnIndexOfField["TotalFinishTime"]]);
                    int totalRoomCount = ParseInt(worksheet.Cells[row, columnIndexOfField["TotalRoomCount"]]);




                    // 解析数组和字典类型
                    var weaponID = ParseStringArray(worksheet.Cells[row, columnIndexOfField["WeaponData"]]);
                    // Card and talent cells hold keys that are resolved through the given
                    // dictionaries, and unknown keys are dropped with a warning; weapon IDs stay
                    // as raw strings.
                    var cardIDs = ParseSOArray(worksheet.Cells[row, columnIndexOfField["CardData"]], cardConfig.CardData).ToArray();
                    var talentIDs = ParseSOArray(worksheet.Cells[row, columnIndexOfField["TalentData"]], talentData).ToArray();
                    var resources = ParseEnumIntDictionary<ResourceType>(worksheet.Cells[row, columnIndexOfField["Resources"]]);


                    string otherActor = ParseString(worksheet.Cells[row, columnIndexOfField["OtherActor"]]);
                    // OtherRelationship is read only when OtherActor is set; otherwise it is 0,
                    // and no parse warning is logged for its empty cell.
                    int otherRelationship = string.IsNullOrEmpty(otherActor) ? 0 : ParseInt(worksheet.Cells[row, columnIndexOfField["OtherRelationship"]]);

                    // 解析 Killer
                    string[] killers = ParseStringArray(worksheet.Cells[row, columnIndexOfField["Killer"]]);

                    // 创建对象
                    var condition = new DialogueCondition(
                        npcName, startID, persistent, isReaction, priority,
                        preconditionIDs, relationship,
                        checkProgress, levelProgress, levelRoomProgress, totalDeathTime,
                        totalFinishTime, totalRoomCount,
                        weaponID, cardIDs, talentIDs, resources,
                        checkStats: false, comparisonType: default, statType: default, isPercentage: false, statThreshold: 0f,
                        otherActor: otherActor,
                        otherRelationship: otherRelationship, killer: killers
                    );

                    conditions.Add(condition);
                }
            }
        }



        /// <summary>
        /// ';' separates list entries, and '=' separates a key from its value within one entry.
        /// </summary>
        private static char spilt => ';';

        private static char keyValueSpilt => '=';

        // 解析基础类型
        private static string ParseString(ExcelRangeBase cell) => cell.Text.Trim();

        /// <summary>
        /// Splits on ';', trims each piece and drops blank pieces, so "a; ;b " gives ["a", "b"]; an
        /// empty cell gives an empty array.
        /// </summary>
        private static string[] ParseStringArray(ExcelRangeBase cell) =>
            string.IsNullOrEmpty(cell.Text)
                ? Array.Empty<string>()
                : cell.Text.Split(spilt).Select(s => s.Trim()).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();

        /// <summary>
        /// Any text that int.TryParse rejects, including an empty cell, becomes 0 with a warning,
        /// so a blank cell and an explicit 0 read the same.
        /// </summary>
        private static int ParseInt(ExcelRangeBase cell)
        {
            if (int.TryParse(cell.Text, out var result))
                return result;

            Debug.LogWarning("Failed to parse int from cell: " + cell.Address);
            return 0;
        }

        /// <summary>
        /// Pieces that fail to parse are skipped with a warning, so "1;x;3" gives [1, 3].
        /// </summary>
        private static int[] ParseIntArray(ExcelRangeBase cell)
        {
            if (string.IsNullOrWhiteSpace(cell.Text))
                return Array.Empty<int>();

            var splits = cell.Text.Split(spilt, StringSplitOptions.RemoveEmptyEntries);
            var intList = new List<int>();
            foreach (var s in splits)
            {
                if (int.TryParse(s.Trim(), out var intValue))
                    intList.Add(intValue);
                else
                    Debug.LogWarning($"Unable to parse '{s}' as an integer in cell {cell.Address}.");
            }

            return intList.ToArray();
        }

        /// <summary>
        /// Any nonzero integer is true, so "2" counts as true; non-numeric text such as "yes" gives
        /// false with a warning.
        /// </summary>
        private static bool ParseBoolFromInt(ExcelRangeBase cell)
        {
            if (int.TryParse(cell.Text, out int result))
                return result != 0;

            Debug.LogWarning("Failed to parse bool from int in cell: " + cell.Address);
            return false;
        }

        /// <summary>
        /// On failure, returns default(T), the enum's zero value.
        /// </summary>
        private static T ParseEnum<T>(ExcelRangeBase cell) where T : struct
        {
            if (Enum.TryParse<T>(cell.Text, out T result))
                return result;

            Debug.LogWarning("Failed to parse enum from cell: " + cell.Address);
            return default;
        }

        // 解析复杂类型
        private static IEnumerable<T> ParseSOArray<T>(ExcelRangeBase cell, Dictionary<string, T> soDict)
            where T : ScriptableObject
        {
            // An empty cell splits into no entries and returns an empty list; keys keep their cell
            // order, and a repeated key adds the same asset twice.
            var splits = cell.Text.Split(spilt, StringSplitOptions.RemoveEmptyEntries);
            var resultList = new List<T>();

            foreach (var raw in splits)
            {
                var key = raw.Trim();
                if (soDict.TryGetValue(key, out var so))
                {
                    resultList.Add(so);
                }
                else
                {
                    Debug.LogWarning($"{typeof(T).Name} key '{key}' not found in the dictionary at cell {cell.Address}.");
                }
            }

            return resultList;
        }

        // Key=Value（由分号分隔）
        public static Dictionary<TEnum, int> ParseEnumIntDictionary<TEnum>(ExcelRangeBase cell)
            where TEnum : struct
        {
            string input = cell.Text;
            var dict = new Dictionary<TEnum, int>();
            var entries = input.Split(spilt, StringSplitOptions.RemoveEmptyEntries);
            foreach (var entry in entries)
            {
                // Each entry must be exactly one key and one value. "Key=5", where the key is a
                // TEnum name matched ignoring case, adds that pair. "Key=5=6", an unknown name, a
                // non-integer value or a key already added is logged and skipped, so the first
                // occurrence of a key wins.
                var keyValue = entry.Split(keyValueSpilt);

                if (keyValue.Length == 2 &&
                    Enum.TryParse<TEnum>(keyValue[0].Trim(), true, out var enumKey) &&
                    int.TryParse(keyValue[1].Trim(), out var intVal) &&
                    !dict.ContainsKey(enumKey))
                {
                    dict[enumKey] = intVal;
                }
                else
                {
                    Debug.LogWarning($"Failed to parse key-value pair from cell {cell.Address}: {entry}");
                }
            }

            return dict;
        }

        /// <summary>
        /// A core without PlayerInventory passes every check. Weapons and cards pass when any one
        /// required item is held, talents only when every required talent is at MaxStacks, and
        /// resources only when each required amount is met; a resource absent from the inventory
        /// fails.
        /// </summary>
        public static bool CheckInventory(DialogueCondition condition, Core interactCore)
        {
            var inventory = interactCore.GetCoreComponent<PlayerInventory>();
            if (!inventory)
                return true;

            // Weapon requirements are skipped when the ID array is null or empty, and inventory
            // entries with no WeaponData are ignored during the search.
            if (condition.WeaponIds != null && condition.WeaponIds.Length > 0 && !condition.WeaponIds.Any(requiredWeaponId =>
                    inventory.WeaponInventory.CurrentStatus.Values.Any(status => status?.WeaponData &&
                        status.WeaponData.ID == requiredWeaponId)))
            {
                return false;
            }

            if (condition.CardData.Any() &&
                !condition.CardData.Any(requiredCard =>
                    inventory.CardInventory.CardStatus.Values.Any(status =>
                        status.CardsData.Contains(requiredCard))))
            {
                return false;
            }

            // Talents need full stacks, not just ownership, so a talent held at 2 of 3 stacks
            // fails.
            if (condition.TalentData.Any() &&
                !condition.TalentData.All(requiredTalent =>
                    inventory.TalentInventory.CurrentTalentStatus.TryGetValue(requiredTalent, out var status) &&
                    status.Stacks >= requiredTalent.MaxStacks))
            {
                return false;
            }

            // An empty Resources dictionary passes, because All over no entries is true.
            if (!condition.Resources.All(reqResource =>
                    inventory.ResourceInventory.CurrentResources.TryGetValue(reqResource.Key, out var curresouces) &&
                    curresouces >= reqResource.Value))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true without touching save data when the condition asks for no progress check.
        /// Otherwise, a missing save fails it, and each saved count must be at least the
        /// condition's value; for example, TotalDeathTime 3 fails with 2 recorded deaths.
        /// </summary>
        public static bool CheckProgress(DialogueCondition condition)
        {
            if (!condition.CheckProgress)
                return true;

            // Loads progress for the current save slot so SaveData reflects it before any
            // comparison.
            GameProgressManager.EnsureLoadedForCurrentSlot();
            if (GameProgressManager.SaveData == null)
                return false;

            // 死亡次数
            if (GameProgressManager.SaveData.DeathTimes < condition.TotalDeathTime)
                return false;

            // 完成次数
            if (GameProgressManager.SaveData.FinishTimes < condition.TotalFinishTime)
                return false;

            // 总房间数
            if (GameProgressManager.SaveData.HighestTotalRooms < condition.TotalRoomCount)
                return false;

            // 通关等级和房间数
            if (GameProgressManager.SaveData.HighestLevelType < condition.LevelProgress ||
                GameProgressManager.SaveData.HighestTotalRoomProgress < condition.LevelRoomProgress)
                return false;

            // Reached only when every threshold holds. LevelType was compared by its underlying
            // numeric value, and the level and room progress both had to be reached.
            return true;
        }
    }
}
