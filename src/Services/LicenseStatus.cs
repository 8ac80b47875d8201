/*
 * Licensing outcome: an access level and a description, with the remaining trial days and checkout
 * URL defaulting to zero and empty.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using DownloadManager.UI.Models;

namespace DownloadManager.UI.Services;

public sealed record LicenseStatus(
    LicenseAccess Access,
    string Description,
    int TrialDaysLeft = 0,
    string CheckoutUrl = "");
public enum LicenseAccess { NotEnforced, Trial, Licensed, Blocked }
