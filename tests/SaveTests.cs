/*
 * Each test runs on its own temporary data folder with the game booted on it. The tests check how
 * SaveUtilities, ES3 and the slot-transaction types write, recover, migrate and judge save data.
 * The covered behaviour spans a slot saved and read back in a new process, journal-driven
 * recovery, candidate files built from a snapshot and an old assembly name rewritten. It also
 * includes health reports, restoring from backup, unflushed keys, display and sound settings
 * applied at boot, archive persistence, and message chapters and card bans kept per slot. Settings
 * that live in the process, such as Screen, Application and static fields, are put back in finally
 * blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DALROVO;
using MoreMountains.Tools;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SaveTests
    {
        // Runs the body with GAME_DATA_PATH on a fresh folder and the game booted on it (the boot's
        // load hooks drop SaveUtilities' cached paths); afterwards the old path is booted again.
        internal static void InFreshDataFolder(Action<string> body)
        {
            var previous = Environment.GetEnvironmentVariable("GAME_DATA_PATH");
            // Each call gets a new folder: the "N" format gives 32 hex digits with no hyphens.
            var folder = Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("GAME_DATA_PATH", folder);
            try
            {
                // The boot comes after the variable is set, so the booted game uses the new
                // folder.
                EngineLoop.Reset();
                Start.Program.Boot();
                body(folder);
            }
            finally
            {
                // A null previous value removes the variable again. The second boot then returns
                // the game to the old path before the folder is deleted with everything in it.
                Environment.SetEnvironmentVariable("GAME_DATA_PATH", previous);
                EngineLoop.Reset();
                Start.Program.Boot();
                Directory.Delete(folder, true);
            }
        }

        // Starts the built start program as a new process on the folder and types the line into it.
        private static string RunNewProcess(string folder, string line)
        {
            // Uses the dotnet host named by DOTNET_HOST_PATH, or plain "dotnet" when it is not
            // set.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Start.dll is expected next to the test assembly.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Start.dll"));
            start.Environment["GAME_DATA_PATH"] = folder;
            using var process = Process.Start(start);
            // Standard error is read in the background while standard output is read to the end,
            // so neither pipe fills up and stalls the child.
            var error = process.StandardError.ReadToEndAsync();
            // The trailing "quit" makes the child exit once the command has run, so ReadToEnd can
            // return.
            process.StandardInput.WriteLine(line + "\nquit");
            var output = process.StandardOutput.ReadToEnd();
            // Waits up to one minute for the child to exit.
            Assert.True(process.WaitForExit(60000));
            return output + error.Result;
        }

        [Fact]
        public void ASlotSavedThroughSaveUtilitiesLoadsBackInANewProcess()
        {
            InFreshDataFolder(folder =>
            {
                // The key is only set here; the console command saves the game to the slot file
                // that the new process then reads.
                SaveUtilities.AddPermKey(HubNavigationService.SaveKey, new HubNavigationSaveData { currentRoomName = "Hub_Forge" });
                Start.Program.Execute("pob-save-game");
                Assert.Contains("HubNavigation current=Hub_Forge", RunNewProcess(folder, "pob-hub-nav state"));
            });
        }

        [Fact]
        public void StartupRecoveryUndoesAnInterruptedPublishAndLocksUnexplainedFiles()
        {
            InFreshDataFolder(folder =>
            {
                var storage = new FileSlotStorageAdapter();
                var live = Path.Combine(folder, "Slot_3.es3");
                // A file counts as valid when its text starts with "{", so "torn" fails and the
                // rollback copy passes.
                Func<string, bool> valid = path => File.ReadAllText(path).StartsWith("{");
                File.WriteAllText(live, "{\"base\":1}");
                var rollback = SlotTransactionPaths.Rollback(live, "t1");
                var store = new SlotTransactionJournalStore(live, storage);
                // Sequence 1 in the Prepared state, with the SHA-256 of the live file as it is
                // before the publish.
                var journal = new SlotTransactionJournal
                {
                    SlotIndex = 3, TransactionId = "t1", SlotTransactionSequence = 1, State = SlotTransactionState.Prepared,
                    BaseLiveSha256 = storage.ComputeSha256(live), RollbackFileName = Path.GetFileName(rollback)
                };
                store.Write(journal);
                // The journal moves one state at a time.
                journal.State = SlotTransactionState.Publishing;
                // Going from Prepared straight to Publishing skips states, so the store refuses
                // the write.
                Assert.Throws<InvalidOperationException>(() => store.Write(journal));
                // Walking through every state in order is accepted.
                foreach (var state in new[] { SlotTransactionState.CandidateWritten, SlotTransactionState.CandidateValidated, SlotTransactionState.Publishing })
                {
                    journal.State = state;
                    store.Write(journal);
                }
                // The verified rollback copy reports the same hash as the base, so it matches the
                // live file from before the publish.
                Assert.Equal(journal.BaseLiveSha256, storage.CreateVerifiedRollback(live, rollback));
                // Leaves the live file torn partway through a publish.
                File.WriteAllText(live, "torn");

                // A journal in Publishing plus a torn live file means the rollback copy is put
                // back, and the journal ends as RolledBack.
                var result = new SlotStartupRecovery(storage).Recover(3, live, valid);
                Assert.Equal(SlotRecoveryAction.RestoreRollback, result.Decision.Action);
                Assert.Equal("{\"base\":1}", File.ReadAllText(live));
                Assert.Equal(SlotTransactionState.RolledBack, store.Read().State);
                // A new transaction must take a higher sequence.
                Assert.Throws<InvalidOperationException>(() => store.Write(new SlotTransactionJournal
                    { SlotIndex = 3, TransactionId = "t2", SlotTransactionSequence = 1, State = SlotTransactionState.Prepared }));

                // Transaction files without a journal can't be explained: the slot turns read-only.
                store.Delete();
                File.WriteAllText(SlotTransactionPaths.Candidate(live, "t3"), "{}");
                Assert.True(new SlotStartupRecovery(storage).Recover(3, live, valid).IsReadOnly);
            });
        }

        [Fact]
        public void ACandidateIsWrittenFromASnapshotAndValidatedAgainstIt()
        {
            InFreshDataFolder(folder =>
            {
                // The live slot holds Old=5 and Keep="yes", and the candidate starts as a byte
                // copy of it.
                var live = new ES3Settings(Path.Combine(folder, "Slot_1.es3"));
                ES3.Save("Old", 5, live);
                ES3.Save("Keep", "yes", live);
                var candidatePath = SlotTransactionPaths.Candidate(live.FullPath, "t1");
                File.Copy(live.FullPath, candidatePath);
                // The snapshot sets the hub room and deletes Old, while Keep is left untouched.
                var snapshot = SlotSnapshotBuilder.Capture(1, new[]
                {
                    new SlotSnapshotEntry { StoreKey = HubNavigationService.SaveKey, Value = new HubNavigationSaveData { currentRoomName = "Hub_Lab" } },
                    new SlotSnapshotEntry { StoreKey = "Old", Delete = true },
                });
                var writer = new Es3SlotTransactionWriter(live, snapshot);
                writer.WriteCandidate(candidatePath, new SlotTransactionMarker
                    { SlotIndex = 1, TransactionId = "t1", SlotTransactionSequence = 4, BaseLiveSha256 = "abc", SaveSchemaVersion = 3 });

                Assert.True(writer.Validate(candidatePath));
                // The live file never had the snapshot written into it, so it fails validation
                // against the snapshot.
                Assert.False(writer.Validate(live.FullPath));
                Assert.Equal(4, writer.ReadTransactionSequence(candidatePath));
                var candidate = new ES3Settings(candidatePath, live);
                Assert.Equal("Hub_Lab", ES3Compat.Read<HubNavigationSaveData>(HubNavigationService.SaveKey, candidate).Value.currentRoomName);
                // Keys outside the snapshot survive from the copied file.
                Assert.Equal("yes", ES3Compat.Load("Keep", "", candidate));
                // A delete entry removes the key, so reading it reports Missing rather than
                // Failed.
                Assert.Equal(SaveReadStatus.Missing, ES3Compat.Read<int>("Old", candidate).Status);

                // A value that doesn't read as the type asked fails, and Load throws it on.
                Assert.Equal(SaveReadStatus.Failed, ES3Compat.Read<int>("Keep", candidate).Status);
                Assert.ThrowsAny<Exception>(() => ES3Compat.Load("Keep", 0, candidate));
            });
        }

        [Fact]
        public void ATypeNamedWithTheOldFirstpassAssemblyIsRenamedToTheAssemblyThatHoldsIt()
        {
            InFreshDataFolder(folder =>
            {
                var file = Path.Combine(folder, "Old.es3");
                // The stored type string names the firstpass assembly.
                File.WriteAllText(file, "{\"Class\":{\"__type\":\"DALROVO.ClassSaveData,Assembly-CSharp-firstpass\",\"value\":{}}}");
                ES3TypeStringMigration.TryMigrateFile(file);
                // The migration rewrites it to the Game assembly.
                Assert.Contains("\"DALROVO.ClassSaveData,Game\"", File.ReadAllText(file));
            });
        }

        [Fact]
        public void TheHealthReportTellsEmptyHealthyAmbiguousNewerAndCorruptSlots()
        {
            InFreshDataFolder(folder =>
            {
                // No slot file yet, so the status is Empty.
                Assert.Equal(SlotSaveHealthStatus.Empty, SaveUtilities.AnalyzeCurrentSlotHealth().Status);
                SaveUtilities.AddPermKeyAndFlush(HubNavigationService.SaveKey, new HubNavigationSaveData { currentRoomName = "Hub_Forge" });
                // A flushed slot with no transaction files reads as HealthyLegacy.
                Assert.Equal(SlotSaveHealthStatus.HealthyLegacy, SaveUtilities.AnalyzeCurrentSlotHealth().Status);

                var live = SaveUtilities.SlotSettings.FullPath;
                File.WriteAllText(SlotTransactionPaths.Candidate(live, "t1"), "{}");
                // A stray candidate file makes the slot ambiguous. It is deleted before the next
                // step so that only the schema version is left to judge.
                Assert.Equal(SlotSaveHealthStatus.ReadOnlyAmbiguous, SaveUtilities.AnalyzeCurrentSlotHealth().Status);
                File.Delete(SlotTransactionPaths.Candidate(live, "t1"));
                ES3.Save("SaveSchemaVersion", 99, SaveUtilities.SlotSettings);
                // A schema version of 99 is newer than the game's, so the slot turns read-only.
                Assert.Equal(SlotSaveHealthStatus.ReadOnlyFutureSchema, SaveUtilities.AnalyzeCurrentSlotHealth().Status);
                File.WriteAllText(live, "{ torn");
                // Text that can't be parsed is reported as Corrupt.
                Assert.Equal(SlotSaveHealthStatus.Corrupt, SaveUtilities.AnalyzeCurrentSlotHealth().Status);
            });
        }

        [Fact]
        public void AVerifiedBackupReplacesADamagedSlotAtStartup()
        {
            InFreshDataFolder(folder =>
            {
                SaveUtilities.AddPermKey(SaveUtilities.GameProgressSaveKey, new ProgressSaveData { DeathTimes = 4 });
                SaveUtilities.AddPermKey(HubNavigationService.SaveKey, new HubNavigationSaveData { currentRoomName = "Hub_Forge" });
                // The backup is taken only after the keys are flushed, so it holds both values.
                SaveUtilities.SaveGameAndFlush();
                SaveUtilities.BackupSaveData();
                Assert.True(File.Exists(Path.Combine(folder, "Slot_1_BackUp.es3")));

                var live = Path.Combine(folder, "Slot_1.es3");
                // A readable slot that holds none of the game's keys, and a torn one, are both
                // put aside (not deleted) and the backup comes back.
                foreach (var damage in new Action[] { () => { File.Delete(live); ES3.Save("Junk", 1, SaveUtilities.SlotSettings); }, () => File.WriteAllText(live, "{ torn") })
                {
                    damage();
                    // The damaged text is kept so that the copy put aside can be found among the
                    // folder's files.
                    var bad = File.ReadAllText(live);
                    SaveUtilities.CheckAndRestoreSaveData();
                    Assert.Equal("Hub_Forge", HubNavigationService.Load().currentRoomName);
                    Assert.Equal(4, SaveUtilities.LoadPermKey(SaveUtilities.GameProgressSaveKey, new ProgressSaveData()).DeathTimes);
                    // Some file other than the live slot must hold the damaged text.
                    Assert.Contains(Directory.GetFiles(folder), path => path != live && File.ReadAllText(path) == bad);
                }
            });
        }

        [Fact]
        public void AKeySetButNotYetFlushedLoadsAsSetAndIsFlushedAsSet()
        {
            InFreshDataFolder(folder =>
            {
                SaveUtilities.AddPermKey(SaveUtilities.GameProgressSaveKey, new ProgressSaveData { DeathTimes = 4 });
                // Before any flush, the load already returns the value that was set.
                Assert.Equal(4, SaveUtilities.LoadPermKey(SaveUtilities.GameProgressSaveKey, new ProgressSaveData()).DeathTimes);
                SaveUtilities.SaveGameAndFlush();
                // Reading the slot file directly proves the value reached disk.
                Assert.Equal(4, ES3Compat.Load(SaveUtilities.GameProgressSaveKey, new ProgressSaveData(), SaveUtilities.SlotSettings).DeathTimes);
            });
        }

        [Fact]
        public void SavedDisplayAndSoundSettingsApplyAtTheNextStart()
        {
            InFreshDataFolder(folder =>
            {
                try
                {
                    ES3Compat.SaveGlobal("Resolution", "1280 x 720");
                    ES3Compat.SaveGlobal("FrameRate", "144");
                    ES3Compat.SaveGlobal("FullScreenMode", "ExclusiveFullScreen");
                    // The saved music volume of 1.5 is expected back as 1.
                    ES3Compat.SaveGlobal("Music", 1.5f);
                    ES3Compat.SaveGlobal("Sfx", 0.25f);
                    // Booting again applies the saved globals.
                    Start.Program.Boot();

                    Assert.Equal(1280, Screen.width);
                    Assert.Equal(720, Screen.height);
                    // The saved ExclusiveFullScreen is expected to come back as FullScreenWindow.
                    Assert.Equal(FullScreenMode.FullScreenWindow, Screen.fullScreenMode);
                    Assert.Equal(144, Application.targetFrameRate);
                    Assert.Equal(1f, RuntimeUserSettings.Current.GetAudioVolume(MMSoundManager.MMSoundManagerTracks.Music));
                    Assert.Equal(0.25f, RuntimeUserSettings.Current.GetAudioVolume(MMSoundManager.MMSoundManagerTracks.Sfx));

                    // VSync on lifts the frame cap; a malformed saved resolution falls back to the screen's.
                    RuntimeUserSettings.SetVSync(ToggleState.On);
                    // Turning VSync on sets targetFrameRate to −1, which leaves Unity with no
                    // explicit frame target, in place of the saved 144.
                    Assert.Equal(-1, Application.targetFrameRate);
                    // "1920x1080" has no spaces around the x, unlike "1280 x 720", so it fails to
                    // parse and the resolution stays 1280.
                    ES3Compat.SaveGlobal("Resolution", "1920x1080");
                    RuntimeUserSettings.ReloadSnapshot();
                    Assert.Equal(1280, RuntimeUserSettings.Current.Resolution.width);
                }
                finally
                {
                    // Screen, frame rate and vSync are process-wide, so they are put back to
                    // 1920×1080 at 60 Hz with no frame target and vSync 1.
                    Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow, new RefreshRate { numerator = 60, denominator = 1 });
                    Application.targetFrameRate = -1;
                    QualitySettings.vSyncCount = 1;
                }
            });
        }

        [Fact]
        public void ArchiveUnlocksFromTheConsoleAreSavedAndReadBackOnLoad()
        {
            InFreshDataFolder(_ =>
            {
                var lore = ScriptableObject.CreateInstance<ArchiveEntrySO>();
                // This entry's id comes from its name, Lore_A, which the unlock command below
                // uses.
                lore.name = "Lore_A";
                var letter = ScriptableObject.CreateInstance<ArchiveEntrySO>();
                // Letter unlocks when the Intro conversation reaches entry 12. Its fields are set
                // through their JSON backing-field names.
                JsonUtility.FromJsonOverwrite("{\"<ArchiveId>k__BackingField\":\"Letter\",\"<UnlockConversation>k__BackingField\":\"Intro\",\"<UnlockEntryId>k__BackingField\":12}", letter);
                POBArchiveRuntime.RegisterEntries(new[] { lore, letter });
                // Passing null clears the in-memory archive state before the commands run.
                POBArchiveRuntime.LoadSaveData(null);

                Start.Program.Execute("pob-archive dialogue Intro 11");
                // Entry 11 is not the unlocking entry, so Letter stays locked.
                Assert.False(POBArchiveRuntime.GetSaveData().IsUnlocked("Letter"));
                Start.Program.Execute("pob-archive dialogue Intro 12");
                // An entry that is still locked can't be marked read.
                Assert.False(POBArchiveRuntime.MarkRead("Lore_A"));
                Start.Program.Execute("pob-archive unlock Lore_A");
                Assert.True(POBArchiveRuntime.MarkRead("Lore_A"));

                // Forgotten in memory, the state comes back from the slot when a game loads.
                POBArchiveRuntime.LoadSaveData(null);
                // After memory is cleared, only the load event can restore both unlocks and the
                // read mark from the slot.
                BaseEvent<LoadGameEvent>.Trigger();
                Assert.All(POBArchiveRuntime.GetSnapshots(), entry => Assert.True(entry.IsUnlocked));
                Assert.True(POBArchiveRuntime.GetSaveData().IsRead("Lore_A"));
                POBArchiveRuntime.LoadSaveData(null);
            });
        }

        [Fact]
        public void AnArchiveChangeBeforeAGameLoadsKeepsWhatTheLastStartSaved()
        {
            InFreshDataFolder(_ =>
            {
                Start.Program.Execute("pob-archive unlock entry_a");
                Start.Program.Execute("pob-archive unlock entry_b");
                Start.Program.Execute("pob-archive dialogue entry_b 7");
                // entry_a, entry_b and the dialogue mark are cleared from memory; the reboot then
                // starts from what was saved.
                POBArchiveRuntime.LoadSaveData(null);
                EngineLoop.Reset();
                Start.Program.Boot();

                // This unlock happens after the new start but before any game load.
                Start.Program.Execute("pob-archive unlock entry_c");
                POBArchiveRuntime.LoadSaveData(null);
                BaseEvent<LoadGameEvent>.Trigger();
                var saved = POBArchiveRuntime.GetSaveData();
                // The load keeps what the last start saved and also the change made before
                // loading.
                Assert.Equal((true, true, true, true), (saved.IsUnlocked("entry_a"), saved.IsUnlocked("entry_b"), saved.HasSeenDialogueEntry("entry_b", 7), saved.IsUnlocked("entry_c")));
                POBArchiveRuntime.LoadSaveData(null);
            });
        }

        [Fact]
        public void MessageChaptersUnlockWithAffectionAndStayWithTheirSlot()
        {
            InFreshDataFolder(_ =>
            {
                var config = ScriptableObject.CreateInstance<DialogueConfig>();
                var mira = new NpcInfo { NpcName = "Mira" };
                mira.MessageChapters.Add(new MessageChapterConfig { ChapterId = "hello", ChapterTitle = "Hello" });
                // The secret chapter needs a relationship of 50, so a start at 10 shows only
                // hello.
                mira.MessageChapters.Add(new MessageChapterConfig { ChapterId = "secret", ChapterTitle = "Secret", RequiredRelationship = 50 });
                config.NpcInfos.Add(mira);
                config.InitializeCurrent();
                var npcs = new GameObject("NPCs").AddComponent<NPCManager>();
                var messages = new GameObject("Messages").AddComponent<MessageManager>();
                npcs.ChangeRelationship("Mira", 10, false);

                messages.InitializeContacts();
                var contact = Assert.Single(messages.Contacts);
                Assert.Equal(new[] { "hello" }, contact.Chapters.Select(c => c.ChapterId));
                // One message is added to hello, and selecting the chapter counts as reading it,
                // as the IsRead check at the end expects.
                messages.AddMessageToChapter("Mira", "hello", "Mira", "Hi!", false);
                messages.SelectChapter(contact.GetChapter("hello"));
                // Adding 45 takes Mira past the 50 that secret needs, so the check that follows
                // unlocks it.
                npcs.ChangeRelationship("Mira", 45, false);
                messages.CheckAndUnlockChapters("Mira");
                // The single unread item is the newly unlocked secret chapter.
                Assert.Equal(1, messages.GetTotalUnreadCount());

                // Slot 2 has no contacts; switching back to slot 1 brings back its contact,
                // messages and read flags.
                Assert.True(SaveUtilities.SwitchSlot(2));
                Assert.Empty(messages.Contacts);
                Assert.True(SaveUtilities.SwitchSlot(1));
                contact = Assert.Single(messages.Contacts);
                Assert.Equal("Hi!", contact.GetChapter("hello").Messages.Single().Content);
                Assert.True(contact.GetChapter("hello").IsRead);
                Assert.False(contact.GetChapter("secret").IsRead);
            });
        }

        // The card collection opened before any card can be chosen (it retries its build later) keeps
        // the saved series bans in the slot.
        [Fact]
        public void CardSeriesBansOutliveACollectionOpenedBeforeAnyCardIsSelectable()
        {
            InFreshDataFolder(_ =>
            {
                // BannedCardSeries is static, so its previous value is restored in finally.
                var previous = SaveUtilities.BannedCardSeries;
                try
                {
                    SaveUtilities.BannedCardSeries = new HashSet<ItemSeries> { ItemSeries.Poison };
                    SaveUtilities.SaveCardBan();
                    // The panel is created and switched off at once, before any card can be
                    // chosen.
                    new GameObject("Collection").AddComponent<CardCollectionPanel>().gameObject.SetActive(false);
                    SaveUtilities.LoadCardBan();
                    // Reloading from the slot still gives the Poison ban that was saved before the
                    // panel opened.
                    Assert.Equal(new[] { ItemSeries.Poison }, SaveUtilities.BannedCardSeries);
                }
                finally
                {
                    SaveUtilities.BannedCardSeries = previous;
                }
            });
        }
    }
}
