/*
 * Reaches the optional Workshop and build-info types only through reflection, so this assembly
 * compiles and runs whether or not they are present. Each entry point looks up its type and member
 * on first use and caches the result in a static field. A missing type or member yields a neutral
 * result: "unknown", false, or a skipped mod load. LoadModsAsync wraps mod startup in
 * WorkshopSessionIntegrity Begin/Complete calls; inside, it checks the release policy, gets or
 * creates the ModManager, and awaits its InitializeAndLoadModsAsync.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Keeps AbilitySystem bootstrap independent of the Workshop module assembly.
    /// </summary>
    internal static class POBWorkshopRuntimeFacade
    {
        private const BindingFlags StaticFlags = BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy;
        private const BindingFlags InstanceFlags = BindingFlags.Public | BindingFlags.Instance;
        private const string PrivateAcceptanceGateTypeName =
            "POB.Workshop.WorkshopPrivateAcceptanceGate, POB.Workshop";
        private const string BuildInfoTypeName = "POB.POBBuildInfo, POB.Analytics";
        /// <summary>
        /// Tried in this order; the first assembly-qualified name that resolves is used.
        /// </summary>
        private static readonly string[] ModManagerTypeNames =
        {
            "POB.Workshop.ModManager, POB.Workshop",
            "POB.Workshop.ModManager, POB.Runtime"
        };

        private static Type modManagerType;
        private static PropertyInfo instanceProperty;
        private static PropertyInfo shouldConsumeExternalContentProperty;
        private static Func<object, Cysharp.Threading.Tasks.UniTask> initializeAndLoadModsAsync;
        private static MethodInfo setPrivateAcceptanceArmedMethod;
        private static PropertyInfo privateAcceptanceSupportedPlatformProperty;
        private static PropertyInfo codeRevisionProperty;
        private static bool warnedMissingWorkshop;

        public static string GetCodeRevision()
        {
            // The cache is filled only on success, so a missing type is looked up again on every
            // call.
            if (codeRevisionProperty == null)
            {
                var buildInfoType = Type.GetType(BuildInfoTypeName);
                codeRevisionProperty = buildInfoType?.GetProperty("CodeRevision", StaticFlags);
            }

            // A non-string, blank or missing value gives "unknown"; otherwise the revision is
            // returned trimmed.
            return codeRevisionProperty?.GetValue(null) is string revision &&
                !string.IsNullOrWhiteSpace(revision)
                ? revision.Trim()
                : "unknown";
        }

        public static bool IsPrivateAcceptanceSupportedPlatform()
        {
            if (privateAcceptanceSupportedPlatformProperty == null)
            {
                var stateStoreType = Type.GetType(PrivateAcceptanceGateTypeName);
                privateAcceptanceSupportedPlatformProperty =
                    stateStoreType?.GetProperty("IsSupportedPlatform", StaticFlags);
            }

            // Anything other than a boolean true, including a missing type, counts as unsupported.
            return privateAcceptanceSupportedPlatformProperty?.GetValue(null) is bool supported && supported;
        }

        public static bool SetPrivateAcceptanceArmedForCurrentBuild(bool enabled)
        {
            if (setPrivateAcceptanceArmedMethod == null)
            {
                var stateStoreType = Type.GetType(PrivateAcceptanceGateTypeName);
                setPrivateAcceptanceArmedMethod = stateStoreType?.GetMethod(
                    "SetArmedForCurrentBuild",
                    StaticFlags,
                    null,
                    new[] { typeof(bool) },
                    null);
            }

            // Reports true only when the invoked method itself returns true; a missing method
            // yields false without calling anything.
            return setPrivateAcceptanceArmedMethod?.Invoke(null, new object[] { enabled }) is bool changed &&
                changed;
        }

        public static async Cysharp.Threading.Tasks.UniTask LoadModsAsync()
        {
            // CompleteStartup is in the finally block, so it runs after every early return and
            // every exception.
            WorkshopSessionIntegrity.BeginStartup();
            try
            {
                if (!ShouldConsumeExternalContent())
                    return;

                var modManager = GetOrCreateModManager();
                if (modManager == null)
                    return;

                // The delegate is cached once it resolves; a missing or mismatched method leaves
                // it null, and loading then finishes without awaiting anything.
                initializeAndLoadModsAsync ??= ResolveInstanceUniTask("InitializeAndLoadModsAsync");
                if (initializeAndLoadModsAsync != null)
                    await initializeAndLoadModsAsync(modManager);
            }
            finally
            {
                WorkshopSessionIntegrity.CompleteStartup();
            }
        }

        private static bool ShouldConsumeExternalContent()
        {
            modManagerType ??= ResolveModManagerType();
            if (modManagerType == null)
                return false;

            // The release-policy type is looked up in ModManager's own assembly on every call;
            // only its property is cached.
            var releasePolicyType = modManagerType.Assembly.GetType("POB.Workshop.WorkshopReleasePolicy");
            shouldConsumeExternalContentProperty ??=
                releasePolicyType?.GetProperty("ShouldConsumeExternalContent", StaticFlags);
            return shouldConsumeExternalContentProperty?.GetValue(null) is bool shouldConsume && shouldConsume;
        }

        private static object GetOrCreateModManager()
        {
            modManagerType ??= ResolveModManagerType();
            if (modManagerType == null)
                return null;

            instanceProperty ??= modManagerType.GetProperty("Instance", StaticFlags);
            // An existing instance is reused, so repeated loads never add a second ModManager
            // object.
            var existing = instanceProperty?.GetValue(null);
            if (existing != null)
                return existing;

            var created = new GameObject("ModManager").AddComponent(modManagerType);
            // After adding the component, the value Instance reports is preferred, with the new
            // component as the fallback.
            return instanceProperty?.GetValue(null) ?? created;
        }

        private static Func<object, Cysharp.Threading.Tasks.UniTask> ResolveInstanceUniTask(string methodName)
        {
            var method = modManagerType?.GetMethod(
                methodName,
                InstanceFlags,
                null,
                Type.EmptyTypes,
                null);
            // Only a public, parameterless instance method whose return type is exactly UniTask is
            // accepted.
            if (method == null || method.ReturnType != typeof(Cysharp.Threading.Tasks.UniTask))
                return null;

            return instance => (Cysharp.Threading.Tasks.UniTask)method.Invoke(instance, null);
        }

        private static Type ResolveModManagerType()
        {
            foreach (var typeName in ModManagerTypeNames)
            {
                var type = Type.GetType(typeName);
                if (type != null)
                    return type;
            }

            // The warning is logged once; the flag is never cleared here, so later failed lookups
            // stay silent.
            if (!warnedMissingWorkshop)
            {
                warnedMissingWorkshop = true;
                Debug.LogWarning("[POBWorkshopRuntimeFacade] POB.Workshop.ModManager is not available. Mod loading skipped.");
            }

            return null;
        }
    }
}
