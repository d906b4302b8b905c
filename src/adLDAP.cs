/*
 * Looks up one Active Directory user with supplied credentials and returns or prints selected
 * attributes. DicUserInformation chooses a search by the shape of its input (SID, GUID, e-mail or
 * account name). It builds a fresh DirectorySearcher per call and hands it to a SearchUserBy
 * method that sets an escaped LDAP filter and returns the first match or null. The attributes are
 * then copied into a dictionary, with objectGUID and objectSid converted to Guid and
 * SecurityIdentifier. SearchUserName and DisplayUserInformation follow the same path but write to
 * the console or show a message box. The remaining helpers convert GUIDs and UTF-16 text to and
 * from hex strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using System.DirectoryServices;
using System.Text.RegularExpressions;
using System.Security.Principal;

namespace Zenvatra
{
    public static class adLDAP
    {
        /// <summary>
        /// Requires at least two subauthorities after the authority: "S-1-5-32-544" matches, but
        /// "S-1-5-18" does not and is searched as an account name instead.
        /// </summary>
        public const string sidPattern = "^S-\\d-\\d+-(\\d+-){1,14}\\d+$";

        /// <summary>
        /// Turns a GUID string into the backslash-escaped byte form LDAP filters use for binary
        /// attributes. Bytes follow Guid.ToByteArray order, whose first three groups are
        /// little-endian. For example, "00112233-4455-6677-8899-aabbccddeeff" gives
        /// "\33\22\11\00\55\44\77\66\88\99\aa\bb\cc\dd\ee\ff". Malformed input throws from the Guid
        /// constructor.
        /// </summary>
        public static string ConvertGuidToOctectString(string objectGuid)
        {
            Guid guid = new Guid(objectGuid);
            byte[] byteGuid = guid.ToByteArray();
            string queryGuid = "";
            foreach (byte b in byteGuid)
            {
                queryGuid += @"\" + b.ToString("x2");
            }
            return queryGuid;
        }

        /// <summary>
        /// Produces the same lowercase escaped string as ConvertGuidToOctectString, returned typed
        /// as object.
        /// </summary>
        public static object ConvertGuidToOctectObject(string objectGuid)
        {
            Guid guid = new Guid(objectGuid);
            byte[] byteGuid = guid.ToByteArray();
            string queryGuid = "";
            foreach (byte b in byteGuid)
            {
                queryGuid += @"\" + b.ToString("x2");
            }
            return queryGuid;
        }

        #region Some Noob Experiments

        /// <summary>
        /// Shared static dictionary that starts empty; nothing in this class reads or writes it.
        /// </summary>
        public static Dictionary<string, string> config = new Dictionary<string, string>();

        /// <summary>
        /// Encodes the text as UTF-16 little-endian and writes two uppercase hex digits per byte,
        /// so "A" becomes "4100" and each character yields four digits.
        /// </summary>
        public static String ToHexString(String str) {
            var sb = new StringBuilder();

            var bytes = Encoding.Unicode.GetBytes(str);
            foreach (var t in bytes)
            {
                sb.Append(t.ToString("X2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Parses pairs of hex digits into bytes, for example "4100" into {0x41, 0x00}. Null or
        /// odd-length input is rejected up front, and non-hex pairs throw from Convert.ToByte.
        /// </summary>
        public static byte[] HexStringToBytes(String hexString)
        {
            if (hexString == null) throw new ArgumentNullException("hexString");
            if (hexString.Length % 2 != 0) throw new ArgumentException("hexString must have an even length", "hexString");
            var bytes = new byte[hexString.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                var currentHex = hexString.Substring(i * 2, 2);
                bytes[i] = Convert.ToByte(currentHex, 16);
            }
            return (bytes);
        }

        /// <summary>
        /// Inverse of ToHexString. Because the length is halved by integer division, a trailing odd
        /// digit is ignored, and the bytes are decoded as UTF-16 little-endian.
        /// </summary>
        public static String FromHexString(String hexString) {
            var bytes = new byte[hexString.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }

            return Encoding.Unicode.GetString(bytes);
        }

        #endregion

        /// <summary>
        /// Returns the lowercased name of the domain this computer belongs to. On any failure, such
        /// as a machine outside a domain, it writes the message to the console and returns an empty
        /// string.
        /// </summary>
        private static string GetSystemDomain()
        {
            try
            {
                return System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain().ToString().ToLower();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return string.Empty;
            }
        }

        private static void DisplayUserInformation(string username, string password, string domain, string SearchUser)
        {
            SearchResult rs = null;
            // An "@" anywhere after the first character selects the e-mail search; a leading "@"
            // or no "@" at all searches by account name.
            if (SearchUser.Trim().IndexOf("@", StringComparison.Ordinal) > 0)
            {
                rs = SearchUserByEmail(GetDirectorySearcher(username, password, domain), SearchUser.Trim());
            }
            else
            {
                rs = SearchUserByUserName(GetDirectorySearcher(username, password, domain), SearchUser.Trim());
            }
            if (rs != null)
            {
                ShowUserInformation(rs);
            }
            else
            {
                MessageBox.Show("User not found!!!", "Search Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Returns a dictionary of the found user's attributes, or null when no user matches. The
        /// checks run in order: the untrimmed input against sidPattern, then Guid.TryParse, then an
        /// "@" after the first character, and finally account name. So a GUID-shaped string is
        /// never treated as an account name. Only attributes that have a value are added, so
        /// callers must test for each key before reading it.
        /// </summary>
        public static Dictionary<string, object> DicUserInformation(string username, string password, string domain, string Search)
        {
            SearchResult rs = null;
            Dictionary<string, object> dic = new Dictionary<string, object>();

            try
            {
                if (Regex.IsMatch(Search, sidPattern))
                {
                    // The search helpers catch their own exceptions and return null, so failed
                    // searches and misses both end at the null check below.
                    Helper.log.Debug("Searching for sid {0} in AD", Search);
                    rs = SearchUserBySid(GetDirectorySearcher(username, password, domain), Search.Trim());
                }
                else if (Guid.TryParse(Search, out var parsedGuid))
                {
                    // The parsed GUID is passed on in its canonical string form, which
                    // SearchUserByGuid reparses to build the binary filter.
                    Helper.log.Debug("Searching for objectguid {0} in AD", Search);
                    rs = SearchUserByGuid(GetDirectorySearcher(username, password, domain), parsedGuid.ToString());
                }
                else
                if (Search.Trim().IndexOf("@", StringComparison.Ordinal) > 0)
                {
                    Helper.log.Debug("Searching for email {0} in AD", Search);
                    rs = SearchUserByEmail(GetDirectorySearcher(username, password, domain), Search.Trim());
                }
                else {
                    Helper.log.Debug("Searching for user {0} in AD", Search);
                    rs = SearchUserByUserName(GetDirectorySearcher(username, password, domain), Search.Trim());
                }
                
                if (rs == null)
                {
                    return null;
                }
            }catch (NullReferenceException)
            {
                // Any NullReferenceException raised in the lookup block ends here: it is logged,
                // the user is told no match was found, and null is returned.
                Helper.log.Error("AD User not found!!!");
                MessageBox.Show("User not found!!!", "Search Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }
            

            // Keys keep the LDAP attribute spelling except objectguid and objectsid, which are
            // lowercased. Values other than those two are the raw property values.
            if (rs.GetDirectoryEntry().Properties["samaccountname"].Value != null)
            {
                dic.Add("samaccountname", rs.GetDirectoryEntry().Properties["samaccountname"].Value);
            }

            if (rs.GetDirectoryEntry().Properties["givenName"].Value != null)
            {
                dic.Add("givenName", rs.GetDirectoryEntry().Properties["givenName"].Value);
            }

            if (rs.GetDirectoryEntry().Properties["initials"].Value != null)
            {
                dic.Add("initials", rs.GetDirectoryEntry().Properties["initials"].Value);
            }

            if (rs.GetDirectoryEntry().Properties["sn"].Value != null)
            {
                dic.Add("sn", rs.GetDirectoryEntry().Properties["sn"].Value);
            }

            if (rs.GetDirectoryEntry().Properties["mail"].Value != null)
            {
                dic.Add("mail", rs.GetDirectoryEntry().Properties["mail"].Value);
            }

            if (rs.GetDirectoryEntry().Properties["title"].Value != null)
            {
                dic.Add("title", rs.GetDirectoryEntry().Properties["title"].Value);
            }

            if (rs.GetDirectoryEntry().Properties["objectGUID"].Value != null)
            {
                // A missing objectGUID value is skipped by the null check above; a present one is
                // the 16-byte array that becomes the Guid.
                var guidArr = rs.GetDirectoryEntry().Properties["objectGUID"].Value as Byte[];
                // objectGUID holds the bytes in Guid.ToByteArray order.
                Guid guid = new Guid(guidArr);
                dic.Add("objectguid", guid);
            }

            if (rs.GetDirectoryEntry().Properties["objectSid"].Value != null)
            {
                // objectSid is the binary SID, read from offset 0; SecurityIdentifier's ToString
                // gives the "S-1-..." form that sidPattern matches.
                var sidArr = (byte[])rs.GetDirectoryEntry().Properties["objectSid"].Value;
                SecurityIdentifier objSid = new SecurityIdentifier(sidArr, 0);
                dic.Add("objectsid", objSid);
            }
           
            return dic;
        }

        /// <summary>
        /// Prints each present attribute as a "label : value" console line, covering more
        /// attributes than DicUserInformation collects, and formats objectGUID and objectSid the
        /// same way it does.
        /// </summary>
        private static void ShowUserInformation(SearchResult rs)
        {
            if (rs.GetDirectoryEntry().Properties["samaccountname"].Value != null)
            {
                Console.WriteLine("Username : " + rs.GetDirectoryEntry().Properties["samaccountname"].Value);
            }
            if (rs.GetDirectoryEntry().Properties["givenName"].Value != null)
            {
                Console.WriteLine("First Name : " + rs.GetDirectoryEntry().Properties["givenName"].Value);
            }
            if (rs.GetDirectoryEntry().Properties["initials"].Value != null)
            {
                Console.WriteLine("Middle Name : " + rs.GetDirectoryEntry().Properties["initials"].Value);
            }
            if (rs.GetDirectoryEntry().Properties["sn"].Value != null)
            {
                Console.WriteLine("Last Name : " + rs.GetDirectoryEntry().Properties["sn"].Value);
            }
            if (rs.GetDirectoryEntry().Properties["mail"].Value != null)
            {
                Console.WriteLine("Email ID : " + rs.GetDirectoryEntry().Properties["mail"].Value);
            }
            if (rs.GetDirectoryEntry().Properties["title"].Value != null)
            {
                Console.WriteLine("Title : " + rs.GetDirectoryEntry().Properties["title"].Value);
            }
            if (rs.GetDirectoryEntry().Properties["company"].Value != null)
            {
                Console.WriteLine("Company : " + rs.GetDirectoryEntry().Properties["company"].Value);
            }
            if (rs.GetDirectoryEntry().Properties["l"].Value != null)
            {
                Console.WriteLine("City : " + rs.GetDirectoryEntry().Properties["l"].Value);
            }
            if (rs.GetDirectoryEntry().Properties["st"].Value != null)
            {
                Console.WriteLine("State : " + rs.GetDirectoryEntry().Properties["st"].Value);
            }
            if (rs.GetDirectoryEntry().Properties["co"].Value != null)
            {
                Console.WriteLine("Country : " + rs.GetDirectoryEntry().Properties["co"].Value);
            }
            if (rs.GetDirectoryEntry().Properties["telephoneNumber"].Value != null)
            {
                Console.WriteLine("Telephone No. : " + rs.GetDirectoryEntry().Properties["telephoneNumber"].Value);
            }

            if (rs.GetDirectoryEntry().Properties["objectGUID"].Value != null)
            {
                var guidArr = rs.GetDirectoryEntry().Properties["objectGUID"].Value as Byte[];
                Guid guid = new Guid(guidArr);
                Console.WriteLine("objectGUID. : " + guid);
            }

            if (rs.GetDirectoryEntry().Properties["objectSid"].Value != null)
            {
                var sidArr = (byte[])rs.GetDirectoryEntry().Properties["objectSid"].Value;
                SecurityIdentifier objSid = new SecurityIdentifier(sidArr, 0);
                Console.WriteLine("objectSid. : " + objSid);
            }
        }

        private static DirectorySearcher GetDirectorySearcher(string username, string password, string server)
        {
            DirectorySearcher ds = null;
            try
            {
                // DirectoryEntry binds lazily, so bad credentials usually surface later at
                // FindOne, where the SearchUserBy methods log them and return null.
                DirectoryEntry entry = new DirectoryEntry("LDAP://" + server, username, password);

                ds = new DirectorySearcher(entry);
            }
            catch (DirectoryServicesCOMException e)
            {
                MessageBox.Show("Connection Creditial is Wrong!!!, please Check.", "Erro Info",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                Helper.log.Debug(e.Message);
            }
            return ds;
        }

        /// <summary>
        /// Escapes the characters that have meaning in an LDAP filter value as backslash plus two
        /// hex digits, per RFC 4515. For example, "a*b(c)" becomes "a\2ab\28c\29". Null passes
        /// through as null, and every other character is copied unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
            {
                return null;
            }

            var sb = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        sb.Append(@"\5c");
                        break;
                    case '*':
                        sb.Append(@"\2a");
                        break;
                    case '(':
                        sb.Append(@"\28");
                        break;
                    case ')':
                        sb.Append(@"\29");
                        break;
                    case '\0':
                        sb.Append(@"\00");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        private static SearchResult SearchUserByUserName(DirectorySearcher ds, string username)
        {
            try
            {
                // The filter keeps only person/user objects and matches samaccountname exactly
                // after escaping, so a "*" in the input cannot act as a wildcard.
                ds.Filter = "(&((&(objectCategory=Person)(objectClass=User)))(samaccountname=" + EscapeLdapFilterValue(username) + "))";
                ds.SearchScope = SearchScope.Subtree;
                // Asks the server to stop after 90 seconds. Subtree scope searches everything
                // under the root entry, and FindOne returns only the first match, or null when
                // there is none.
                ds.ServerTimeLimit = TimeSpan.FromSeconds(90);

                var rs = ds.FindOne();

                if (rs == null)
                {
                    return null;
                }

                return rs;
            }catch(Exception e)
            {
                Helper.log.Error("SearchUserByUserName {0}", e.Message);
                return null;
            }

        }

        private static SearchResult SearchUserByEmail(DirectorySearcher ds, string email)
        {
            try
            {
                ds.Filter = "(&((&(objectCategory=Person)(objectClass=User)))(mail=" + EscapeLdapFilterValue(email) + "))";
                ds.SearchScope = SearchScope.Subtree;
                ds.ServerTimeLimit = TimeSpan.FromSeconds(90);

                var rs = ds.FindOne();

                if (rs == null)
                {
                    return null;
                }

                return rs;
            }catch (Exception e)
            {
                Helper.log.Error("SearchUserByEmail {0}", e.Message);
                return null;
            }

        }

        private static SearchResult SearchUserBySid(DirectorySearcher ds, string sid)
        {
            try
            {
                // A SID string contains no characters that need escaping, so it goes into the
                // filter as written, e.g. "S-1-5-21-...-500".
                ds.Filter = "(&((&(objectCategory=Person)(objectClass=User)))(objectsid=" + EscapeLdapFilterValue(sid) + "))";
                ds.SearchScope = SearchScope.Subtree;
                ds.ServerTimeLimit = TimeSpan.FromSeconds(90);

                var rs = ds.FindOne();

                if (rs == null)
                {
                    return null;
                }

                return rs;
            }catch(Exception e)
            {
                Helper.log.Error("SearchUserBySid {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Searches objectguid using the escaped binary form of the GUID, since the attribute is
        /// stored as bytes rather than text. Bad GUID text or a failed search is logged and yields
        /// null.
        /// </summary>
        private static SearchResult SearchUserByGuid(DirectorySearcher ds, string guid)
        {
            try
            {
                #region Debug
                Helper.log.Debug(GetBinaryStringFromGuid(guid));
                Helper.log.Debug("guid:" + guid);
                #endregion
                // The filter value is built by GetBinaryStringFromGuid rather than
                // EscapeLdapFilterValue, because every byte is already written in escaped form.
                ds.Filter = "(&((&(objectCategory=Person)(objectClass=User)))(objectguid=" + GetBinaryStringFromGuid(guid) + "))";
                ds.SearchScope = SearchScope.Subtree;
                ds.ServerTimeLimit = TimeSpan.FromSeconds(90);

                var rs = ds.FindOne();

                if (rs == null)
                {
                    return null;
                }

                return rs;
            }catch(Exception e)
            {
                Helper.log.Error("SearchUserByGuid {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Same byte order as ConvertGuidToOctectString but with uppercase hex digits, e.g.
        /// "\33\22\11\00..." for a GUID starting "00112233-". LDAP treats both cases alike.
        /// </summary>
        private static string GetBinaryStringFromGuid(string guidstring)
        {
            Guid guid = new Guid(guidstring);
            byte[] guidBytes = guid.ToByteArray();

            StringBuilder sb = new StringBuilder();
            foreach (byte b in guidBytes)
            {
                sb.Append(string.Format(@"\{0}", b.ToString("X2")));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Console and message-box entry point. All four inputs must be non-blank after trimming,
        /// otherwise a "missing information" box is shown and no search runs.
        /// </summary>
        public static void SearchUserName(string Username, string Password, string Domain, string SearchUser)
        {
            if (Username.Trim().Length != 0
                       && Password.Trim().Length != 0
                       && Domain.Trim().Length != 0
                       && SearchUser.Trim().Length != 0)
            {

                // Every argument is passed trimmed, so surrounding spaces in the password are
                // removed as well.
                DisplayUserInformation(Username.Trim(), Password.Trim(), Domain.Trim(), SearchUser.Trim());

            }
            else
            {
                MessageBox.Show("Please enter all required inputs.", "Missing Information",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }
    }
}
