using System.Runtime.CompilerServices;
using DALROVO;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

// The engine stand-in's player loop and the game's singletons are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class TestSetup
    {
        // The settings assets that the game loads from Resources once a run (ConfigLoadSingleton keeps even a failed
        // load): added before any test reads them; a test sets what it needs on them and puts it back.
        // LoadAssets holds empty lists of startup configs and managers, as an authored asset does, so the game's
        // startup stages (which a failure keeps failed for the run) complete. ModelShakeConfig maps a hit's shake to none.
        [ModuleInitializer]
        internal static void AddResources()
        {
            ResourcesCatalog.Add("Config/LevelConfig", ScriptableObject.CreateInstance<LevelConfig>());
            ResourcesCatalog.Add("Config/LoadAssets", EntityTests.Set(ScriptableObject.CreateInstance<LoadAssets>(), ("BaseConfigs", new AssetReferenceT<ConfigBase>[0]),
                ("Managers", new AssetReferenceT<GameObject>[0]), ("Vision", new AssetReferenceT<GameObject>[0])));
            ResourcesCatalog.Add("Config/ModelShakeConfig", EntityTests.Set(ScriptableObject.CreateInstance<TALVOLIX.ModelShakeConfig>(), ("StrengthInputRange", new MinMaxFloat(0, 1))));
        }
    }
}
