/*
 * Immutable record of a module's name, state and last error, set once through the constructor.
 */
namespace ValheimDynasty.Core
{
    internal sealed class ModuleStatus
    {
        public readonly string Name;
        public readonly ModuleState State;
        public readonly string LastError;
        public ModuleStatus(string name, ModuleState state, string lastError)
        { Name = name; State = state; LastError = lastError; }
    }

}
