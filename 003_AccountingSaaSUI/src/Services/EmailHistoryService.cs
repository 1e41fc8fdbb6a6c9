/*
 * Keeps up to ten recently used email addresses, newest first, in memory and in a JSON array file
 * under local application data. The constructor loads the file, and each change rewrites the whole
 * file. A missing or unreadable file yields an empty list, and write errors are ignored, so memory
 * can differ from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AccountingSaaS.UI.Services;

public class EmailHistoryService
{
    private readonly string _filePath;
    private List<string> _emails = new();

    public EmailHistoryService()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appDir = Path.Combine(localAppData, "AccountingSaaS.Paid.Desktop");
        Directory.CreateDirectory(appDir);
        _filePath = Path.Combine(appDir, "email_history.json");
        Load();
    }

    public List<string> GetEmails()
    {
        return _emails.ToList();
    }

    public void AddEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return;
        // Removing first moves a repeated address to the front instead of duplicating it; matching
        // is exact and case-sensitive.
        _emails.Remove(email);
        _emails.Insert(0, email);
        if (_emails.Count > 10)
        {
            _emails = _emails.Take(10).ToList();
        }
        Save();
    }

    public void RemoveEmail(string email)
    {
        _emails.Remove(email);
        Save();
    }

    private void Load()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                var json = File.ReadAllText(_filePath);
                _emails = JsonSerializer.Deserialize<List<string>>(json) ?? new();
            }
        }
        catch
        {
            _emails = new();
        }
    }

    private void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(_emails);
            File.WriteAllText(_filePath, json);
        }
        catch
        {
            // Ignore
        }
    }
}
