namespace AssetLibrary.Sources;

/// <summary>Error worded for the user.</summary>
public class UserMessageException(string message) : Exception(message);
