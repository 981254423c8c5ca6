// Stand-in for Active Directory and its Windows client: the directory that the three
// System.DirectoryServices stand-ins share. It is read from directory.ldif in the running
// program's base folder on every call, so an edit to the file is seen by the next call.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace System.DirectoryServices
{
    /// <summary>
    /// One record of directory.ldif; values are strings, or byte[] where the file gives base64.
    /// </summary>
    internal class DirectoryObject
    {
        public string Dn;

        public readonly Dictionary<string, List<object>> Attributes =
            new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);

        public List<object> Values(string name)
        {
            List<object> values;
            return Attributes.TryGetValue(name, out values) ? values : new List<object>();
        }

        public string First(string name)
        {
            return Values(name).FirstOrDefault() as string;
        }

        public void Add(string name, object value)
        {
            if (!Attributes.ContainsKey(name))
            {
                Attributes[name] = new List<object>();
            }
            Attributes[name].Add(value);
        }
    }

    internal static class LdifDirectory
    {
        private const string InChainRule = "1.2.840.113556.1.4.1941";
        private const string BitAndRule = "1.2.840.113556.1.4.803";
        private const string BitOrRule = "1.2.840.113556.1.4.804";

        /// <summary>
        /// Reads the directory and checks the account, found by userPrincipalName or
        /// sAMAccountName, against its userPassword, failing as a refused bind does.
        /// </summary>
        public static List<DirectoryObject> Bind(string username, string password)
        {
            List<DirectoryObject> objects = Load();
            // A null user name or password fails the bind here, while the library then binds with
            // the running process's own Windows credentials; a given password is compared as plain
            // text with the account's userPassword value.
            bool valid = username != null && password != null && objects.Any(o => o.First("userPassword") == password &&
                (Same(o.First("userPrincipalName"), username) || Same(o.First("sAMAccountName"), username)));
            if (!valid)
            {
                throw new COMException("The user name or password is incorrect.", unchecked((int)0x8007052E));
            }
            return objects;
        }

        public static IEnumerable<DirectoryObject> Search(List<DirectoryObject> objects, string filter)
        {
            filter = filter.Trim();
            int position = 0;
            Func<DirectoryObject, bool> match = ParseFilter(filter, ref position, objects);
            if (position != filter.Length)
            {
                throw new ArgumentException("The search filter is invalid: " + filter);
            }
            return objects.Where(match);
        }

        public static DirectoryObject Find(List<DirectoryObject> objects, string dn)
        {
            return objects.FirstOrDefault(o => Same(o.Dn, dn));
        }

        /// <summary>
        /// The classSchema entry whose lDAPDisplayName, or cn when asked, is the given name.
        /// </summary>
        public static DirectoryObject FindClass(List<DirectoryObject> objects, string name, bool byCommonName)
        {
            return objects.FirstOrDefault(o => o.Values("objectClass").Any(c => Same(c as string, "classSchema")) &&
                (Same(o.First("lDAPDisplayName"), name) || (byCommonName && Same(o.First("cn"), name))));
        }

        public static bool Same(string first, string second)
        {
            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }

        private static List<DirectoryObject> Load()
        {
            var objects = new List<DirectoryObject>();
            DirectoryObject current = null;
            foreach (string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "directory.ldif")))
            {
                if (line.Trim().Length == 0)
                {
                    current = null;
                    continue;
                }
                if (line.StartsWith("#"))
                {
                    continue;
                }
                int colon = line.IndexOf(':');
                string name = line.Substring(0, colon);
                bool binary = colon + 1 < line.Length && line[colon + 1] == ':';
                string text = line.Substring(colon + (binary ? 2 : 1)).Trim();
                if (name.Equals("dn", StringComparison.OrdinalIgnoreCase))
                {
                    current = new DirectoryObject { Dn = text };
                    current.Add("distinguishedName", text);
                    objects.Add(current);
                }
                else
                {
                    current.Add(name, binary ? (object)Convert.FromBase64String(text) : text);
                }
            }

            // memberOf is the back-link that the directory builds from the groups' member values.
            foreach (DirectoryObject group in objects.ToList())
            {
                foreach (string member in group.Values("member").Cast<string>())
                {
                    Find(objects, member)?.Add("memberOf", group.Dn);
                }
            }
            return objects;
        }

        private static Func<DirectoryObject, bool> ParseFilter(string filter, ref int position, List<DirectoryObject> objects)
        {
            Expect(filter, ref position, '(');
            Func<DirectoryObject, bool> match;
            char operation = filter[position];
            if (operation == '&' || operation == '|')
            {
                position++;
                var parts = new List<Func<DirectoryObject, bool>>();
                while (position < filter.Length && filter[position] == '(')
                {
                    parts.Add(ParseFilter(filter, ref position, objects));
                }
                match = operation == '&' ? (Func<DirectoryObject, bool>)(o => parts.All(p => p(o))) : o => parts.Any(p => p(o));
            }
            else if (operation == '!')
            {
                position++;
                Func<DirectoryObject, bool> inner = ParseFilter(filter, ref position, objects);
                match = o => !inner(o);
            }
            else
            {
                int end = filter.IndexOf(')', position);
                if (end < 0)
                {
                    throw new ArgumentException("The search filter is invalid: " + filter);
                }
                match = ParseItem(filter.Substring(position, end - position), objects);
                position = end;
            }
            Expect(filter, ref position, ')');
            return match;
        }

        private static void Expect(string filter, ref int position, char expected)
        {
            if (position >= filter.Length || filter[position] != expected)
            {
                throw new ArgumentException("The search filter is invalid: " + filter);
            }
            position++;
        }

        private static Func<DirectoryObject, bool> ParseItem(string item, List<DirectoryObject> objects)
        {
            int equals = item.IndexOf('=');
            if (equals < 1)
            {
                throw new ArgumentException("The search filter is invalid: " + item);
            }
            string attribute = item.Substring(0, equals);
            string value = item.Substring(equals + 1);
            char kind = attribute[attribute.Length - 1];
            if (kind == '>' || kind == '<' || kind == '~')
            {
                // >= and <= order, and ~= matches as equality.
                attribute = attribute.Substring(0, attribute.Length - 1);
            }
            byte[] wanted = Unescape(value);
            string text = Encoding.UTF8.GetString(wanted);

            if (attribute.EndsWith(":"))
            {
                // Extensible match: the in-chain rule, which follows the attribute's DNs through
                // the objects they name, as nested groups are followed, and the bitwise AND and
                // OR rules, which test an integer value's bits.
                string[] parts = attribute.Split(':');
                // A matching rule other than these three throws here, though Active Directory
                // supports further rules.
                if (parts.Length != 3 || (parts[1] != InChainRule && parts[1] != BitAndRule && parts[1] != BitOrRule))
                {
                    throw new ArgumentException("The matching rule is not supported: " + item);
                }
                if (parts[1] == InChainRule)
                {
                    return o => InChain(o, parts[0], text, objects);
                }
                long bits = long.Parse(text);
                return o => o.Values(parts[0]).OfType<string>().Any(v =>
                {
                    long number;
                    return long.TryParse(v, out number) && (parts[1] == BitAndRule ? (number & bits) == bits : (number & bits) != 0);
                });
            }
            if (kind == '>' || kind == '<')
            {
                // Values compare as integers when both parse, else as case-insensitive text, not
                // by the attribute's syntax as in Active Directory.
                return o => o.Values(attribute).OfType<string>().Any(v => kind == '>' ? Compare(v, text) >= 0 : Compare(v, text) <= 0);
            }
            if (value == "*")
            {
                return o => o.Values(attribute).Count > 0;
            }
            if (value.Contains("*"))
            {
                // Substring match: an escaped star is \2a, so each star here is a wildcard.
                string[] pieces = value.Split('*').Select(p => Encoding.UTF8.GetString(Unescape(p))).ToArray();
                return o => o.Values(attribute).OfType<string>().Any(v => HasPieces(v, pieces));
            }
            if (Same(attribute, "objectCategory") && !text.Contains("="))
            {
                // A class name stands for its defaultObjectCategory, as in Active Directory.
                DirectoryObject schemaClass = FindClass(objects, text, true);
                text = schemaClass == null ? text : schemaClass.First("defaultObjectCategory");
            }
            // String values always compare without regard to case, whatever the attribute's
            // syntax; Active Directory applies each attribute's own matching rule.
            return o => o.Values(attribute).Any(v => v is byte[] ? ((byte[])v).SequenceEqual(wanted) : Same((string)v, text));
        }

        /// <summary>
        /// Compares as integers where both values are, as uSNChanged is, else as text.
        /// </summary>
        private static int Compare(string first, string second)
        {
            long firstNumber, secondNumber;
            return long.TryParse(first, out firstNumber) && long.TryParse(second, out secondNumber)
                ? firstNumber.CompareTo(secondNumber)
                : string.Compare(first, second, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether the text starts with the first piece, ends with the last and holds the ones
        /// between in order, without regard to case.
        /// </summary>
        private static bool HasPieces(string text, string[] pieces)
        {
            string first = pieces[0];
            string last = pieces[pieces.Length - 1];
            if (text.Length < first.Length + last.Length || !text.StartsWith(first, StringComparison.OrdinalIgnoreCase) ||
                !text.EndsWith(last, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            int position = first.Length;
            int end = text.Length - last.Length;
            for (int i = 1; i < pieces.Length - 1; i++)
            {
                int found = text.IndexOf(pieces[i], position, end - position, StringComparison.OrdinalIgnoreCase);
                if (found < 0)
                {
                    return false;
                }
                position = found + pieces[i].Length;
            }
            return true;
        }

        private static bool InChain(DirectoryObject start, string attribute, string target, List<DirectoryObject> objects)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var pending = new Queue<DirectoryObject>(new[] { start });
            while (pending.Count > 0)
            {
                foreach (string dn in pending.Dequeue().Values(attribute).OfType<string>())
                {
                    if (Same(dn, target))
                    {
                        return true;
                    }
                    DirectoryObject next = Find(objects, dn);
                    if (next != null && seen.Add(dn))
                    {
                        pending.Enqueue(next);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Turns an RFC 4515 value into its bytes: each \xx is one byte, the rest is UTF-8.
        /// </summary>
        private static byte[] Unescape(string value)
        {
            var bytes = new List<byte>();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 2 < value.Length && Uri.IsHexDigit(value[i + 1]) && Uri.IsHexDigit(value[i + 2]))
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
