namespace Jalderia.Common
{
    /// <summary>
    /// Settings of a computer: keys are paths of names, each key holds named values (long, byte[], DateTime).
    /// </summary>
    public interface IJalderiaSettings
    {
        bool KeyExists(string[] path, string key);
        string[] EnumKeys(string[] path);
        void DeleteKey(string[] path, string key);
        void SetKeyValue(string[] path, string key, string valueName, object value);
        /// <summary>
        /// The result tells whether value was read; value is then one of the types listed above.
        /// </summary>
        bool GetKeyValue(string[] path, string key, string valueName, out object value);
    }
}
