// Stand-in for MelonLoader, the mod loader: only the members the mod and its host call. Preferences
// are kept for real as TOML in UserData/MelonPreferences.cfg under the working directory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnApplicationQuit() { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public readonly Type SystemType;

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
        }
    }

    public static class MelonPreferences
    {
        internal static readonly string FilePath = Path.Combine("UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            return new MelonPreferences_Category(identifier);
        }

        internal static TomlDocument Load()
        {
            return File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();
        }
    }

    public class MelonPreferences_Category
    {
        private readonly string _id;
        private readonly TomlTable _saved;
        private readonly Dictionary<string, Func<TomlValue>> _entries = new Dictionary<string, Func<TomlValue>>();

        internal MelonPreferences_Category(string id)
        {
            _id = id;
            _saved = MelonPreferences.Load().TryGetValue(id, out TomlValue t) && t is TomlTable table ? table : new TomlTable();
        }

        // The value saved in the file wins over the default.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue, string displayName)
        {
            var entry = new MelonPreferences_Entry<T>();
            entry.Value = _saved.TryGetValue(identifier, out TomlValue v) ? TomletMain.To<T>(v) : defaultValue;
            // A float is written as it reads (1.4, not 1.399999976158142).
            _entries[identifier] = () => entry.Value is float f ? TomletMain.ValueFrom((double)(decimal)f) : TomletMain.ValueFrom(entry.Value);
            return entry;
        }

        // Writes this category's entries back, keeping the file's other categories.
        public void SaveToFile(bool printMessage = true)
        {
            TomlDocument doc = MelonPreferences.Load();
            var table = new TomlTable();
            foreach (KeyValuePair<string, Func<TomlValue>> e in _entries) table.PutValue(e.Key, e.Value());
            doc.PutValue(_id, table);
            Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.FilePath));
            File.WriteAllText(MelonPreferences.FilePath, doc.SerializedValue);
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }

    public static class MelonCoroutines
    {
        private static readonly List<IEnumerator> Running = new List<IEnumerator>();

        public static object Start(IEnumerator routine)
        {
            Running.Add(routine);
            return routine;
        }

        // The host calls this once a frame; each running coroutine moves to its next yield.
        public static void Step()
        {
            foreach (IEnumerator r in Running.ToArray())
            {
                if (!r.MoveNext()) Running.Remove(r);
            }
        }
    }
}
