// Stand-in for Easy Save 3 (ES3): saving and loading keyed values in JSON save files.
using System;
using System.IO;
using System.Linq;
using System.Text;
using ES3Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public static class ES3
{
    /// <summary>
    /// In this stub every location is stored through ES3Files as a file on disk, whereas in Easy
    /// Save, PlayerPrefs keeps the data in Unity's PlayerPrefs and Cache holds it in memory until
    /// it is stored to a file.
    /// </summary>
    public enum Location { File, PlayerPrefs, InternalMS, Resources, Cache }

    public static void Save<T>(string key, T value, ES3Settings settings)
    {
        settings ??= new ES3Settings();
        var doc = ES3Files.Read(settings) ?? new JObject();
        doc[key] = ES3Files.Entry(typeof(T), value);
        ES3Files.Write(settings, doc);
    }

    /// <summary>Throws FileNotFoundException without a file and KeyNotFoundException without the key.</summary>
    public static T Load<T>(string key, ES3Settings settings)
    {
        settings ??= new ES3Settings();
        var doc = ES3Files.Read(settings) ?? throw new FileNotFoundException("File \"" + settings.FullPath + "\" could not be found.");
        return ES3Files.Value<T>(doc, key, settings);
    }

    /// <summary>The default value when the file or the key is missing.</summary>
    public static T Load<T>(string key, T defaultValue, ES3Settings settings)
    {
        settings ??= new ES3Settings();
        var doc = ES3Files.Read(settings);
        return doc == null || doc[key] == null ? defaultValue : ES3Files.Value<T>(doc, key, settings);
    }

    public static bool KeyExists(string key, ES3Settings settings)
        => ES3Files.Read(settings ?? new ES3Settings())?[key] != null;

    public static bool FileExists(string filePath) => ES3Files.Exists(new ES3Settings(filePath));
    public static bool FileExists(ES3Settings settings) => ES3Files.Exists(settings ?? new ES3Settings());

    /// <summary>The keys of the file; none when there is no file.</summary>
    public static string[] GetKeys(ES3Settings settings)
        => ES3Files.Read(settings ?? new ES3Settings())?.Properties().Select(p => p.Name).ToArray() ?? Array.Empty<string>();

    public static void DeleteKey(string key, ES3Settings settings)
    {
        settings ??= new ES3Settings();
        var doc = ES3Files.Read(settings);
        if (doc != null && doc.Remove(key)) ES3Files.Write(settings, doc);
    }

    public static void CopyFile(string oldFilePath, string newFilePath)
    {
        var from = new ES3Settings(oldFilePath);
        var text = ES3Files.ReadText(from) ?? throw new FileNotFoundException("File \"" + from.FullPath + "\" could not be found.");
        ES3Files.WriteText(new ES3Settings(newFilePath), text);
    }

    public static void SaveRaw(string str, ES3Settings settings) => ES3Files.WriteText(settings ?? new ES3Settings(), str ?? "");

    /// <summary>The file's text; empty when there is no file.</summary>
    public static string LoadRawString(ES3Settings settings) => ES3Files.ReadText(settings ?? new ES3Settings()) ?? "";

    /// <summary>
    /// The settings argument is ignored here, as it is by Deserialize and DeserializeInto, whereas
    /// Easy Save applies it when serializing.
    /// </summary>
    public static byte[] Serialize<T>(T value, ES3Settings settings = null)
    {
        var text = new StringWriter();
        ES3Serializer.Json.Serialize(text, value, typeof(T));
        return Encoding.UTF8.GetBytes(text.ToString());
    }

    public static T Deserialize<T>(byte[] bytes, ES3Settings settings = null)
    {
        using var reader = new JsonTextReader(new StreamReader(new MemoryStream(bytes), Encoding.UTF8));
        return ES3Serializer.Json.Deserialize<T>(reader);
    }

    /// <summary>Overwrites the serialized members of obj with those in bytes.</summary>
    public static void DeserializeInto<T>(byte[] bytes, T obj, ES3Settings settings = null) where T : class
    {
        using var reader = new JsonTextReader(new StreamReader(new MemoryStream(bytes), Encoding.UTF8));
        ES3Serializer.Json.Populate(reader, obj);
    }
}
