namespace UiPath.Connected.Updater.Client;

/// <summary>
/// What a process that hosts the updater, or talks to it, says about itself.
/// </summary>
public interface IHostIdentity
{
    string LogFileName { get; }
    CoreHostType HostType { get; }
    string GetUpdaterVersion();
}

/// <summary>
/// The kind of process. The files name the same kinds several ways; each spelling is an alias of its kind.
/// </summary>
public enum CoreHostType
{
    /// <summary>A command-line client with no host of its own.</summary>
    NotDefined,

    /// <summary>The Windows command-line app.</summary>
    App,

    /// <summary>The per-machine host: the Windows service or the machine-wide macOS daemon.</summary>
    Service,
    CoreHostMachine = Service,
    UpdaterService = Service,
    Zeus = Service,

    /// <summary>The per-user host: the Windows user host or the per-user macOS daemon.</summary>
    UserHost,
    Studio = UserHost,
    Classic = UserHost,
}
