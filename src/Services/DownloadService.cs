using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using DownloadManager.UI.Models;
using DownloadManager.UI.ViewModels;

namespace DownloadManager.UI.Services;

public sealed record LicenseStatus(
    LicenseAccess Access,
    string Description,
    int TrialDaysLeft = 0,
    string CheckoutUrl = "");
public enum LicenseAccess { AllowedTrial, AllowedLicensed, Blocked }
