/*
 * Gives each T one shared, lazily created instance, built on first access.
 */
using System;

namespace DALROVO
{
    public class StaticSingleton<T> where T : new()
    {
        private static readonly Lazy<T> LazyInstance = new(() => new T());
        public static T Instance => LazyInstance.Value;
    }
}
