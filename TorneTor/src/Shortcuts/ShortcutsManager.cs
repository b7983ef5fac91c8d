/*
 * Declares the two argument-free operations a shortcut handler implements: creating and deleting.
 */
namespace TorneTor.Shortcuts {
    public interface ShortcutsManager {
        void CreateShortcut();
        void DeleteShortcut();
    }
}
