namespace RalvaDor.Services;

/// <summary>Plain user-facing texts of the services.</summary>
public static class Strings
{
    public const string MaintenanceClassicSoon = "The classic servers are coming soon.";
    public const string MonExitShutdown = "The game window was closed; shutting the game down.";
    public const string MonGameAttached = "Game window found; watching the game.";
}
