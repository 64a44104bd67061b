namespace ParseMyCloud.Models;

/// <summary>A cloud sync folder found on this machine, as the Cloud Folder dropdown lists it.</summary>
public record CloudFolder(string Provider, string Path);
