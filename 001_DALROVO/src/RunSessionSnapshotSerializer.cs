/*
 * Turns a run's keyed values into a snapshot of per-key ES3 byte payloads and restores them.
 * Capture filters the values to run-transactional keys, sorts them ordinally, rejects duplicates
 * and unwanted types, and serializes each value under its own runtime type. Serialize and
 * Deserialize then convert the whole snapshot to and from bytes. DeserializeValue restores a
 * single entry by resolving its stored type name and calling ES3's generic Deserialize through
 * reflection. Every type check in Capture is repeated on the way back in, because at that point
 * the type comes from stored text rather than from a live object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DALROVO
{
    [Serializable]
    public sealed class RunSessionSnapshotEntry
    {
        public string LogicalKey;
        public SaveUtilities.SaveScope Scope;
        /// <summary>
        /// Holds the exact runtime type, not the declared one, so that DeserializeValue can close
        /// the generic Deserialize over the same type that produced Payload.
        /// </summary>
        public string AssemblyQualifiedTypeName;
        public byte[] Payload;
    }

    public readonly struct RunSessionValue
    {
        public RunSessionValue(string logicalKey, SaveUtilities.SaveScope scope, object value)
        {
            LogicalKey = logicalKey;
            Scope = scope;
            Value = value;
        }

        public string LogicalKey { get; }
        public SaveUtilities.SaveScope Scope { get; }
        public object Value { get; }
    }

    public static class RunSessionSnapshotSerializer
    {
        /// <summary>
        /// The static initializer resolves the open generic ES3.Serialize overload with two
        /// parameters once. If zero or several overloads match, Single throws and the class fails
        /// with a TypeInitializationException on first use.
        /// </summary>
        static readonly MethodInfo SerializeGeneric = typeof(ES3).GetMethods(
            BindingFlags.Static | BindingFlags.Public)
            .Single(method => method.Name == "Serialize" &&
                              method.IsGenericMethodDefinition &&
                              method.GetParameters().Length == 2);
        /// <summary>
        /// Matching on a byte[] first parameter separates this overload from other two-parameter
        /// Deserialize overloads.
        /// </summary>
        static readonly MethodInfo DeserializeGeneric = typeof(ES3).GetMethods(
            BindingFlags.Static | BindingFlags.Public)
            .Single(method => method.Name == "Deserialize" &&
                              method.IsGenericMethodDefinition &&
                              method.GetParameters().Length == 2 &&
                              method.GetParameters()[0].ParameterType == typeof(byte[]));

        public static RunSessionSnapshot Capture(
            string runId, long commitSequence, IEnumerable<RunSessionValue> values)
        {
            var snapshot = new RunSessionSnapshot
            {
                RunId = runId ?? string.Empty,
                CommitSequence = commitSequence
            };
            // A null sequence counts as empty. Values whose key and scope are not
            // run-transactional are dropped before the duplicate check, so only the surviving keys
            // must be unique.
            var orderedValues = (values ?? Array.Empty<RunSessionValue>())
                .Where(value => SaveKeyRegistry.IsRunTransactional(value.LogicalKey, value.Scope))
                .OrderBy(item => item.LogicalKey, StringComparer.Ordinal).ToArray();
            // Duplicates are checked before nulls are skipped, so two values with the same key
            // throw even when both are null.
            if (orderedValues.GroupBy(value => value.LogicalKey, StringComparer.Ordinal)
                .Any(group => group.Count() > 1))
                throw new InvalidOperationException(
                    "Run session capture contains duplicate logical keys.");
            foreach (RunSessionValue value in orderedValues)
            {
                // A null value produces no entry, so on restore that key is simply absent from the
                // snapshot.
                if (value.Value == null) continue;
                Type runtimeType = value.Value.GetType();
                if (typeof(UnityEngine.Object).IsAssignableFrom(runtimeType))
                    throw new InvalidOperationException(
                        $"Run session key '{value.LogicalKey}' contains a UnityEngine.Object.");
                if (!SaveKeyRegistry.IsExpectedValueType(value.LogicalKey, value.Scope, runtimeType))
                    throw new InvalidOperationException(
                        $"Run session key '{value.LogicalKey}' has unexpected type {runtimeType.FullName}.");
                snapshot.Entries.Add(new RunSessionSnapshotEntry
                {
                    LogicalKey = value.LogicalKey,
                    Scope = value.Scope,
                    AssemblyQualifiedTypeName = runtimeType.AssemblyQualifiedName,
                    Payload = SerializeRuntimeValue(value.Value, runtimeType)
                });
            }
            return snapshot;
        }

        public static byte[] Serialize(RunSessionSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            // Replaces the caller's list with a newly sorted one, so entries end up in the same
            // order however they were added. A null list becomes an empty one.
            snapshot.Entries = (snapshot.Entries ?? new List<RunSessionSnapshotEntry>())
                .OrderBy(entry => entry.LogicalKey, StringComparer.Ordinal).ToList();
            return ES3.Serialize(snapshot);
        }

        public static RunSessionSnapshot Deserialize(byte[] payload)
        {
            RunSessionSnapshot snapshot = ES3.Deserialize<RunSessionSnapshot>(payload);
            // Any schema version other than 1 is rejected rather than read partially.
            if (snapshot == null || snapshot.SchemaVersion != 1)
                throw new InvalidOperationException("Unsupported run Session snapshot.");
            // Ensures callers can enumerate Entries without a null check.
            snapshot.Entries ??= new List<RunSessionSnapshotEntry>();
            return snapshot;
        }

        public static object DeserializeValue(RunSessionSnapshotEntry entry)
        {
            if (entry == null || string.IsNullOrEmpty(entry.AssemblyQualifiedTypeName) ||
                entry.Payload == null)
                throw new InvalidOperationException("Session entry is incomplete.");
            // With throwOnError false, a type name that cannot be resolved yields null, and the
            // next check turns that into a descriptive error.
            Type runtimeType = Type.GetType(entry.AssemblyQualifiedTypeName, throwOnError: false);
            if (runtimeType == null)
                throw new InvalidOperationException(
                    $"Session value type is unavailable: {entry.AssemblyQualifiedTypeName}");
            if (typeof(UnityEngine.Object).IsAssignableFrom(runtimeType))
                throw new InvalidOperationException(
                    "UnityEngine.Object session values are not supported.");
            if (!SaveKeyRegistry.IsExpectedValueType(entry.LogicalKey, entry.Scope, runtimeType))
                throw new InvalidOperationException(
                    $"Session key '{entry.LogicalKey}' has unexpected type {runtimeType.FullName}.");
            MethodInfo deserialize = DeserializeGeneric.MakeGenericMethod(runtimeType);
            // The second argument is passed as null, matching the call in SerializeRuntimeValue.
            return deserialize.Invoke(null, new object[] { entry.Payload, null });
        }

        static byte[] SerializeRuntimeValue(object value, Type runtimeType)
        {
            MethodInfo serialize = SerializeGeneric.MakeGenericMethod(runtimeType);
            // Invoke boxes the generic call, so the result is cast back to the byte[] that
            // Serialize returns.
            return (byte[])serialize.Invoke(null, new object[] { value, null });
        }
    }
}
