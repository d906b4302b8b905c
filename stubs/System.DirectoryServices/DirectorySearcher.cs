// Stand-in for System.DirectoryServices searches against a domain controller (see
// DirectoryEntry.cs): the LDAP://server entry picks the domain file in $WINHOST_DIR/directory/,
// the bind account is checked, and the RFC 4515 filter is evaluated on the domain's users.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace System.DirectoryServices
{
    public enum SearchScope
    {
        Base = 0,
        OneLevel = 1,
        Subtree = 2
    }

    public class SearchResult
    {
        private readonly DirectoryEntry entry;

        internal SearchResult(DirectoryEntry entry)
        {
            this.entry = entry;
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return entry;
        }
    }

    public class DirectorySearcher
    {
        private readonly DirectoryEntry searchRoot;

        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            this.searchRoot = searchRoot;
            Filter = "(objectClass=*)";
        }

        public string Filter { get; set; }
        /// <summary>
        /// SearchScope and ServerTimeLimit are stored but never read: this stub always searches
        /// every user of the domain, and its SearchScope starts at Base, unlike
        /// System.DirectoryServices, where it defaults to Subtree.
        /// </summary>
        public SearchScope SearchScope { get; set; }
        public TimeSpan ServerTimeLimit { get; set; }

        /// <summary>
        /// The first user of the domain that the filter matches, or null. Throws as AD does when
        /// the server is unreachable or the bind account and password are refused.
        /// </summary>
        public SearchResult FindOne()
        {
            // Only the server part of the path is used; any distinguished name after it is
            // ignored, so the search is not rooted there as in System.DirectoryServices.
            string server = searchRoot.Path.Substring(searchRoot.Path.IndexOf("://", StringComparison.Ordinal) + 3).Split('/')[0];
            string domain = WinHost.DomainOfServer(server);
            if (domain == null)
                throw new COMException("The server is not operational.", unchecked((int)0x8007203A));
            if (!WinHost.CheckCredentials(domain, searchRoot.Username, searchRoot.Password))
                throw new DirectoryServicesCOMException("The user name or password is incorrect.", unchecked((int)0x8007052E));
            int position = 0;
            Func<Dictionary<string, string>, bool> filter = Parse(Filter, ref position);
            var user = WinHost.DomainUsers(domain).FirstOrDefault(filter);
            return user == null ? null : new SearchResult(new DirectoryEntry("LDAP://" + server, user));
        }

        /// <summary>One "(...)" filter: &amp;, |, ! or attribute=value; an extra pair of parentheses groups.</summary>
        private static Func<Dictionary<string, string>, bool> Parse(string filter, ref int position)
        {
            Expect(filter, ref position, '(');
            char op = filter[position];
            Func<Dictionary<string, string>, bool> result;
            if (op == '(')
            {
                result = Parse(filter, ref position);
            }
            else if (op == '&' || op == '|' || op == '!')
            {
                position++;
                var parts = new List<Func<Dictionary<string, string>, bool>>();
                while (filter[position] == '(')
                    parts.Add(Parse(filter, ref position));
                if (op == '&')
                    result = r => parts.All(p => p(r));
                else if (op == '|')
                    result = r => parts.Any(p => p(r));
                else
                    result = r => !parts[0](r);
            }
            else
            {
                // Each item is an exact, case-insensitive comparison or a bare "*" presence test;
                // unlike an LDAP server, there are no substring wildcards or >=, <= and ~=
                // matches, so "(cn=ab*)" compares "ab*" literally.
                int end = filter.IndexOf(')', position);
                string item = filter.Substring(position, end - position);
                position = end;
                int eq = item.IndexOf('=');
                if (eq <= 0)
                    throw new ArgumentException("The search filter is invalid.");
                string attribute = item.Substring(0, eq);
                string value = item.Substring(eq + 1);
                result = r => Matches(r, attribute, value);
            }
            Expect(filter, ref position, ')');
            return result;
        }

        private static void Expect(string filter, ref int position, char c)
        {
            if (position >= filter.Length || filter[position] != c)
                throw new ArgumentException("The search filter is invalid.");
            position++;
        }

        private static bool Matches(Dictionary<string, string> record, string attribute, string value)
        {
            string stored = WinHost.Value(record, attribute);
            if (stored == null || String.Equals(attribute, "password", StringComparison.OrdinalIgnoreCase))
                return false;
            if (value == "*")
                return true;
            byte[] wanted = Unescape(value);
            if (String.Equals(attribute, "objectSid", StringComparison.OrdinalIgnoreCase))
                return String.Equals(stored, Encoding.UTF8.GetString(wanted), StringComparison.OrdinalIgnoreCase)
                    || DirectoryEntry.SidBytes(stored).SequenceEqual(wanted);
            if (String.Equals(attribute, "objectGUID", StringComparison.OrdinalIgnoreCase))
                return new Guid(stored).ToByteArray().SequenceEqual(wanted);
            return String.Equals(stored, Encoding.UTF8.GetString(wanted), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The bytes of a filter value: "\XX" is one byte, other characters are UTF-8.</summary>
        private static byte[] Unescape(string value)
        {
            var bytes = new List<byte>();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 2 < value.Length)
                {
                    bytes.Add(Convert.ToByte(value.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                {
                    bytes.AddRange(Encoding.UTF8.GetBytes(value[i].ToString()));
                }
            }
            return bytes.ToArray();
        }
    }
}
