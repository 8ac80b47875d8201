/*
 * Checks how DownloadFileName.Resolve picks a name: it keeps a usable name from the URL, puts an
 * underscore before reserved device names, drops trailing dots, and falls back to a hashed name
 * when the suggested name is blank, holds a slash or has no extension.
 */
using System.Security.Cryptography;
using System.Text;
using DownloadManager.UI.Services;

namespace DownloadManager.UI.Tests;

public sealed class DownloadFileNameTests
{
    [Fact]
    public void A_good_name_from_the_url_is_kept()
    {
        Assert.Equal("report.pdf", DownloadFileName.Resolve("https://files.example/docs/report.pdf"));
    }

    /// <summary>
    /// com1 and com0 differ only in the digit, and only com1 is changed.
    /// </summary>
    [Theory]
    [InlineData("nul.txt", "_nul.txt")]
    [InlineData("com1.log", "_com1.log")]
    [InlineData("com0.log", "com0.log")]
    public void Reserved_device_names_get_a_leading_underscore(string suggested, string expected)
    {
        Assert.Equal(expected, DownloadFileName.Resolve("https://files.example/x", suggested));
    }

    [Theory]
    [InlineData("")]
    [InlineData("a/b.txt")]
    [InlineData("readme")]
    public void A_blank_invalid_or_extensionless_name_gives_the_same_hashed_name_for_the_url(string suggested)
    {
        const string url = "https://files.example/download/";
        // The expected name is "download-", then the first 12 hex characters of the SHA-256 of the
        // UTF-8 URL, lowercased, then ".bin".
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..12].ToLowerInvariant();

        Assert.Equal($"download-{hash}.bin", DownloadFileName.Resolve(url, suggested));
    }

    [Fact]
    public void Trailing_dots_are_dropped()
    {
        Assert.Equal("file.zip", DownloadFileName.Resolve("https://files.example/x", "file.zip.."));
    }
}
