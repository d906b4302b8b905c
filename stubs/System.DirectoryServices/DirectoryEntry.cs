// Stand-in for System.DirectoryServices on a machine without Windows or a domain controller:
// only the members the program calls. WinNT:// paths are the local account database, the
// "accounts" file in $WINHOST_DIR; LDAP:// paths are the domains, one file each in
// "directory/" (see WinHost.cs), searched by DirectorySearcher.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace System.DirectoryServices
{
    public class DirectoryServicesCOMException : COMException
    {
        public DirectoryServicesCOMException(string message, int errorCode) : base(message, errorCode) { }
    }

    public class PropertyValueCollection : IEnumerable
    {
        private readonly List<object> values = new List<object>();

        /// <summary>Null when empty, the value itself when single, else all values.</summary>
        public object Value
        {
            get { return values.Count == 0 ? null : values.Count == 1 ? values[0] : values.ToArray(); }
        }

        public object this[int index]
        {
            get { return values[index]; }
        }

        public int Add(object value)
        {
            values.Add(value);
            return values.Count - 1;
        }

        public IEnumerator GetEnumerator()
        {
            return values.GetEnumerator();
        }
    }

    public class PropertyCollection
    {
        private readonly Dictionary<string, PropertyValueCollection> properties = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                PropertyValueCollection values;
                if (!properties.TryGetValue(propertyName, out values))
                    properties[propertyName] = values = new PropertyValueCollection();
                return values;
            }
        }
    }

    public class DirectoryEntry : System.ComponentModel.Component
    {
        internal const int NotFound = unchecked((int)0x800708AD);
        private readonly PropertyCollection properties = new PropertyCollection();
        internal readonly string name;
        private readonly string schemaClass;

        public DirectoryEntry(string path) : this(path, null, null)
        {
        }

        public DirectoryEntry(string path, string username, string password)
        {
            // Username and Password are kept but never checked here, while the real DirectoryEntry
            // uses them to authenticate when it binds.
            Path = path;
            Username = username;
            Password = password;
            if (path.StartsWith("WinNT://", StringComparison.OrdinalIgnoreCase))
            {
                // WinNT://MACHINE,computer  WinNT://MACHINE/name,user  WinNT://name,user
                string[] parts = path.Substring(8).Split(',');
                string[] segments = parts[0].Split('/');
                name = segments[segments.Length - 1];
                schemaClass = parts.Length > 1 ? parts[1].Trim() : null;
                // This throws at construction for another machine's WinNT path, whereas the real
                // DirectoryEntry binds lazily and fails on first use instead.
                if (segments.Length > 1 && !String.Equals(segments[0], Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    throw new COMException("The network path was not found.", unchecked((int)0x80070035));
            }
        }

        /// <summary>An entry that a search found on a domain, with its attributes as AD gives them.</summary>
        internal DirectoryEntry(string path, Dictionary<string, string> record) : this(path)
        {
            foreach (var attribute in record.Where(a => !String.Equals(a.Key, "password", StringComparison.OrdinalIgnoreCase)))
            {
                object value = attribute.Value;
                if (String.Equals(attribute.Key, "objectSid", StringComparison.OrdinalIgnoreCase))
                    value = SidBytes(attribute.Value);
                else if (String.Equals(attribute.Key, "objectGUID", StringComparison.OrdinalIgnoreCase))
                    value = new Guid(attribute.Value).ToByteArray();
                properties[attribute.Key].Add(value);
            }
        }

        internal static byte[] SidBytes(string sid)
        {
            SecurityIdentifier identifier = new SecurityIdentifier(sid);
            byte[] binary = new byte[identifier.BinaryLength];
            identifier.GetBinaryForm(binary, 0);
            return binary;
        }

        public string Path { get; private set; }
        internal string Username { get; private set; }
        internal string Password { get; private set; }

        /// <summary>Binds a WinNT user or group entry: throws as Windows does when it is missing.</summary>
        internal Dictionary<string, string> Bind()
        {
            var account = WinHost.FindAccount(WinHost.ReadAccounts(), name, schemaClass);
            if (account == null)
                throw new COMException(String.Format("The {0} name could not be found.", schemaClass ?? "user"), NotFound);
            return account;
        }

        public string Name
        {
            get
            {
                if (schemaClass == "computer")
                    return name;
                return WinHost.Value(Bind(), "name");
            }
        }

        public string SchemaClassName
        {
            get { return schemaClass == "computer" ? schemaClass : WinHost.Value(Bind(), "type"); }
        }

        public PropertyCollection Properties
        {
            get { return properties; }
        }

        public DirectoryEntries Children
        {
            get { return new DirectoryEntries(this); }
        }

        /// <summary>"Add" on a group adds the member given by its WinNT path, at once.</summary>
        public object Invoke(string methodName, params object[] args)
        {
            // Only "Add" on a group is supported here; the real Invoke calls any method the ADSI
            // object exposes.
            if (methodName != "Add" || schemaClass != "group")
                throw new COMException("Unknown name.", unchecked((int)0x80020006));
            var accounts = WinHost.ReadAccounts();
            var group = WinHost.FindAccount(accounts, name, "group");
            if (group == null)
                throw new COMException("The group name could not be found.", unchecked((int)0x800708AC));
            string member = WinHost.Value(new DirectoryEntry((string)args[0]).Bind(), "name");
            var members = (WinHost.Value(group, "members") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (members.Any(m => String.Equals(m, member, StringComparison.OrdinalIgnoreCase)))
                throw new COMException("The specified account name is already a member of the group.", unchecked((int)0x80070562));
            members.Add(member);
            group["members"] = String.Join(",", members);
            WinHost.WriteAccounts(accounts);
            WinHost.LogEvent("group {0} member added {1}", name, member);
            return null;
        }

        /// <summary>
        /// Empty here, so changes made through Properties are never saved, unlike the real
        /// CommitChanges, which writes them to the directory.
        /// </summary>
        public void CommitChanges()
        {
        }

        public void Close()
        {
        }
    }

    /// <summary>The users and groups of the local machine (a WinNT computer entry).</summary>
    public class DirectoryEntries
    {
        private readonly DirectoryEntry parent;

        internal DirectoryEntries(DirectoryEntry parent)
        {
            this.parent = parent;
        }

        public DirectoryEntry Find(string name, string schemaClassName)
        {
            DirectoryEntry entry = new DirectoryEntry("WinNT://" + Environment.MachineName + "/" + name + "," + schemaClassName);
            entry.Bind();
            return entry;
        }

        /// <summary>Deletes the account and takes it out of every group.</summary>
        public void Remove(DirectoryEntry entry)
        {
            var accounts = WinHost.ReadAccounts();
            var account = WinHost.FindAccount(accounts, entry.name, null);
            if (account == null)
                throw new COMException("The user name could not be found.", DirectoryEntry.NotFound);
            accounts.Remove(account);
            foreach (var group in accounts.Where(a => WinHost.Value(a, "type") == "group"))
            {
                group["members"] = String.Join(",", (WinHost.Value(group, "members") ?? "").Split(',')
                    .Where(m => m.Length > 0 && !String.Equals(m, entry.name, StringComparison.OrdinalIgnoreCase)));
            }
            WinHost.WriteAccounts(accounts);
            WinHost.LogEvent("account deleted {0}", entry.name);
        }
    }
}
