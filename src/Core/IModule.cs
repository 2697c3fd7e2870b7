namespace ValheimDynasty.Core
{
    /// <summary>
    /// One system that ModuleHost initialises, ticks while enabled and shuts down.
    /// </summary>
    internal interface IModule
    {
        string Name { get; }
        bool Enabled { get; }
        void Init();
        void Tick(float dt);
        void OnDisabled();
        void Shutdown();
    }

    /// <summary>What ModuleHost last saw of a module.</summary>
    internal enum ModuleState { Disabled, Running, Faulted }

    /// <summary>The four seasons, 0 to 3 in calendar order.</summary>
    internal enum Season { Spring, Summer, Autumn, Winter }

    /// <summary>What this peer is in the session.</summary>
    internal enum NetRole { None, Client, DedicatedServer, SoloOrHost }
}
