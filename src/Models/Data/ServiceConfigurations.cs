namespace DicomEditor.Models.Data;

/// <summary>
/// Holds app-wide settings; the update address is rebuilt from AppName on each read.
/// </summary>
public static class ServiceConfigurations
{
    public static string UpdateServerAddress => $"https://update.example/{AppName}";

    public static string AppName = "";
}
