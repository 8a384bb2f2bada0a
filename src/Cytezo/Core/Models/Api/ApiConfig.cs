/*
 * Holds the client's connection, credential, license, sync, window, locale, retry and trial
 * settings as plain mutable properties. Status flags are computed from them on each read, so they
 * always reflect the current field values. The portal URL comes from the environment, and the API
 * URL is built from it. HasProAccess combines the subscription check with the trial check, and
 * both of those compare against DateTime.UtcNow.
 */
using System;
using System.Collections.Generic;

namespace CyteZo.Core.Models.Api
{
    public class ApiConfig
    {
        // Point the client at another portal by setting CYTEZO_PORTAL_URL (an HTTP base URL).
        // Unset or whitespace → the default portal; any other value is trimmed before use.
        public string BaseUrl => string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("CYTEZO_PORTAL_URL"))
            ? "https://portal.example"
            : Environment.GetEnvironmentVariable("CYTEZO_PORTAL_URL")!.Trim();
        public string ApiVersion { get; set; } = "v1";
        /// <summary>
        /// A trailing slash on the base is removed first, so a base of "X/" with ApiVersion "v1"
        /// gives "X/api/v1" and not "X//api/v1".
        /// </summary>
        public string ApiUrl => $"{BaseUrl.TrimEnd('/')}/api/{ApiVersion}";

        public string? Email { get; set; }
        public string? Password { get; set; }
        public string? BearerToken { get; set; }
        public string? RegistrationKey { get; set; }
        public string? ApiKey { get; set; }
        public int? InstanceId { get; set; }

        public string? LicenseSeal { get; set; }
        public DateTime? ActivationChangedAtUtc { get; set; }

        public bool IsProEnabled { get; set; }
        public string SubscriptionStatus { get; set; } = "none";
        public DateTime? SubscriptionExpiresAt { get; set; }

        /// <summary>
        /// Only checks that a token is present; its validity or expiry is not examined here.
        /// </summary>
        public bool IsAuthenticated => !string.IsNullOrEmpty(BearerToken);
        /// <summary>
        /// Registration needs both an id and a non-empty key; either one alone counts as
        /// unregistered.
        /// </summary>
        public bool IsInstanceRegistered => InstanceId.HasValue && !string.IsNullOrEmpty(ApiKey);
        /// <summary>
        /// The status must equal "active" exactly (ordinal, case-sensitive). A null expiry means no
        /// end date. The expiry is compared with DateTime.UtcNow, so it must hold a UTC time.
        /// </summary>
        public bool HasActiveSubscription => SubscriptionStatus == "active" &&
            (!SubscriptionExpiresAt.HasValue || SubscriptionExpiresAt.Value > DateTime.UtcNow);

        public bool AutoSyncEnabled { get; set; } = true;
        public int SyncIntervalMinutes { get; set; } = 60;
        public DateTime? LastSyncTime { get; set; }

        public List<ReportedVolume> LastReported { get; set; } = new List<ReportedVolume>();

        public long ChangeFreeBytesThreshold { get; set; } = 1024L * 1024L * 1024L; // 1 GiB
        public decimal ChangePercentThreshold { get; set; } = 0.5m;                 // 0.5 %
        public int MaxReportGapHours { get; set; } = 24;

        public int? WindowWidth { get; set; }
        public int? WindowHeight { get; set; }
        public int? WindowLeft { get; set; }
        public int? WindowTop { get; set; }

        public string Locale { get; set; } = "de";

        public int TimeoutSeconds { get; set; } = 30;
        public int MaxRetryCount { get; set; } = 3;
        public int RetryDelaySeconds { get; set; } = 2;

        public List<string> MonitoredVolumes { get; set; } = new List<string>();

        // Trial Mode Configuration
        public bool IsTrialMode { get; set; } = false;
        public DateTime? TrialStartDate { get; set; }
        public int TrialDurationDays { get; set; } = 14;

        // Check if trial period is active (within TrialDurationDays from trial start date)
        public bool IsTrialActive
        {
            get
            {
                // Trial status needs both the mode flag and a start date; either one missing means
                // no trial.
                if (!IsTrialMode || !TrialStartDate.HasValue)
                    return false;

                // Example: a start at 00:00 on day 1 with 14 days gives an end at 00:00 on day 15,
                // and the trial is active only strictly before that instant.
                DateTime trialEndDate = TrialStartDate.Value.AddDays(TrialDurationDays);
                return DateTime.UtcNow < trialEndDate;
            }
        }

        // Get remaining trial days
        public int TrialDaysRemaining
        {
            get
            {
                if (!IsTrialMode || !TrialStartDate.HasValue)
                    return 0;

                DateTime trialEndDate = TrialStartDate.Value.AddDays(TrialDurationDays);
                TimeSpan remaining = trialEndDate - DateTime.UtcNow;
                // TimeSpan.Days truncates, so 13.9 days left gives 13 and the last partial day
                // gives 0 while IsTrialActive is still true. A past end date gives a negative
                // value, which is clamped to 0.
                return Math.Max(0, remaining.Days);
            }
        }

        // Check if user has Pro access (either active subscription OR active trial)
        public bool HasProAccess => HasActiveSubscription || IsTrialActive;
    }
}
