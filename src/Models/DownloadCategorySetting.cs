namespace DownloadManager.UI.Models;

public sealed class DownloadCategorySetting
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Extension tokens separated by spaces, commas or semicolons; a trailing "*" matches by
    /// prefix.
    /// </summary>
    public string FileTypes { get; set; } = string.Empty;
    public bool UseSitesOnly { get; set; }
    public string SitePatterns { get; set; } = string.Empty;
    public string DefaultFolder { get; set; } = string.Empty;
    public bool RememberLastSavePath { get; set; }
    public bool IsBuiltIn { get; set; }

    /// <summary>
    /// Every member is a string or a bool, so a shallow copy is already independent.
    /// </summary>
    public DownloadCategorySetting Clone() => (DownloadCategorySetting)MemberwiseClone();
}
