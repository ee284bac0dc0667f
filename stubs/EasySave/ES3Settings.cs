// Stand-in for Easy Save 3 (ES3Settings): where a save file lives and how it is read. A relative
// path is under Application.persistentDataPath; the other fields are copied from a template.
using System.IO;

public class ES3Settings
{
    public static ES3Settings defaultSettings = new ES3Settings(true);

    public ES3.Location location = ES3.Location.File;
    public string path = "SaveFile.es3";
    public bool typeChecking = true;

    ES3Settings(bool isDefault) { }

    public ES3Settings() : this(null, (ES3Settings)null) { }

    public ES3Settings(string path) : this(path, (ES3Settings)null) { }

    public ES3Settings(string path, ES3.Location location) : this(path, (ES3Settings)null) { this.location = location; }

    public ES3Settings(string path, ES3Settings settings)
    {
        (settings ?? defaultSettings).CopyInto(this);
        if (path != null) this.path = path;
    }

    public string FullPath => Path.IsPathRooted(path) || location != ES3.Location.File && location != ES3.Location.Cache
        ? path : Path.Combine(UnityEngine.Application.persistentDataPath, path);

    public ES3Settings Clone() => (ES3Settings)MemberwiseClone();

    void CopyInto(ES3Settings other)
    {
        other.location = location;
        other.path = path;
        other.typeChecking = typeChecking;
    }
}
