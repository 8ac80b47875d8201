/*
 * Produces a local file name for a download, from the suggested name or the URL path. It falls
 * back to a hash-based name when the result is unusable and prefixes Windows reserved device
 * names.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DownloadManager.UI.Services;

public static class DownloadFileName
{
    public static string Resolve(string url, string? suggested = null)
    {
        var name = suggested;
        if (string.IsNullOrWhiteSpace(name))
        {
            // An unparsable URL yields an empty name, which then takes the hash fallback below.
            try { name = Path.GetFileName(new Uri(url).LocalPath); }
            catch { name = string.Empty; }
        }

        name = (name ?? string.Empty).Trim().TrimEnd('.');
        // Example: "report." trims to "report", which has no extension, so the result is
        // "download-" plus 12 lowercase hex chars of the URL's SHA-256, followed by ".bin".
        if (name.Length == 0 || name.Length > 120 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || string.IsNullOrWhiteSpace(Path.GetExtension(name)))
        {
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))).Substring(0, 12).ToLowerInvariant();
            return $"download-{hash}.bin";
        }

        // Only the part before the first dot is checked, so "con.txt" becomes "_con.txt" and
        // "COM1.log" becomes "_COM1.log", while "COM10.log" is left as is.
        var firstSegment = name.Split('.')[0].ToUpperInvariant();
        if (firstSegment is "CON" or "PRN" or "AUX" or "NUL" ||
            (firstSegment.Length == 4 && (firstSegment.StartsWith("COM") || firstSegment.StartsWith("LPT")) && firstSegment[3] is >= '1' and <= '9'))
        {
            name = "_" + name;
        }
        return name;
    }
}
