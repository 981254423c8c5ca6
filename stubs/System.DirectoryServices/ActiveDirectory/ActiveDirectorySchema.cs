// Stand-in for Active Directory and Windows' System.DirectoryServices client: the schema, read
// from the classSchema entries of the directory of LdifDirectory.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType
    {
        DirectoryServer = 2
    }

    public class DirectoryContext
    {
        internal readonly string Username;
        internal readonly string Password;

        /// <summary>
        /// The context type and server name are ignored here; the library binds to the server the
        /// name gives.
        /// </summary>
        public DirectoryContext(DirectoryContextType contextType, string name, string username, string password)
        {
            Username = username;
            Password = password;
        }
    }

    public class ActiveDirectorySchema : IDisposable
    {
        private readonly List<DirectoryObject> objects;

        private ActiveDirectorySchema(List<DirectoryObject> objects)
        {
            this.objects = objects;
        }

        public static ActiveDirectorySchema GetSchema(DirectoryContext context)
        {
            return new ActiveDirectorySchema(LdifDirectory.Bind(context.Username, context.Password));
        }

        /// <summary>
        /// Finds the class by its lDAPDisplayName, in any case.
        /// </summary>
        public ActiveDirectorySchemaClass FindClass(string ldapDisplayName)
        {
            DirectoryObject schemaClass = LdifDirectory.FindClass(objects, ldapDisplayName, false);
            if (schemaClass == null)
            {
                // The library throws ActiveDirectoryObjectNotFoundException for a class it cannot
                // find; this stub throws InvalidOperationException.
                throw new InvalidOperationException("The schema class " + ldapDisplayName + " was not found.");
            }
            return new ActiveDirectorySchemaClass(schemaClass, objects);
        }

        /// <summary>
        /// The schema is read from the file whole, so no connection stays open to release.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ActiveDirectorySchemaClass : IDisposable
    {
        private static readonly string[] PropertyAttributes = { "mustContain", "systemMustContain", "mayContain", "systemMayContain" };
        private static readonly string[] ParentAttributes = { "subClassOf", "auxiliaryClass", "systemAuxiliaryClass" };

        private readonly DirectoryObject schemaClass;
        private readonly List<DirectoryObject> objects;

        internal ActiveDirectorySchemaClass(DirectoryObject schemaClass, List<DirectoryObject> objects)
        {
            this.schemaClass = schemaClass;
            this.objects = objects;
        }

        /// <summary>
        /// The mandatory and optional attributes of the class, its superclasses and its auxiliary
        /// classes, each once.
        /// </summary>
        public ReadOnlyActiveDirectorySchemaPropertyCollection GetAllProperties()
        {
            var names = new List<string>();
            var seenClasses = new HashSet<DirectoryObject>();
            var pending = new Queue<DirectoryObject>(new[] { schemaClass });
            while (pending.Count > 0)
            {
                DirectoryObject current = pending.Dequeue();
                if (current == null || !seenClasses.Add(current))
                {
                    continue;
                }
                foreach (string name in PropertyAttributes.SelectMany(a => current.Values(a).Cast<string>()))
                {
                    if (!names.Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        names.Add(name);
                    }
                }
                foreach (string parent in ParentAttributes.SelectMany(a => current.Values(a).Cast<string>()))
                {
                    pending.Enqueue(LdifDirectory.FindClass(objects, parent, false));
                }
            }
            return new ReadOnlyActiveDirectorySchemaPropertyCollection(names.Select(n => new ActiveDirectorySchemaProperty(n)));
        }

        public void Dispose()
        {
        }
    }

    public class ReadOnlyActiveDirectorySchemaPropertyCollection : ReadOnlyCollectionBase
    {
        internal ReadOnlyActiveDirectorySchemaPropertyCollection(IEnumerable<ActiveDirectorySchemaProperty> properties)
        {
            InnerList.AddRange(properties.ToList());
        }
    }

    public class ActiveDirectorySchemaProperty
    {
        internal ActiveDirectorySchemaProperty(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
