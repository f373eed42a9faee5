/*
 * Defines the data shapes behind licensing: the signed license payload, the locally stored license
 * and trial state, and the result that the license service returns to callers. The service fills
 * LicensePayload from a verified token's JSON, persists LicenseState in encrypted form between
 * runs, and builds a fresh LicenseCheckResult on every check.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace KsaRestaurantPos.Wpf.Services.License;

public class LicensePayload
{
    public int? V { get; set; }
    public string? CustomerId { get; set; }
    public string? ClientName { get; set; }
    public string? LicenseId { get; set; }
    public string? NodeId { get; set; }
    public string Mode { get; set; } = "restaurant";
    public string[] Addons { get; set; } = Array.Empty<string>();
    public string NodeRole { get; set; } = "host";
    public int? SeatCount { get; set; } = 1;
    /// <summary>
    /// Unix time in milliseconds; the service treats zero or a negative value as "never expires".
    /// </summary>
    public long ExpiresAt { get; set; }
    public long IssuedAt { get; set; }
    public string Status { get; set; } = "active";
    public string Type { get; set; } = "perpetual";
}

public class LicenseState
{
    public bool IsActivated { get; set; } = false;
    public string? LicenseToken { get; set; }
    public LicensePayload? Payload { get; set; }
    public DateTime? ActivatedAt { get; set; }
    public DateTime InstallDate { get; set; } = DateTime.UtcNow;
    public DateTime LastSeenDate { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Trial limits; the service raises values below 15 days or 1000 invoices back to those floors
    /// before using them.
    /// </summary>
    public int MaxDays { get; set; } = 15;
    public int MaxInvoices { get; set; } = 1000;
    public string TrialMode { get; set; } = "restaurant";
    public string? MachineId { get; set; }
    /// <summary>
    /// Invoice count already in the database when counting began; only invoices beyond it count
    /// toward the trial.
    /// </summary>
    public int InvoiceCountBaseline { get; set; } = 0;
    /// <summary>
    /// Highest trial invoice count ever seen; it only grows, so deleting invoices does not give
    /// back trial capacity.
    /// </summary>
    public int PeakInvoicesUsed { get; set; } = 0;
}

public class LicenseCheckResult
{
    public bool Valid { get; set; }
    public string Status { get; set; } = "trial";
    public string Reason { get; set; } = "TRIAL_ACTIVE";
    public bool Trial { get; set; }
    public int DaysLeft { get; set; } = 15;
    public int InvoicesLeft { get; set; } = 1000;
    public int MaxInvoices { get; set; } = 1000;
    public int MaxDays { get; set; } = 15;
    public int InvoicesUsed { get; set; }
    public string MachineId { get; set; } = "";
    public string KeyFingerprint { get; set; } = "ZALREVO-KSA-2026-DPAPI";
    public string Message { get; set; } = "";
    public string ActiveMode { get; set; } = "restaurant";
    public string ModeLabel { get; set; } = "Restaurant POS";
    /// <summary>
    /// Replaced by the service with anonymous objects holding mode flags, navigation keys and
    /// payload details.
    /// </summary>
    public object Features { get; set; } = new object();
    public object Payload { get; set; } = new object();
}
