/*
 * Declares this module's Everest session data type, which adds no fields.
 */
namespace Celeste.Mod.Backflip;

public class BackflipModuleSession : EverestModuleSession {
    public BackflipModuleSession() { }
}
