// Stand-in for Unity's engine (UnityEngine): the player loop that the start (and the tests) drive in
// place of Unity's player. Not a Unity type: it is the one static entry of the stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly RuntimeInitializeLoadType[] InitializeOrder =
        {
            RuntimeInitializeLoadType.SubsystemRegistration,
            RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen,
            RuntimeInitializeLoadType.BeforeSceneLoad,
            RuntimeInitializeLoadType.AfterSceneLoad
        };

        /// <summary>Set by Application.Quit; the start ends with ExitCode once it is set.</summary>
        public static bool QuitRequested { get; internal set; }

        public static int ExitCode { get; internal set; }

        /// <summary>Runs every [RuntimeInitializeOnLoadMethod] method of the assemblies in Unity's order.</summary>
        public static void RunInitializers(params Assembly[] assemblies)
        {
            var methods = new List<(MethodInfo method, RuntimeInitializeLoadType when)>();
            foreach (var assembly in assemblies.Distinct())
            {
                foreach (var type in LoadableTypes(assembly))
                {
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attribute != null && method.GetParameters().Length == 0 && !method.ContainsGenericParameters)
                            methods.Add((method, attribute.loadType));
                    }
                }
            }

            foreach (var when in InitializeOrder)
            {
                foreach (var (method, _) in methods.Where(m => m.when == when))
                {
                    try
                    {
                        method.Invoke(null, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        Console.Error.WriteLine(e.InnerException);
                    }
                }
            }
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }
}
