namespace Torsario.Launcher.Services;

/// <summary>Hero 2008 açılışı için hazırlanan bilet: oyun ortam değişkenlerine yazılır.</summary>
public sealed record LaunchTicket(string? Ticket, string DllPath, string? GameUser, string? GameLoginToken);

/// <summary>Sunucu bakımda olduğu için oyun bileti reddedildi.</summary>
public sealed class MaintenanceRefusedException : Exception
{
    /// <summary>
    /// The given text becomes Exception.Message unchanged.
    /// </summary>
    public MaintenanceRefusedException(string message) : base(message) { }
}
