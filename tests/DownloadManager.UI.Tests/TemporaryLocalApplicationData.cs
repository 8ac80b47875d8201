namespace DownloadManager.UI.Tests;

/// <summary>
/// Tests that make the services write state share this collection, so they never swap
/// XDG_DATA_HOME under each other.
/// </summary>
[CollectionDefinition(Name)]
public sealed class LocalApplicationDataCollection
{
    public const string Name = "LocalApplicationData";
}

/// <summary>
/// Points LocalApplicationData, which is XDG_DATA_HOME on Linux, at a fresh folder that exists,
/// and puts the old value back afterwards.
/// </summary>
public sealed class TemporaryLocalApplicationData : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public TemporaryLocalApplicationData()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
    }

    public string Folder { get; } = Directory.CreateTempSubdirectory("download-manager-tests-").FullName;

    /// <summary>
    /// The folder under LocalApplicationData where the services keep their files.
    /// </summary>
    public string StateFolder => Path.Combine(Folder, "DownloadManagerV2");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        Directory.Delete(Folder, recursive: true);
    }
}
