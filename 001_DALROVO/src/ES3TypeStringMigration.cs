/*
 * Rewrites the assembly part of "__type" strings inside an ES3 JSON save file, so that types
 * recorded under Assembly-CSharp or Assembly-CSharp-firstpass point at whichever loaded assembly
 * now defines them. TryMigrateFile runs a series of cheap early-exit checks, then
 * PatchEs3JsonTypeStrings walks each "__type" value and hands it to MigrateTypeString, which calls
 * ReplaceAssemblyName once per old name. A dictionary created per migration caches each type
 * name's resolved assembly, and ResolveAssemblyNameForType fills it by scanning loaded assemblies
 * with reflection. Files named Slot_1 to Slot_3 are written through a slot transaction whose
 * validator also demands that a second patch pass finds nothing left to change. Other files are
 * overwritten directly, and in both paths the flag key is written alongside the patched content.
 */
using System;
using System.Text;

namespace DALROVO
{
    public static class ES3TypeStringMigration
    {
        /// <summary>
        /// When this key exists in a file, TryMigrateFile returns at once; it is written with value
        /// 1 together with the patched JSON.
        /// </summary>
        private const string MigrationFlagKey = "__POB_ES3_MigratedTypeAssemblyNames";
        /// <summary>
        /// The firstpass name begins with this one, so ReplaceAssemblyName's whole-name check is
        /// what keeps this name from matching inside it.
        /// </summary>
        private const string OldAssemblyCSharp = "Assembly-CSharp";
        private const string OldAssemblyCSharpFirstpass = "Assembly-CSharp-firstpass";

        /// <summary>
        /// Migrates whatever file ES3's default settings point at.
        /// </summary>
        public static void TryMigrateDefaultSaveFile()
        {
            TryMigrateFile(ES3Settings.defaultSettings.FullPath);
        }

