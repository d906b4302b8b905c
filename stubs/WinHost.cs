// Shared by the Windows host stand-ins in stubs/: the machine state that stands in for Windows
// itself, kept as plain text in the folder $WINHOST_DIR ("winhost" in the current directory when
// unset). Each state file holds one record a line, tab-separated name=value pairs; a line that
// starts with '#' is a comment.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static class WinHost
{
    public static string Dir
    {
        get
        {
            string dir = Environment.GetEnvironmentVariable("WINHOST_DIR");
            return String.IsNullOrEmpty(dir) ? Path.Combine(Directory.GetCurrentDirectory(), "winhost") : dir;
        }
    }

    public static string StatePath(string name)
    {
        return Path.Combine(Dir, name);
    }

    /// <summary>The DNS name of the joined domain, "" in a workgroup.</summary>
    public static string JoinedDomain
    {
        get
        {
            string file = StatePath("domain");
            return File.Exists(file) ? File.ReadAllText(file).Trim() : "";
        }
        set { File.WriteAllText(StatePath("domain"), value); }
    }

    public static void LogEvent(string format, params object[] args)
    {
        File.AppendAllText(StatePath("events.log"), String.Format(format, args) + "\n");
    }

    public static List<Dictionary<string, string>> ReadRecords(string file)
    {
        var records = new List<Dictionary<string, string>>();
        foreach (string line in File.ReadAllLines(file))
        {
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#", StringComparison.Ordinal))
                continue;
            var record = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in line.Split('\t'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0)
                    record[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1);
            }
            records.Add(record);
        }
        return records;
    }

    public static void WriteRecords(string file, IEnumerable<Dictionary<string, string>> records)
    {
        File.WriteAllLines(file, records.Select(r => String.Join("\t", r.Select(p => p.Key + "=" + p.Value))));
    }

    /// <summary>
    /// The domain that a server name belongs to: the domain's own name or a host under it. Null
    /// when no domain has a file in directory/, so the server cannot be reached.
    /// </summary>
    public static string DomainOfServer(string server)
    {
        string dir = StatePath("directory");
        if (String.IsNullOrEmpty(server) || !Directory.Exists(dir))
            return null;
        server = server.Trim().ToLowerInvariant();
        return Directory.GetFiles(dir).Select(Path.GetFileName)
            .Where(d => server == d.ToLowerInvariant() || server.EndsWith("." + d.ToLowerInvariant(), StringComparison.Ordinal))
            .OrderByDescending(d => d.Length).FirstOrDefault();
    }

    /// <summary>The users of a domain, or null when the domain is unreachable.</summary>
    public static List<Dictionary<string, string>> DomainUsers(string domain)
    {
        string file = StatePath(Path.Combine("directory", domain ?? ""));
        return domain != null && File.Exists(file) ? ReadRecords(file) : null;
    }

    /// <summary>
    /// True when the account ("user", "DOMAIN\user" or "user@domain") is a user of the domain
    /// with this password.
    /// </summary>
    public static bool CheckCredentials(string domain, string account, string password)
    {
        var users = DomainUsers(domain);
        if (users == null || account == null)
            return false;
        string name = account.Contains("\\") ? account.Substring(account.LastIndexOf('\\') + 1) : account.Split('@')[0];
        return users.Any(u => String.Equals(Value(u, "sAMAccountName"), name, StringComparison.OrdinalIgnoreCase)
            && Value(u, "password") == (password ?? ""));
    }

    public static string Value(Dictionary<string, string> record, string name)
    {
        string value;
        return record.TryGetValue(name, out value) ? value : null;
    }

    /// <summary>The local users and groups, each a record with type=user or type=group.</summary>
    public static List<Dictionary<string, string>> ReadAccounts()
    {
        string file = StatePath("accounts");
        return File.Exists(file) ? ReadRecords(file) : new List<Dictionary<string, string>>();
    }

    public static void WriteAccounts(List<Dictionary<string, string>> accounts)
    {
        WriteRecords(StatePath("accounts"), accounts);
    }

    /// <summary>The local account of that name; of that type unless type is null.</summary>
    public static Dictionary<string, string> FindAccount(List<Dictionary<string, string>> accounts, string name, string type)
    {
        return accounts.FirstOrDefault(a => String.Equals(Value(a, "name"), name, StringComparison.OrdinalIgnoreCase)
            && (type == null || String.Equals(Value(a, "type"), type, StringComparison.OrdinalIgnoreCase)));
    }
}
