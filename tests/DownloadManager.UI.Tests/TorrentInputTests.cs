/*
 * Checks TorrentInput's rules: a magnet link in any letter case with leading spaces, or a quoted
 * path to an existing .torrent file, counts as a torrent; a .torrent path that does not exist does
 * not; only http and https, in any case, count as web URLs.
 */
using DownloadManager.UI.Services;

namespace DownloadManager.UI.Tests;

public sealed class TorrentInputTests
{
    [Fact]
    public void A_magnet_link_is_a_torrent()
    {
        Assert.True(TorrentInput.IsTorrent("  MAGNET:?xt=urn:btih:0123456789abcdef"));
    }

    [Fact]
    public void An_existing_torrent_file_is_a_torrent_even_when_quoted()
    {
        // A real file is needed because a missing path is not a torrent; the finally block removes
        // the folder even when the assertion fails.
        var folder = Directory.CreateTempSubdirectory("torrent-input-").FullName;
        try
        {
            var path = Path.Combine(folder, "image.torrent");
            File.WriteAllText(path, "d8:announce0:e");

            Assert.True(TorrentInput.IsTorrent($"\"{path}\""));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void A_torrent_path_that_does_not_exist_is_not_a_torrent()
    {
        // A new GUID as the file name makes sure the path does not exist.
        Assert.False(TorrentInput.IsTorrentFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".torrent")));
    }

    [Theory]
    [InlineData("http://files.example/a.zip", true)]
    [InlineData(" HTTPS://files.example/a.zip", true)]
    [InlineData("ftp://files.example/a.zip", false)]
    public void Only_http_and_https_are_web_urls(string value, bool expected)
    {
        Assert.Equal(expected, TorrentInput.IsHttpUrl(value));
        // None of these web or ftp URLs counts as a torrent.
        Assert.False(TorrentInput.IsTorrent(value));
    }
}