        /// <summary>
        /// Every exception is caught and logged as a warning, so callers never see one. The method
        /// returns without writing when the file is missing, already flagged, empty, has no old
        /// assembly name or no "__type" key, or when patching changes nothing. An unchanged file is
        /// not flagged, so the same checks run again on the next call.
        /// </summary>
        public static void TryMigrateFile(string filePath)
        {
            try
            {
                if (!ES3.FileExists(filePath))
                {
                    return;
                }

                var settings = new ES3Settings(filePath);
                if (ES3.KeyExists(MigrationFlagKey, settings))
                {
                    return;
                }

                var json = ES3.LoadRawString(settings);
                if (string.IsNullOrEmpty(json))
                {
                    return;
                }

                if (!json.Contains(OldAssemblyCSharp) && !json.Contains(OldAssemblyCSharpFirstpass))
                {
                    return;
                }

                if (!json.Contains("\"__type\""))
                {
                    return;
                }

                // Shared by every "__type" value in this file, so each distinct type name is
                // resolved by reflection once; null results are cached too. 256 is only the
                // initial capacity.
                var typeNameToAssembly = new System.Collections.Generic.Dictionary<
                    string,
                    string
                >(256);
                // changed is true only if at least one type string was actually rewritten.
                var patched = PatchEs3JsonTypeStrings(json, typeNameToAssembly, out var changed);
                if (!changed)
                {
                    return;
                }

                // Only Slot_1 to Slot_3 take this branch; any other file name skips the guard and
                // the transaction.
                if (TryGetSlotIndex(filePath, out var slotIndex))
                {
                    // A read-only slot is left untouched and unflagged.
                    if (!SlotWriteGuard.IsWriteAllowed(slotIndex))
                    {
                        UnityEngine.Debug.LogWarning($"[ES3TypeStringMigration] Slot {slotIndex} is read-only; migration skipped.");
                        return;
                    }

                    var adapter = new DALROVO.FileSlotStorageAdapter();
                    // The transaction is used only when the adapter enables it and the settings
                    // target a file; otherwise the direct overwrite below is used.
                    if (
                        adapter.Capabilities.TransactionWriterEnabled
                        && settings.location == ES3.Location.File
                    )
                    {
                        // The snapshot carries one entry: the flag key with value 1 in permanent
                        // scope. Es3SlotTransactionWriter writes it into the candidate next to the
                        // schema version and transaction marker, and Validate later requires it to
                        // be present.
                        var snapshot = new SlotSnapshot
                        {
                            Entries =
                            {
                                new SlotSnapshotEntry
                                {
                                    LogicalKey = MigrationFlagKey,
                                    StoreKey = MigrationFlagKey,
                                    Scope = SaveUtilities.SaveScope.Permanent,
                                    Value = 1,
                                },
                            },
                        };
                        var writer = new Es3SlotTransactionWriter(settings, snapshot);
                        // The coordinator receives the live path, a reader for the live file's
                        // transaction sequence, a callback that fills a candidate file and a
                        // validator for that candidate. Validation passes only if the writer's
                        // checks succeed and CanApplyAnotherTypePatch finds nothing more to
                        // rewrite in the candidate.
                        var result = new SlotTransactionCoordinator(adapter).Execute(
                            new SlotTransactionRequest
                            {
                                SlotIndex = slotIndex,
                                LivePath = settings.FullPath,
                                ReadLiveTransactionSequence = writer.ReadTransactionSequence,
                                WriteCandidate = (candidatePath, marker) =>
                                {
                                    // The raw patched JSON goes in first, replacing the
                                    // candidate's whole content; the writer then adds its keys on
                                    // top of it.
                                    ES3.SaveRaw(patched, new ES3Settings(candidatePath, settings));
                                    writer.WriteCandidate(candidatePath, marker);
                                },
                                ValidateSlot = candidatePath =>
                                    writer.Validate(candidatePath)
                                    && !CanApplyAnotherTypePatch(candidatePath, settings),
                            }
                        );
                        // On failure the coordinator's error is logged and nothing more is written
                        // here.
                        if (!result.Success)
                        {
                            UnityEngine.Debug.LogWarning(
                                $"[ES3TypeStringMigration] Slot {slotIndex} transaction deferred: {result.Error}"
                            );
                            return;
                        }
                    }
                    else
                    {
                        // SaveRaw replaces the whole file, so the flag must be saved afterwards or
                        // it would be lost.
                        ES3.SaveRaw(patched, settings);
                        ES3.Save(MigrationFlagKey, 1, settings);
                    }
                }
                else
                {
                    // Same direct overwrite for files outside the slot naming scheme.
                    ES3.SaveRaw(patched, settings);
                    ES3.Save(MigrationFlagKey, 1, settings);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[ES3TypeStringMigration] Migration skipped for {filePath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Copies json into a builder, stopping at each ordinal match of the quoted key "__type".
        /// It copies everything up to and including the following colon and any whitespace. A
        /// quoted value is scanned up to its closing unescaped quote, and its contents are replaced
        /// by MigrateTypeString's result. Example: {"__type":"Foo, Assembly-CSharp"}, where Foo
        /// resolves to Game.Core, becomes {"__type":"Foo, Game.Core"}. If the input ends with no
        /// colon or no closing quote, the rest is copied unchanged and the loop stops.
        /// </summary>
        private static string PatchEs3JsonTypeStrings(
            string json,
            System.Collections.Generic.Dictionary<string, string> typeNameToAssembly,
            out bool changed
        )
        {
            changed = false;
            var result = new StringBuilder(json.Length);
            var cursor = 0;
            while (cursor < json.Length)
            {
                var typeKeyIndex = json.IndexOf(
                    "\"__type\"",
                    cursor,
                    StringComparison.Ordinal
                );
                // No more "__type" keys: copy the tail and finish.
                if (typeKeyIndex < 0)
                {
                    result.Append(json, cursor, json.Length - cursor);
                    break;
                }

                result.Append(json, cursor, typeKeyIndex - cursor);
                result.Append("\"__type\"");

                var valueSearchIndex =
                    typeKeyIndex + "\"__type\"".Length;
                // This is the first colon after the key, wherever it is; text between key and
                // colon is copied as is.
                var colonIndex = json.IndexOf(':', valueSearchIndex);
                if (colonIndex < 0)
                {
                    result.Append(json, valueSearchIndex, json.Length - valueSearchIndex);
                    break;
                }

                result.Append(json, valueSearchIndex, colonIndex - valueSearchIndex + 1);
                var valueStart = colonIndex + 1;
                while (valueStart < json.Length && char.IsWhiteSpace(json[valueStart]))
                {
                    result.Append(json[valueStart]);
                    valueStart++;
                }

                // A non-string value is left alone. Resuming at valueStart avoids copying again
                // the whitespace that was already appended.
                if (valueStart >= json.Length || json[valueStart] != '"')
                {
                    cursor = valueStart;
                    continue;
                }

                result.Append('"');
                valueStart++;

                var valueEnd = valueStart;
                var escaped = false;
                while (valueEnd < json.Length)
                {
                    var ch = json[valueEnd];
                    // A backslash makes the next character part of the value, so an escaped quote
                    // does not end the string.
                    if (escaped)
                    {
                        escaped = false;
                        valueEnd++;
                        continue;
                    }

                    if (ch == '\\')
                    {
                        escaped = true;
                        valueEnd++;
                        continue;
                    }

                    if (ch == '"')
                    {
                        break;
                    }

                    valueEnd++;
                }

                if (valueEnd >= json.Length)
                {
                    result.Append(json, valueStart, json.Length - valueStart);
                    break;
                }

                // The raw text between the quotes, with escape sequences still in place.
                var originalType = json.Substring(valueStart, valueEnd - valueStart);

                var migratedType = MigrateTypeString(
                    originalType,
                    typeNameToAssembly,
                    out var typeChanged
                );
                if (typeChanged)
                {
                    changed = true;
                    result.Append(migratedType);
                }
                else
                {
                    result.Append(originalType);
                }

                result.Append('"');
                // Scanning resumes after the closing quote, which was just appended.
                cursor = valueEnd + 1;
            }

            return result.ToString();
        }

        /// <summary>
        /// Reloads the candidate's raw JSON and runs a patch pass over it with a fresh cache,
        /// discarding the output. It returns whether anything would still change, and the
        /// transaction validator treats true as failure.
        /// </summary>
        private static bool CanApplyAnotherTypePatch(
            string candidatePath,
            ES3Settings templateSettings
        )
        {
            var candidateSettings = new ES3Settings(candidatePath, templateSettings);
            var json = ES3.LoadRawString(candidateSettings);
            PatchEs3JsonTypeStrings(
                json,
                new System.Collections.Generic.Dictionary<string, string>(256),
                out var changed
            );
            return changed;
        }

        /// <summary>
        /// Accepts only file names of the form "Slot_&lt;n&gt;", with a case-insensitive prefix and
        /// n from 1 to 3. For example, "Slot_2.es3" gives 2, while "slot_4" and "Slot_x" give
        /// false. slotIndex is meaningful only when the result is true.
        /// </summary>
        private static bool TryGetSlotIndex(string filePath, out int slotIndex)
        {
            slotIndex = 0;
            var fileNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(filePath);
            if (
                !fileNameWithoutExtension.StartsWith("Slot_", StringComparison.OrdinalIgnoreCase)
            )
            {
                return false;
            }

            return int.TryParse(
                    fileNameWithoutExtension.Substring("Slot_".Length),
                    out slotIndex
                )
                && slotIndex >= 1
                && slotIndex <= 3;
        }

        /// <summary>
        /// The changed flag accumulates over both passes through ref. The plain name is handled
        /// first, and its whole-name check leaves every "Assembly-CSharp-firstpass" occurrence for
        /// the second pass.
        /// </summary>
        private static string MigrateTypeString(
            string typeString,
            System.Collections.Generic.Dictionary<string, string> typeNameToAssembly,
            out bool changed
        )
        {
            changed = false;
            if (string.IsNullOrEmpty(typeString))
            {
                return typeString;
            }

            if (
                !typeString.Contains(OldAssemblyCSharp)
                && !typeString.Contains(OldAssemblyCSharpFirstpass)
            )
            {
                return typeString;
            }

            var migrated = ReplaceAssemblyName(
                typeString,
                OldAssemblyCSharp,
                typeNameToAssembly,
                ref changed
            );
            migrated = ReplaceAssemblyName(
                migrated,
                OldAssemblyCSharpFirstpass,
                typeNameToAssembly,
                ref changed
            );
            return migrated;
        }

        /// <summary>
        /// For each ordinal occurrence of oldAssemblyName, the match counts only when it is a whole
        /// name, preceded past whitespace by a comma, with a run of type-name characters before
        /// that comma. That run is the type name to resolve. Occurrences failing any check, or
        /// whose resolution is null, empty or the same name, are skipped. Otherwise the string is
        /// rebuilt with the new name, and the loop continues after it.
        /// </summary>
        private static string ReplaceAssemblyName(
            string typeString,
            string oldAssemblyName,
            System.Collections.Generic.Dictionary<string, string> typeNameToAssembly,
            ref bool changed
        )
        {
            var searchStart = 0;
            while (true)
            {
                var separatorIndex = typeString.IndexOf(
                    oldAssemblyName,
                    searchStart,
                    StringComparison.Ordinal
                );
                if (separatorIndex < 0)
                {
                    break;
                }

                // Only a whole assembly name counts, so a longer name that starts with the old one
                // is skipped.
                var matchEnd = separatorIndex + oldAssemblyName.Length;
                if (
                    matchEnd < typeString.Length
                    && typeString[matchEnd] != ','
                    && typeString[matchEnd] != ']'
                    && !char.IsWhiteSpace(typeString[matchEnd])
                )
                {
                    searchStart = matchEnd;
                    continue;
                }

                // Walks back over whitespace to the comma that separates type name from assembly
                // name.
                var assemblyPrefixIndex = separatorIndex - 1;
                while (assemblyPrefixIndex >= 0 && char.IsWhiteSpace(typeString[assemblyPrefixIndex]))
                {
                    assemblyPrefixIndex--;
                }

                if (assemblyPrefixIndex < 0 || typeString[assemblyPrefixIndex] != ',')
                {
                    searchStart = separatorIndex + oldAssemblyName.Length;
                    continue;
                }

                // The walk leaves this index on the type name's last character, after skipping
                // whitespace before the comma.
                var typeNameEndExclusive = assemblyPrefixIndex - 1;
                while (typeNameEndExclusive >= 0 && char.IsWhiteSpace(typeString[typeNameEndExclusive]))
                {
                    typeNameEndExclusive--;
                }

                if (typeNameEndExclusive < 0)
                {
                    searchStart = separatorIndex + oldAssemblyName.Length;
                    continue;
                }

                // Walks left while characters belong to a type name, then steps forward one to the
                // first of them.
                var typeNameStart = typeNameEndExclusive;
                while (
                    typeNameStart >= 0
                    && IsTypeNameChar(typeString[typeNameStart])
                )
                {
                    typeNameStart--;
                }
                typeNameStart++;

                // Nothing usable before the comma. For example, in "List`1[[X, A]],
                // Assembly-CSharp" the character before the outer comma is ']', so that occurrence
                // is left unchanged.
                if (typeNameStart > typeNameEndExclusive)
                {
                    searchStart = separatorIndex + oldAssemblyName.Length;
                    continue;
                }

                var typeName = typeString.Substring(
                    typeNameStart,
                    typeNameEndExclusive - typeNameStart + 1
                );
                if (string.IsNullOrEmpty(typeName))
                {
                    searchStart = separatorIndex + oldAssemblyName.Length;
                    continue;
                }

                if (!typeNameToAssembly.TryGetValue(typeName, out var resolvedAssemblyName))
                {
                    resolvedAssemblyName = ResolveAssemblyNameForType(typeName);
                    typeNameToAssembly[typeName] = resolvedAssemblyName;
                }

                // Unresolvable types keep their old assembly name.
                if (string.IsNullOrEmpty(resolvedAssemblyName) || resolvedAssemblyName == oldAssemblyName)
                {
                    searchStart = separatorIndex + oldAssemblyName.Length;
                    continue;
                }

                var rebuilt = new StringBuilder(typeString.Length + 8);
                rebuilt.Append(typeString, 0, separatorIndex);
                rebuilt.Append(resolvedAssemblyName);
                var suffixStart = separatorIndex + oldAssemblyName.Length;
                if (suffixStart < typeString.Length && typeString[suffixStart] == ',')
                {
                    var assemblyEnd = typeString.IndexOf(']', suffixStart);
                    if (assemblyEnd >= 0)
                    {
                        suffixStart = assemblyEnd;
                    }
                    else
                    {
                        suffixStart = typeString.Length;
                    }
                }

                rebuilt.Append(typeString, suffixStart, typeString.Length - suffixStart);

                typeString = rebuilt.ToString();
                changed = true;
                // Resuming after the inserted name keeps it from being matched again.
                searchStart = separatorIndex + resolvedAssemblyName.Length;
            }

            return typeString;
        }

        /// <summary>
        /// '+' covers nested types and '`' generic arity. Brackets, commas and spaces end the
        /// backward walk.
        /// </summary>
        private static bool IsTypeNameChar(char value)
        {
            return char.IsLetterOrDigit(value) || value == '_' || value == '.' || value == '+' || value == '`';
        }

        /// <summary>
        /// Returns the simple name of the first assembly, in GetAssemblies order, whose GetType
        /// finds the full name. Exceptions are swallowed per assembly and overall, and null means
        /// no loaded assembly defines the type.
        /// </summary>
        private static string ResolveAssemblyNameForType(string fullTypeName)
        {
            try
            {
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                foreach (var assembly in assemblies)
                {
                    try
                    {
                        var type = assembly.GetType(fullTypeName, throwOnError: false);
                        if (type != null)
                        {
                            return assembly.GetName().Name;
                        }
                    }
                    catch
                    {
                        // ignore per-assembly resolution failures
                    }
                }
            }
            catch
            {
                // ignore overall resolution failures
            }

            return null;
        }
    }
}
