/*
 * One write that takes a LevelSaveData and stores it as a migration journal.
 */
namespace DALROVO
{
    public interface IRunMigrationJournalStore
    {
        void WriteMigrationJournal(LevelSaveData save);
    }
}
