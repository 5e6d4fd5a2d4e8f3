// Stand-in for MelonLoader: the mod base class, its logger and settings, and the loader's own part
// (MelonMod.Load), which finds a mod through its assembly's MelonInfo and drives it as the real
// loader does inside the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        internal readonly Type _type;
        internal readonly string _name;

        /// <summary>
        /// This stub drops the version and author arguments, whereas MelonLoader's attribute keeps
        /// them as part of the mod's info.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            _type = type;
            _name = name;
        }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; private set; }
        public HarmonyLib.Harmony HarmonyInstance { get; private set; }

        public virtual void OnInitializeMelon() { }

        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }

        public static MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            var mod = (MelonMod)Activator.CreateInstance(info._type);
            mod.LoggerInstance = new MelonLogger.Instance(info._name);
            mod.HarmonyInstance = new HarmonyLib.Harmony(info._name);
            mod.OnInitializeMelon();
            SceneManager.sceneLoaded += (scene, mode) => mod.OnSceneWasLoaded(scene.buildIndex, scene.name);
            return mod;
        }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;

            public Instance(string name) { _name = name; }

            public void Msg(string txt) { Console.WriteLine("[" + _name + "] " + txt); }

            public void Warning(string txt) { Console.WriteLine("[" + _name + "] [Warning] " + txt); }

            public void Error(string txt) { Console.WriteLine("[" + _name + "] [Error] " + txt); }
        }
    }

    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> _categories =
            new Dictionary<string, MelonPreferences_Category>();

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            if (!_categories.TryGetValue(identifier, out var category))
                _categories[identifier] = category = new MelonPreferences_Category(identifier);
            return category;
        }
    }

    public class MelonPreferences_Category
    {
        private readonly string _identifier;
        private readonly Dictionary<string, object> _entries = new Dictionary<string, object>();

        internal MelonPreferences_Category(string identifier) { _identifier = identifier; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string description)
        {
            if (_entries.TryGetValue(identifier, out var found)) return (MelonPreferences_Entry<T>)found;
            var entry = new MelonPreferences_Entry<T> { Value = default_value };
            // Unlike MelonLoader, which reads this file as TOML, this stub scans it line by line
            // for [section] headers and key = value pairs, converts each value with
            // Convert.ChangeType, and never writes the file.
            string file = Path.Combine("UserData", "MelonPreferences.cfg"), section = null;
            if (File.Exists(file))
                foreach (var line in File.ReadAllLines(file))
                {
                    var text = line.Trim();
                    var pair = text.Split('=', 2);
                    if (text.StartsWith("[")) section = text.Trim('[', ']');
                    else if (section == _identifier && pair.Length == 2 && pair[0].Trim() == identifier)
                        entry.Value = (T)Convert.ChangeType(pair[1].Trim().Trim('"'), typeof(T));
                }
            _entries[identifier] = entry;
            return entry;
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}
