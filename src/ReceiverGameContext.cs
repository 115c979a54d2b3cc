namespace LanmeFen.CryoRadio;

/// <summary>
/// The game that Steam started the receiver around, from the executable name of the launch
/// command. An unknown or absent game is called "the game".
/// </summary>
internal static class ReceiverGameContext
{
    private const string UnknownName = "the game";

    internal static bool IsKnown { get; private set; }
    internal static string DisplayName { get; private set; } = UnknownName;
    internal static string CloseName { get; private set; } = UnknownName;

    internal static void Initialise(string gameExecutable)
    {
        var name = GameNameFor(gameExecutable);
        IsKnown = name is not null;
        DisplayName = CloseName = name ?? UnknownName;
    }

    /// <summary>
    /// Steam passes a Windows path, so both separators end the folder part.
    /// </summary>
    internal static string? GameNameFor(string gameExecutable)
    {
        var name = Path.GetFileNameWithoutExtension(gameExecutable.Replace('\\', '/'));
        return name.ToLowerInvariant() switch
        {
            "projectzomboid64" or "projectzomboid" => "Project Zomboid",
            "dayz_x64" or "dayz" or "dayzlauncher" => "DayZ",
            _ => null
        };
    }
}
