/*
 * Two access levels, View and Bump, as an enum.
 */
namespace Plugin.AutoClosing.App.Models
{
    public enum KVSAccessLevel
    {
        View,
        Bump
    }
}
