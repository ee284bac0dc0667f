// Stand-in for Easy Save 3 (ES3Writer, ES3File, [ES3Serializable]): batched writes to one save
// file, and a save file held in memory.
using System;
using System.Collections.Generic;
using System.Text;
using ES3Internal;
using Newtonsoft.Json.Linq;

/// <summary>Collects writes and deletions; Save applies them all at once to the file's current keys.</summary>
public class ES3Writer : IDisposable
{
    readonly ES3Settings settings;
    readonly List<KeyValuePair<string, JObject>> changes = new List<KeyValuePair<string, JObject>>();

    ES3Writer(ES3Settings settings) { this.settings = settings ?? new ES3Settings(); }

    public static ES3Writer Create(ES3Settings settings) => new ES3Writer(settings);

    public void Write<T>(string key, T value) => changes.Add(new KeyValuePair<string, JObject>(key, ES3Files.Entry(typeof(T), value)));

    public void MarkKeyForDeletion(string key) => changes.Add(new KeyValuePair<string, JObject>(key, null));

    public void Save()
    {
        var doc = ES3Files.Read(settings) ?? new JObject();
        foreach (var change in changes)
            if (change.Value == null) doc.Remove(change.Key);
            else doc[change.Key] = change.Value;
        ES3Files.Write(settings, doc);
        changes.Clear();
    }

    /// <summary>Writes not saved are dropped, as ES3 drops its unsaved temporary file.</summary>
    public void Dispose() => changes.Clear();
}

/// <summary>A save file loaded into memory; changes stay in memory.</summary>
public class ES3File
{
    readonly JObject doc;

    public ES3File(ES3Settings settings) { doc = ES3Files.Read(settings ?? new ES3Settings()) ?? new JObject(); }

    public void DeleteKey(string key) => doc.Remove(key);

    public byte[] LoadRawBytes() => Encoding.UTF8.GetBytes(ES3Files.ToText(doc));
}

/// <summary>Marks a non-public field for ES3 to save.</summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class ES3Serializable : Attribute { }
