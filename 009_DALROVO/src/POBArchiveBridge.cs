using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Connects the archive (POBArchiveRuntime) to the save layer (SaveUtilities): its state is one
    /// permanent key, written on every change and read back at start (before any change) and whenever a
    /// game is loaded.
    /// </summary>
    public static class POBArchiveBridge
    {
        private const string SAVE_KEY = "ArchiveSystem";

        public static void SaveArchiveState()
        {
            SaveUtilities.AddPermKey(SAVE_KEY, POBArchiveRuntime.GetSaveData());
        }

        public static void LoadArchiveState()
        {
            POBArchiveRuntime.LoadSaveData(SaveUtilities.LoadPermKey<ArchiveSaveData>(SAVE_KEY, null));
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void RegisterSaveEvents()
        {
            BaseEvent<LoadGameEvent>.Unregister(LoadArchiveState);
            BaseEvent<LoadGameEvent>.Register(LoadArchiveState);
            LoadArchiveState();
        }
    }
}
