/*
 * Keeps this computer's settings as a dictionary from key name to a dictionary of named values. A
 * key name is the path joined with '/' plus the key. Initialize must run first: it sets the file
 * path and loads any existing file through BinaryFormatter with JalderiaSettingsBinder. Every read
 * and change locks the key dictionary. Each successful change rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

namespace Jalderia.Common
{
    /// <summary>
    /// The settings of this computer, kept in the file that the property "SettingsFile" names ("*computer*" in it stands for the local computer).
    /// </summary>
    public class JalderiaSettingsComponent : JalderiaComponent, IJalderiaSettings
    {
        private const char pathDelimiter = '/';

        private string file;
        private Dictionary<string, Dictionary<string, object>> keys = new Dictionary<string, Dictionary<string, object>>();

        public JalderiaSettingsComponent(IJalderiaComponentManager componentManager)
            : base(componentManager)
        {
        }

        public override JalderiaComponentFlag ComponentFlag
        {
            get { return JalderiaComponentFlag.Settings; }
        }

        protected override void Initialize(IDictionary<string, string> properties)
        {
            string computer;
            properties.TryGetValue("LocalComputer", out computer);
            // A missing "SettingsFile" throws KeyNotFoundException. A missing "LocalComputer"
            // leaves computer null, and Replace with null removes "*computer*". A rooted setting
            // replaces the base directory.
            file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, properties["SettingsFile"].Replace("*computer*", computer));
            if (File.Exists(file))
            {
                using (var stream = File.OpenRead(file))
                {
                    // The binder refuses any type outside its allowed set by throwing
                    // SerializationException, which ends Initialize. With no file, keys stays
                    // empty.
                    keys = (Dictionary<string, Dictionary<string, object>>)new BinaryFormatter { Binder = new JalderiaSettingsBinder() }.Deserialize(stream);
                }
            }
        }

        public bool KeyExists(string[] path, string key)
        {
            lock (keys)
            {
                return keys.ContainsKey(KeyName(path, key));
            }
        }

        public string[] EnumKeys(string[] path)
        {
            var prefix = KeyName(path, string.Empty);
            lock (keys)
            {
                // With path {"a","b"} the prefix is "a/b/". The name "a/b/x" yields "x", while
                // "a/b/c/y" is skipped because a '/' follows the prefix, so only direct keys are
                // listed.
                return keys.Keys.Where(name => name.StartsWith(prefix) && name.IndexOf(pathDelimiter, prefix.Length) < 0)
                    .Select(name => name.Substring(prefix.Length)).ToArray();
            }
        }

        public void DeleteKey(string[] path, string key)
        {
            lock (keys)
            {
                // The file is rewritten only when a key was actually removed.
                if (keys.Remove(KeyName(path, key)))
                {
                    Save();
                }
            }
        }

        public void SetKeyValue(string[] path, string key, string valueName, object value)
        {
            // a value that the file cannot keep and give back is refused before it is stored
            using (var buffer = new MemoryStream())
            {
                // If serializing or the binder's read-back throws here, the error is raised before
                // the lock, and neither the dictionary nor the file changes.
                new BinaryFormatter().Serialize(buffer, new[] { value });
                buffer.Position = 0;
                new BinaryFormatter { Binder = new JalderiaSettingsBinder() }.Deserialize(buffer);
            }

            lock (keys)
            {
                Dictionary<string, object> values;
                if (!keys.TryGetValue(KeyName(path, key), out values))
                {
                    // The first value under a key creates the key.
                    keys[KeyName(path, key)] = values = new Dictionary<string, object>();
                }

                values[valueName] = value;
                Save();
            }
        }

        public bool GetKeyValue(string[] path, string key, string valueName, out object value)
        {
            lock (keys)
            {
                Dictionary<string, object> values;
                value = null;
                // When the key or value name is missing, value stays null and false is returned.
                return keys.TryGetValue(KeyName(path, key), out values) && values.TryGetValue(valueName, out value);
            }
        }

        private static string KeyName(string[] path, string key)
        {
            // For example, path {"a","b"} and key "k" give "a/b/k", and an empty path gives "/k".
            return string.Join(pathDelimiter.ToString(), path) + pathDelimiter + key;
        }

        private void Save()
        {
            using (var stream = File.Create(file))
            {
                // Writing uses no binder; only reading checks types.
                new BinaryFormatter().Serialize(stream, keys);
            }
        }
    }
}
