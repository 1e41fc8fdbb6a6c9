/*
 * Counts failed logins per lowercased email and locks an email for 15 minutes once five failures
 * fall within 30 minutes. The counts are kept in a JSON file under local app data so they survive
 * restarts. Callers check CheckLoginAllowed before an attempt, then report the outcome through
 * RecordFailedAttempt or RecordSuccessfulLogin. The two message methods turn the returned numbers
 * into Japanese text. Every read or change of the shared dictionary happens under one lock, and
 * new failures and removals are written to the file straight away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace AccountingSaaS.UI.Services
{
    public class LoginRateLimiterService
    {
        private const int MAX_ATTEMPTS = 5;
        private const int LOCKOUT_MINUTES = 15;
        private const int ATTEMPT_WINDOW_MINUTES = 30;
        
        private readonly string _dataFilePath;
        /// <summary>
        /// Keyed by lowercased email; loaded once in the constructor and changed only under _lock.
        /// </summary>
        private Dictionary<string, LoginAttemptInfo> _attemptTracker;
        private readonly object _lock = new object();

        /// <summary>
        /// LockedUntil is set only when failures reach MAX_ATTEMPTS; while it is set and in the
        /// future, the entry counts as locked whatever FailedAttempts holds.
        /// </summary>
        private class LoginAttemptInfo
        {
            public List<DateTime> FailedAttempts { get; set; } = new();
            public DateTime? LockedUntil { get; set; }
        }

        /// <summary>
        /// CreateDirectory does nothing if the folder exists; loading then drops expired lockouts
        /// and stale failures.
        /// </summary>
        public LoginRateLimiterService()
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var dataDir = Path.Combine(localAppData, "AccountingSaaS.Paid.Desktop");
            Directory.CreateDirectory(dataDir);
            _dataFilePath = Path.Combine(dataDir, "login_rate_limit.json");
            _attemptTracker = LoadData();
        }

        /// <summary>
        /// A null or empty email is always allowed with the full five attempts, and an unknown
        /// email likewise.
        /// </summary>
        public (bool allowed, int remainingSeconds, int attemptsRemaining) CheckLoginAllowed(string email)
        {
            if (string.IsNullOrEmpty(email)) return (true, 0, MAX_ATTEMPTS);

            var normalizedEmail = email.ToLowerInvariant();

            lock (_lock)
            {
                if (!_attemptTracker.TryGetValue(normalizedEmail, out var info))
                {
                    return (true, 0, MAX_ATTEMPTS);
                }

                if (info.LockedUntil.HasValue)
                {
                    // An expired lockout removes the whole entry, so the user starts again with
                    // five attempts instead of keeping the old failures.
                    if (DateTime.UtcNow >= info.LockedUntil.Value)
                    {
                        _attemptTracker.Remove(normalizedEmail);
                        SaveData();
                        return (true, 0, MAX_ATTEMPTS);
                    }

                    // Example: locked until 12:15:00 with the time now 12:10:30.7 gives 269.3
                    // seconds, which the cast truncates to 269.
                    var remaining = (int)(info.LockedUntil.Value - DateTime.UtcNow).TotalSeconds;
                    return (false, remaining, 0);
                }

                // This pruning changes only the in-memory list; it reaches the file at the next
                // SaveData.
                CleanupOldAttempts(info);

                // Example: three failures in the last 30 minutes leave 2; Math.Max keeps the
                // result from going below zero.
                var attemptsRemaining = MAX_ATTEMPTS - info.FailedAttempts.Count;
                return (true, 0, Math.Max(0, attemptsRemaining));
            }
        }

        /// <summary>
        /// LockedUntil is not consulted here, so a call on a locked email still adds a failure and,
        /// with the count at five or more, moves LockedUntil to 15 minutes from now.
        /// </summary>
        public (bool isLocked, int lockoutSeconds, int attemptsRemaining) RecordFailedAttempt(string email)
        {
            if (string.IsNullOrEmpty(email)) return (false, 0, MAX_ATTEMPTS);

            var normalizedEmail = email.ToLowerInvariant();

            lock (_lock)
            {
                if (!_attemptTracker.TryGetValue(normalizedEmail, out var info))
                {
                    info = new LoginAttemptInfo();
                    _attemptTracker[normalizedEmail] = info;
                }

                // Pruning before adding means only recent failures count: a failure at 10:00 and
                // another at 10:31 give a count of 1.
                CleanupOldAttempts(info);

                info.FailedAttempts.Add(DateTime.UtcNow);

                if (info.FailedAttempts.Count >= MAX_ATTEMPTS)
                {
                    // The lockout length is reported as 900 seconds, the full 15 minutes.
                    info.LockedUntil = DateTime.UtcNow.AddMinutes(LOCKOUT_MINUTES);
                    SaveData();
                    return (true, LOCKOUT_MINUTES * 60, 0);
                }

                SaveData();

                var attemptsRemaining = MAX_ATTEMPTS - info.FailedAttempts.Count;
                return (false, 0, attemptsRemaining);
            }
        }

        public void RecordSuccessfulLogin(string email)
        {
            if (string.IsNullOrEmpty(email)) return;

            var normalizedEmail = email.ToLowerInvariant();

            lock (_lock)
            {
                // Success clears failures and any lock in one step; the file is rewritten only if
                // an entry existed.
                if (_attemptTracker.Remove(normalizedEmail))
                {
                    SaveData();
                }
            }
        }

        public string GetLockoutMessage(int remainingSeconds)
        {
            if (remainingSeconds <= 0) return string.Empty;

            // Example: 125 seconds gives 2 minutes 5 seconds; under 60, only seconds are shown.
            if (remainingSeconds >= 60)
            {
                var minutes = remainingSeconds / 60;
                var seconds = remainingSeconds % 60;
                return $"ログインが一時的にロックされています。{minutes}分{seconds}秒後に再試行してください。";
            }
            
            return $"ログインが一時的にロックされています。{remainingSeconds}秒後に再試行してください。";
        }

        public string GetAttemptWarningMessage(int attemptsRemaining)
        {
            // Zero or less gives the limit-reached text, 1 or 2 a warning, and 3 or more an empty
            // string.
            if (attemptsRemaining <= 0)
            {
                return "ログイン試行回数の上限に達しました。";
            }
            
            if (attemptsRemaining <= 2)
            {
                return $"警告: あと{attemptsRemaining}回失敗するとアカウントがロックされます。";
            }
            
            return string.Empty;
        }

        /// <summary>
        /// Cuts off at 30 minutes before now and leaves LockedUntil untouched.
        /// </summary>
        private void CleanupOldAttempts(LoginAttemptInfo info)
        {
            var cutoff = DateTime.UtcNow.AddMinutes(-ATTEMPT_WINDOW_MINUTES);
            info.FailedAttempts.RemoveAll(dt => dt < cutoff);
        }

        /// <summary>
        /// A missing file, a null result or any read or parse exception gives an empty dictionary.
        /// Keys are gathered in toRemove first because removing from a dictionary inside its
        /// foreach throws.
        /// </summary>
        private Dictionary<string, LoginAttemptInfo> LoadData()
        {
            try
            {
                if (File.Exists(_dataFilePath))
                {
                    var json = File.ReadAllText(_dataFilePath);
                    var data = JsonSerializer.Deserialize<Dictionary<string, LoginAttemptInfo>>(json);
                    if (data != null)
                    {
                        var toRemove = new List<string>();
                        foreach (var kvp in data)
                        {
                            if (kvp.Value.LockedUntil.HasValue)
                            {
                                if (DateTime.UtcNow >= kvp.Value.LockedUntil.Value)
                                {
                                    toRemove.Add(kvp.Key);
                                    continue;
                                }
                            }
                            
                            CleanupOldAttempts(kvp.Value);
                            
                            // An entry with a lock still running is kept even with no failures
                            // left.
                            if (kvp.Value.FailedAttempts.Count == 0 && !kvp.Value.LockedUntil.HasValue)
                            {
                                toRemove.Add(kvp.Key);
                            }
                        }
                        
                        foreach (var key in toRemove)
                        {
                            data.Remove(key);
                        }
                        
                        return data;
                    }
                }
            }
            catch (Exception)
            {
            }

            return new Dictionary<string, LoginAttemptInfo>();
        }

        /// <summary>
        /// Rewrites the whole dictionary as compact JSON; if the write throws, the state stays in
        /// memory only.
        /// </summary>
        private void SaveData()
        {
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = false };
                var json = JsonSerializer.Serialize(_attemptTracker, options);
                File.WriteAllText(_dataFilePath, json);
            }
            catch (Exception)
            {
            }
        }
    }
}
