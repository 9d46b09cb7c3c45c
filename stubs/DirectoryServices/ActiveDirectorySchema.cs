// Directory client replacement (stand-in, used off Windows): the System.DirectoryServices.ActiveDirectory
// schema types that the service calls, read from the server's LDAP subschema.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType
    {
        Domain,
        Forest,
        DirectoryServer,
        ConfigurationSet,
        ApplicationPartition
    }

    public class DirectoryContext
    {
        public DirectoryContext(DirectoryContextType contextType, string name, string username, string password)
        {
            this.ContextType = contextType;
            this.Name = name;
            this.Username = username;
            this.Password = password;
        }

        public DirectoryContextType ContextType { get; }
        public string Name { get; }
        internal string Username { get; }
        internal string Password { get; }
    }

    public class ActiveDirectorySchema
    {
        private readonly Dictionary<string, string> classDefinitions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static ActiveDirectorySchema GetSchema(DirectoryContext context)
        {
            var schema = new ActiveDirectorySchema();
            // The context type is ignored here, and Name is always opened as one server. The
            // library instead resolves a Domain or Forest name to a controller.
            using (var connection = LdapSession.Open(context.Name, context.Username, context.Password))
            {
                string subschema = LdapSession.RootDse(connection, "subschemaSubentry");
                var entry = LdapSession.Search(connection, subschema, "(objectClass=subschema)", SearchScope.Base, "objectClasses")[0];
                foreach (string definition in entry.Attributes["objectClasses"].GetValues(typeof(string)))
                {
                    foreach (string name in Part(definition, "NAME"))
                        schema.classDefinitions[name] = definition;
                }
            }
            return schema;
        }

        public ActiveDirectorySchemaClass FindClass(string ldapDisplayName)
        {
            if (!this.classDefinitions.ContainsKey(ldapDisplayName))
                throw new KeyNotFoundException("No schema class " + ldapDisplayName);
            return new ActiveDirectorySchemaClass(this, ldapDisplayName);
        }

        /// <summary>
        /// The attributes a class may hold: its MUST and MAY lists and those of its superclasses.
        /// </summary>
        internal IList<string> AttributesOf(string className)
        {
            var attributes = new List<string>();
            var pending = new Queue<string>(new[] { className });
            while (pending.Count > 0)
            {
                if (!this.classDefinitions.TryGetValue(pending.Dequeue(), out var definition))
                    continue;
                attributes.AddRange(Part(definition, "MUST").Concat(Part(definition, "MAY")));
                foreach (string superClass in Part(definition, "SUP"))
                    pending.Enqueue(superClass);
            }
            return attributes.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The names after a keyword of an RFC 4512 definition: one, or a list in parentheses.
        /// </summary>
        private static string[] Part(string definition, string keyword)
        {
            var match = Regex.Match(definition, " " + keyword + @" (\([^)]*\)|\S+)");
            return match.Success ? match.Groups[1].Value.Split(new[] { ' ', '(', ')', '$', '\'' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
        }
    }

    public class ActiveDirectorySchemaClass
    {
        private readonly ActiveDirectorySchema schema;

        internal ActiveDirectorySchemaClass(ActiveDirectorySchema schema, string name)
        {
            this.schema = schema;
            this.Name = name;
        }

        public string Name { get; }

        public ReadOnlyActiveDirectorySchemaPropertyCollection GetAllProperties()
        {
            return new ReadOnlyActiveDirectorySchemaPropertyCollection(this.schema.AttributesOf(this.Name).Select(name => new ActiveDirectorySchemaProperty(name)).ToList());
        }
    }

    public class ActiveDirectorySchemaProperty
    {
        internal ActiveDirectorySchemaProperty(string name)
        {
            this.Name = name;
        }

        public string Name { get; }
    }

    public class ReadOnlyActiveDirectorySchemaPropertyCollection : ReadOnlyCollection<ActiveDirectorySchemaProperty>
    {
        internal ReadOnlyActiveDirectorySchemaPropertyCollection(IList<ActiveDirectorySchemaProperty> properties) : base(properties)
        {
        }
    }
}
