// Stand-in for the Windows WMI service behind System.Management, for a machine without Windows.
// Only the members the program calls, and only Win32_ComputerSystem (Name, Domain, PartOfDomain,
// Workgroup, JoinDomainOrWorkgroup) and Win32_OperatingSystem (Caption), read from and written to
// the host state in $WINHOST_DIR (see WinHost.cs): "domain", "os", "directory/<domain>".
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class InvokeMethodOptions
    {
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; set; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly Dictionary<string, PropertyData> properties = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        internal void Add(string name, object value)
        {
            properties[name] = new PropertyData(name, value);
        }

        public PropertyData this[string propertyName]
        {
            get
            {
                PropertyData data;
                if (!properties.TryGetValue(propertyName, out data))
                    throw new ManagementException("Not found");
                return data;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return properties.Values.GetEnumerator();
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        private readonly PropertyDataCollection properties = new PropertyDataCollection();

        public PropertyDataCollection Properties
        {
            get { return properties; }
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName].Value; }
            set { properties[propertyName].Value = value; }
        }

        public virtual void Dispose()
        {
        }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        /// <summary>The class name of a path such as "Win32_ComputerSystem.Name='PC01'".</summary>
        internal string ClassName
        {
            get
            {
                string path = Path.Substring(Path.IndexOf(':') + 1);
                int dot = path.IndexOf('.');
                return dot < 0 ? path : path.Substring(0, dot);
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        protected readonly string className;

        public ManagementObject(string path) : this(new ManagementPath(path))
        {
        }

        public ManagementObject(ManagementPath path)
        {
            className = path.ClassName;
            // The properties are read from the host state while the object is built, so an unknown
            // class or a missing os file throws here, whereas System.Management binds lazily and
            // throws on first use.
            if (String.Equals(className, "Win32_ComputerSystem", StringComparison.OrdinalIgnoreCase))
            {
                string domain = WinHost.JoinedDomain;
                Properties.Add("Name", Environment.MachineName.ToUpperInvariant());
                // Domain falls back to "WORKGROUP" and Workgroup is always "WORKGROUP" here, even
                // after InvokeMethod joins a workgroup of another name, unlike WMI, which reports
                // the name that was joined.
                Properties.Add("Domain", domain.Length > 0 ? domain : "WORKGROUP");
                Properties.Add("PartOfDomain", domain.Length > 0);
                Properties.Add("Workgroup", domain.Length > 0 ? null : "WORKGROUP");
            }
            else if (String.Equals(className, "Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase))
            {
                string os = WinHost.StatePath("os");
                if (!File.Exists(os))
                    throw new ManagementException("Provider load failure");
                Properties.Add("Caption", File.ReadAllText(os).Trim());
            }
            else
            {
                throw new ManagementException("Invalid class");
            }
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            if (methodName != "JoinDomainOrWorkgroup")
                throw new ManagementException("Method not found");
            ManagementBaseObject parameters = new ManagementBaseObject();
            foreach (string name in new[] { "Name", "Password", "UserName", "AccountOU", "FJoinOptions" })
                parameters.Properties.Add(name, null);
            return parameters;
        }

        /// <summary>
        /// JoinDomainOrWorkgroup: with NETSETUP_JOIN_DOMAIN (1) in FJoinOptions it joins the
        /// domain when it has a file in directory/ (else 1355) and the account and password are
        /// one of its users (else 1326); without it, it joins the named workgroup.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            GetMethodParameters(methodName);
            string name = (string)inParameters["Name"];
            uint code = 0;
            // Only the lowest bit of FJoinOptions is read; AccountOU and the other join flags are
            // ignored, and the new domain is written at once, so the next Win32_ComputerSystem
            // shows it without the restart Windows needs.
            if ((Convert.ToInt32(inParameters["FJoinOptions"]) & 1) == 0)
            {
                WinHost.JoinedDomain = "";
                WinHost.LogEvent("join workgroup {0}", name);
            }
            else if (WinHost.DomainUsers(name) == null)
            {
                code = 1355;
            }
            else if (!WinHost.CheckCredentials(name, (string)inParameters["UserName"], (string)inParameters["Password"]))
            {
                code = 1326;
            }
            else
            {
                WinHost.JoinedDomain = name.ToLowerInvariant();
                WinHost.LogEvent("join {0}", name);
            }
            ManagementBaseObject result = new ManagementBaseObject();
            result.Properties.Add("ReturnValue", code);
            return result;
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path) : base(new ManagementPath(path))
        {
        }

        /// <summary>Both classes have one instance, this machine.</summary>
        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(new ManagementObject(className));
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly ManagementBaseObject[] objects;

        internal ManagementObjectCollection(params ManagementBaseObject[] objects)
        {
            this.objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(objects);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly ManagementBaseObject[] objects;
            private int index = -1;

            internal ManagementObjectEnumerator(ManagementBaseObject[] objects)
            {
                this.objects = objects;
            }

            public ManagementBaseObject Current
            {
                get { return objects[index]; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return ++index < objects.Length;
            }

            public void Reset()
            {
                index = -1;
            }

            public void Dispose()
            {
            }
        }
    }
}
