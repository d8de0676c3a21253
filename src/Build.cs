namespace AssetLibrary;

/// <summary>Names fixed at build time.</summary>
internal static class Build
{
    /// <summary>Command verb prefix. "" = none.</summary>
    public const string CommandPrefix = "";
    /// <summary>Panel type GUID (Guid.ToString("D")).</summary>
    public const string PanelGuid = "3e8b5d17-9a2c-4f61-b7d4-0c6e2a9f8b35";
}
