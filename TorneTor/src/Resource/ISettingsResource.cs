/*
 * Declares a handler that receives the key of a changed setting.
 */
namespace TorneTor.Resource
{
    public delegate void SettingsChangeHandler(string key);
}
