/*
 * A key-value settings store: SetValue accepts any IConvertible, and GetValue returns a string.
 */
using System;

namespace TorneTor.Persistence.Settings
{
    public interface SettingsPersistence
    {
        void SetValue(string key, IConvertible value);

        string GetValue(string key);
    }
}
