// Stand-in for System.DirectoryServices.AccountManagement on a machine without Windows: only the
// members the program calls, for the local machine's accounts, kept in the "accounts" file in
// $WINHOST_DIR (see WinHost.cs).
using System.Collections.Generic;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2
    }

    public class PrincipalException : SystemException
    {
        public PrincipalException(string message) : base(message) { }
    }

    public class PrincipalExistsException : PrincipalException
    {
        public PrincipalExistsException(string message) : base(message) { }
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType, string name)
        {
            // Only ContextType.Machine with the local machine's name passes. A null name, which
            // the real PrincipalContext takes as the local computer, throws here as well.
            if (contextType != ContextType.Machine || !String.Equals(name, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                throw new PrincipalException("The server could not be contacted.");
        }

        public void Dispose()
        {
        }
    }

    public abstract class Principal : IDisposable
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }

        public string SamAccountName
        {
            get { return Name; }
        }

        internal abstract Dictionary<string, string> ToRecord();

        /// <summary>
        /// Creates the account; a name already taken by a local user or group is refused, as
        /// Windows refuses it.
        /// </summary>
        public void Save()
        {
            // Save here only inserts, so a second Save of the same principal throws, unlike the
            // real one, which updates it.
            var accounts = WinHost.ReadAccounts();
            if (WinHost.FindAccount(accounts, Name, null) != null)
                throw new PrincipalExistsException("The account already exists.");
            accounts.Add(ToRecord());
            WinHost.WriteAccounts(accounts);
            WinHost.LogEvent("account created {0}", Name);
        }

        public void Dispose()
        {
        }
    }

    public abstract class AuthenticablePrincipal : Principal
    {
        internal string password = "";

        public bool? Enabled { get; set; }
        public bool PasswordNeverExpires { get; set; }

        public void SetPassword(string newPassword)
        {
            password = newPassword;
        }
    }

    public class UserPrincipal : AuthenticablePrincipal
    {
        public UserPrincipal(PrincipalContext context)
        {
        }

        internal override Dictionary<string, string> ToRecord()
        {
            return new Dictionary<string, string>
            {
                { "type", "user" },
                { "name", Name },
                { "password", password },
                { "fullname", DisplayName ?? "" },
                { "description", Description ?? "" },
                { "enabled", Enabled == true ? "1" : "0" }
            };
        }
    }
}
