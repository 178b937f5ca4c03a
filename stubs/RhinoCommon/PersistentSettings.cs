// Stand-in for RhinoCommon's PersistentSettings: a plug-in's settings, kept in memory for the run.
namespace Rhino;

public class PersistentSettings
{
    readonly Dictionary<string, object> values = new();

    T Get<T>(string key, T defaultValue) => values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;

    public string GetString(string key, string defaultValue) => Get(key, defaultValue);
    public void SetString(string key, string value) => values[key] = value;
    public bool GetBool(string key, bool defaultValue) => Get(key, defaultValue);
    public void SetBool(string key, bool value) => values[key] = value;
    public int GetInteger(string key, int defaultValue) => Get(key, defaultValue);
    public void SetInteger(string key, int value) => values[key] = value;
}
