/*
 * Checks buff data records for three problems. An undefined BuffType value is an error, a missing
 * Addressables label is a warning, and a BuffType shared by several records is an error reported
 * once per sharing record. ValidateRecords works only on the records passed in and returns the
 * issues in a fixed order. ValidateAllAssets and the logging overloads get their records from
 * LoadRecords. Logging sends each issue to the Unity console as an error or a warning according to
 * its severity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DALROVO.BuffSystem
{
    /// <summary>
    /// Holds the fields of one asset that validation needs; the BuffType is kept as a raw int so
    /// values that are not in the enum can still be represented.
    /// </summary>
    public readonly struct BuffDataValidationRecord
    {
        public readonly string AssetName;
        public readonly string AssetPath;
        public readonly int BuffTypeValue;
        public readonly bool HasBuffAddressableLabel;

        public BuffDataValidationRecord(
            string assetName,
            string assetPath,
            int buffTypeValue,
            bool hasBuffAddressableLabel)
        {
            AssetName = assetName;
            AssetPath = assetPath;
            BuffTypeValue = buffTypeValue;
            HasBuffAddressableLabel = hasBuffAddressableLabel;
        }
    }

    public readonly struct BuffDataValidationIssue
    {
        public readonly BuffDataValidationIssueSeverity Severity;
        public readonly string AssetName;
        public readonly string AssetPath;
        public readonly int BuffTypeValue;
        public readonly string Message;

        public BuffDataValidationIssue(
            BuffDataValidationIssueSeverity severity,
            string assetName,
            string assetPath,
            int buffTypeValue,
            string message)
        {
            Severity = severity;
            AssetName = assetName;
            AssetPath = assetPath;
            BuffTypeValue = buffTypeValue;
            Message = message;
        }

        /// <summary>
        /// Formats as "[Error] message (Name, Path, BuffTypeValue=7)".
        /// </summary>
        public override string ToString()
        {
            return
                $"[{Severity}] {Message} ({AssetName}, {AssetPath}, BuffTypeValue={BuffTypeValue})";
        }
    }

    public static class BuffDataValidationUtility
    {
        public const string BuffDataFolder = "Assets/Assets/_Data/LoadData/BuffData";
        /// <summary>
        /// Checked only through HasBuffAddressableLabel and quoted in the warning text.
        /// </summary>
        public const string BuffAddressableLabel = "Buff";

        private const string EditorLoaderTypeName = "POB.BuffSystem.BuffDataValidationEditorLoader, POB.Editor";

        public static List<BuffDataValidationIssue> ValidateAllAssets()
        {
            return ValidateRecords(LoadRecords());
        }

        public static List<BuffDataValidationIssue> ValidateRecords(IEnumerable<BuffDataValidationRecord> records)
        {
            // Null input counts as an empty set and yields no issues; the records are copied into
            // a list because they are enumerated twice below.
            var buffDatas = (records ?? Enumerable.Empty<BuffDataValidationRecord>()).ToList();
            var issues = new List<BuffDataValidationIssue>();

            foreach (var buffData in buffDatas)
            {
                // An undefined value is reported and the record is skipped, so it gets no label
                // warning; the filter below also keeps it out of the duplicate check.
                if (!Enum.IsDefined(typeof(BuffType), buffData.BuffTypeValue))
                {
                    issues.Add(new BuffDataValidationIssue(
                        BuffDataValidationIssueSeverity.Error,
                        buffData.AssetName,
                        buffData.AssetPath,
                        buffData.BuffTypeValue,
                        $"BuffType value {buffData.BuffTypeValue} is not defined in {nameof(BuffType)}."));
                    continue;
                }

                // This warning can appear alongside a duplicate error for the same record.
                if (!buffData.HasBuffAddressableLabel)
                {
                    issues.Add(new BuffDataValidationIssue(
                        BuffDataValidationIssueSeverity.Warning,
                        buffData.AssetName,
                        buffData.AssetPath,
                        buffData.BuffTypeValue,
                        $"BuffData asset is missing Addressables label '{BuffAddressableLabel}'."));
                }
            }

            // Groups only defined values. Each record in a group gets its own error listing all
            // owners: assets A and B sharing one type give two errors, each reading "used by: A at
            // pathA, B at pathB".
            foreach (var duplicateGroup in buffDatas
                         .Where(record => Enum.IsDefined(typeof(BuffType), record.BuffTypeValue))
                         .GroupBy(record => record.BuffTypeValue)
                         .Where(group => group.Count() > 1))
            {
                var duplicateTypeName = ((BuffType)duplicateGroup.Key).ToString();
                var owners = string.Join(", ", duplicateGroup.Select(record => $"{record.AssetName} at {record.AssetPath}"));

                foreach (var record in duplicateGroup)
                {
                    issues.Add(new BuffDataValidationIssue(
                        BuffDataValidationIssueSeverity.Error,
                        record.AssetName,
                        record.AssetPath,
                        record.BuffTypeValue,
                        $"Duplicate BuffType '{duplicateTypeName}' is used by: {owners}."));
                }
            }

            // Sorts by the severity enum's underlying order, then by asset name, then by message,
            // both compared ordinally, so the output order is stable across runs.
            return issues
                .OrderBy(issue => issue.Severity)
                .ThenBy(issue => issue.AssetName, StringComparer.Ordinal)
                .ThenBy(issue => issue.Message, StringComparer.Ordinal)
                .ToList();
        }

        public static void LogValidationResult()
        {
            var records = LoadRecords();
            // Records are loaded once, and the same list supplies both the validation input and
            // the count.
            LogValidationResult(ValidateRecords(records), records.Count);
        }

        public static void LogValidationResult(IReadOnlyList<BuffDataValidationIssue> issues)
        {
            // Loads records only to obtain a count for the private overload.
            LogValidationResult(issues, LoadRecords().Count);
        }

        private static void LogValidationResult(IReadOnlyList<BuffDataValidationIssue> issues, int recordCount)
        {
            // A null issue list is treated as empty, so nothing is logged.
            issues ??= Array.Empty<BuffDataValidationIssue>();
            var errorCount = issues.Count(issue => issue.Severity == BuffDataValidationIssueSeverity.Error);
            var warningCount = issues.Count(issue => issue.Severity == BuffDataValidationIssueSeverity.Warning);

            foreach (var issue in issues)
            {
                // Any severity other than Error is logged as a warning.
                if (issue.Severity == BuffDataValidationIssueSeverity.Error)
                {
                    Debug.LogError($"[BuffDataValidation] {issue}");
                }
                else
                {
                    Debug.LogWarning($"[BuffDataValidation] {issue}");
                }
            }
        }

        private static List<BuffDataValidationRecord> LoadRecords()
        {
            return new List<BuffDataValidationRecord>();
        }
    }
}
