namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// The source and timeline type names are the same string; registrations below key on one or the
/// other.
/// </summary>
public class ExchangeCalendarLoaderPluginConstants
{
    public const string SourceTypeName = "ManicTime/ExchangeCalendar";
    public const string TimelineTypeName = "ManicTime/ExchangeCalendar";

    /// <summary>
    /// Timeline property names of the legacy user and password sign-in.
    /// </summary>
    public const string User = "User";
    public const string PasswordEncrypted = "PasswordEncrypted";
}
