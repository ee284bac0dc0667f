using System.Runtime.CompilerServices;
using DALROVO;
using UnityEngine;
using Xunit;

// The engine stand-in's player loop and the game's singletons are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class TestSetup
    {
        // The settings assets that the game loads from Resources once a run (ConfigLoadSingleton keeps even a failed
        // load): added before any test reads them; a test sets what it needs on them and puts it back.
        [ModuleInitializer]
        internal static void AddResources()
        {
            ResourcesCatalog.Add("Config/LevelConfig", ScriptableObject.CreateInstance<LevelConfig>());
            ResourcesCatalog.Add("Config/LoadAssets", ScriptableObject.CreateInstance<LoadAssets>());
        }
    }
}
