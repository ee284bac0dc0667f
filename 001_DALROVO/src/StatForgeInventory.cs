/*
 * Keeps a core's forged stats, applies each one's entries as modifiers on its Stats component, and
 * persists the list with a pity counter. Add clones the incoming record and builds a per-stat
 * modifier batch. It registers the batch with Stats using the clone as the source, then saves
 * unless it is restoring. RemoveAll unwinds every batch through the same clone-to-batch map and
 * then clears all state. It runs on removal, on reset and at the start of LoadData. The clone
 * helpers drop null items, so stored records never share references with callers or saves.
 */
using System;
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.ModifierSystem;

namespace DALROVO
{
    public class StatForgeInventory : InventoryBase
    {
        readonly List<ForgedStat> forged = new List<ForgedStat>();
        /// <summary>
        /// Remembers the exact batch handed to AddStatModifier so RemoveAll can pass the same batch
        /// back. ForgedStat shows no Equals override, so keys match by reference.
        /// </summary>
        readonly Dictionary<ForgedStat, Dictionary<StatType, List<StatModifier>>> modifierBatches = new Dictionary<ForgedStat, Dictionary<StatType, List<StatModifier>>>();
        const string StatForgeSaveKey = "StatForge";

        public IReadOnlyList<ForgedStat> Forged => forged;
        public int PityCounter { get; private set; }

        protected override void OnInit()
        {
            // The null checks in Add and RemoveAll let modifier work be skipped when stats is
            // null, while records are still kept.
            stats = core.GetCoreComponent<Stats>();
        }

        protected override void OnRemove()
        {
            RemoveAll();
        }

        protected override void HandleReset()
        {
            RemoveAll();
        }

        public void Add(ForgedStat fs, int nextPityCounter, bool isRestore)
        {
            if (fs == null)
            {
                return;
            }

            // Storing a clone keeps later changes by the caller from altering the applied values
            // or the map key.
            var clonedForgedStat = CloneForgedStat(fs);
            forged.Add(clonedForgedStat);
            var batches = StatForgeModifierBatchUtility.BuildModifierBatch(clonedForgedStat);
            modifierBatches[clonedForgedStat] = batches;
            stats?.AddStatModifier(batches, clonedForgedStat);
            // Overwritten by every Add. During LoadData the current value is passed back in, so it
            // stays unchanged.
            PityCounter = nextPityCounter;

            if (!isRestore)
            {
                // Each new forge rewrites the whole list under one key.
                SaveData();
            }
        }

        public void RemoveAll()
        {
            if (stats != null)
            {
                foreach (var f in forged)
                {
                    // The indexer relies on Add always storing a list item and its batch together.
                    stats.RemoveStatModifier(modifierBatches[f], f);
                }
            }

            forged.Clear();
            modifierBatches.Clear();
            PityCounter = 0;
        }

        public void SaveData()
        {
            // Hands SaveUtilities a deep copy rather than the live forged list.
            SaveUtilities.AddPermKey(StatForgeSaveKey, CloneSave(new StatForgeSave { Forged = forged, PityCounter = PityCounter }));
        }

        public void LoadData(StatForgeSave save)
        {
            // Clearing first keeps a repeated load from stacking modifiers on top of old ones.
            RemoveAll();
            if (save == null)
            {
                return;
            }

            var normalized = CloneSave(save);
            PityCounter = normalized.PityCounter;
            if (normalized.Forged == null)
            {
                return;
            }

            foreach (var f in normalized.Forged)
            {
                // isRestore suppresses SaveData for each entry. Add clones again, so the
                // normalized copy is not stored directly.
                Add(f, PityCounter, isRestore: true);
            }
        }

        internal static ForgedEntry CloneForgedEntry(ForgedEntry source)
        {
            if (source == null)
            {
                return null;
            }

            return new ForgedEntry
            {
                StatType = source.StatType,
                ModType = source.ModType,
                Value = source.Value
            };
        }

        internal static ForgedStat CloneForgedStat(ForgedStat source)
        {
            if (source == null)
            {
                return null;
            }

            var cloned = new ForgedStat
            {
                DefinitionId = source.DefinitionId,
                Entries = source.Entries == null ? new List<ForgedEntry>() : new List<ForgedEntry>(source.Entries.Count)
            };

            if (source.Entries == null)
            {
                return cloned;
            }

            foreach (var entry in source.Entries)
            {
                if (entry != null)
                {
                    cloned.Entries.Add(CloneForgedEntry(entry));
                }
            }

            return cloned;
        }

        internal static StatForgeSave CloneSave(StatForgeSave source)
        {
            if (source == null)
            {
                return null;
            }

            var cloned = new StatForgeSave
            {
                Forged = source.Forged == null ? new List<ForgedStat>() : new List<ForgedStat>(source.Forged.Count),
                PityCounter = source.PityCounter
            };

            if (source.Forged == null)
            {
                return cloned;
            }

            foreach (var forgedStat in source.Forged)
            {
                if (forgedStat != null)
                {
                    cloned.Forged.Add(CloneForgedStat(forgedStat));
                }
            }

            return cloned;
        }
    }

    internal static class StatForgeModifierBatchUtility
    {
        /// <summary>
        /// Groups entries by StatType, keeping their order. For example, entries (A, Flat, 5), (A,
        /// Flat, 2), (B, Flat, 3) give A → [5, 2] and B → [3], each as a StatModifier with the
        /// entry's ModType.
        /// </summary>
        internal static Dictionary<StatType, List<StatModifier>> BuildModifierBatch(ForgedStat forgedStat)
        {
            var batches = new Dictionary<StatType, List<StatModifier>>();
            // A null record or entry list yields an empty batch, which Add still registers and
            // stores.
            if (forgedStat?.Entries == null)
            {
                return batches;
            }

            foreach (var entry in forgedStat.Entries)
            {
                if (entry == null)
                {
                    continue;
                }

                if (!batches.TryGetValue(entry.StatType, out var modifiers))
                {
                    modifiers = new List<StatModifier>();
                    batches[entry.StatType] = modifiers;
                }

                modifiers.Add(new StatModifier(entry.Value, entry.ModType));
            }

            return batches;
        }
    }
}
