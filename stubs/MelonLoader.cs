// Stand-in for MelonLoader, the host that loads the mod: its base class, logger and preferences.
// Logs go to the console, as MelonLoader's console shows them.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MelonLoader;

// How the loader finds the mod's class in its assembly.
[AttributeUsage(AttributeTargets.Assembly)]
public class MelonInfoAttribute : Attribute
{
    public MelonInfoAttribute(Type type, string name, string version, string author) => (SystemType, Name) = (type, name);
    public Type SystemType { get; }
    public string Name { get; }
}

public class MelonLogger
{
    public class Instance
    {
        private readonly string _name;
        public Instance(string name) => _name = name;
        public void Msg(string txt) => Console.WriteLine($"[{_name}] {txt}");
        public void Warning(string txt) => Console.WriteLine($"[{_name}] [Warning] {txt}");
    }
}

public abstract class MelonMod
{
    public MelonLogger.Instance LoggerInstance { get; }
    protected MelonMod() => LoggerInstance = new(GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name);
    public virtual void OnInitializeMelon() { }
    public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
    public virtual void OnUpdate() { }
    public virtual void OnFixedUpdate() { }
}

public static class MelonPreferences
{
    private static readonly Dictionary<string, MelonPreferences_Category> Categories = new();

    public static MelonPreferences_Category CreateCategory(string identifier) =>
        Categories.TryGetValue(identifier, out var cat) ? cat : Categories[identifier] = new();

    // What the user changes in the preferences file after the mod made the entry.
    public static MelonPreferences_Entry<T> GetEntry<T>(string category, string identifier) =>
        (MelonPreferences_Entry<T>)Categories[category].Entries[identifier];
}

public class MelonPreferences_Category
{
    internal readonly Dictionary<string, object> Entries = new();

    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
        string description = null) => (MelonPreferences_Entry<T>)(Entries[identifier] = new MelonPreferences_Entry<T> { Value = default_value });
}

public class MelonPreferences_Entry<T>
{
    public T Value { get; set; }
}
