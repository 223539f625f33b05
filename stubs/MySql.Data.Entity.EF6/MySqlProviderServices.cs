// Stand-in for MySQL's EF6 provider (not served here), under the real package's public type names:
// provider services over MySql.Data's factory, a provider manifest for the types the plug-in's
// model and EF's migration history use, and SQL for the query and modification trees that the
// plug-in and EF's migrations produce. Anything else throws NotSupportedException.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.IO;
using System.Linq;
using System.Xml;
using MySql.Data.MySqlClient;

namespace MySql.Data.MySqlClient
{
    public class MySqlProviderServices : DbProviderServices
    {
        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            // The token is fixed at 5.5 whatever server the connection reaches, while MySQL's
            // provider asks the server for its version.
            return "5.5";
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return new MySqlProviderManifest();
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            var command = new MySqlCommand();
            command.CommandText = new MySqlSqlGenerator(command).Generate(commandTree);
            var query = commandTree as DbQueryCommandTree;
            // Parameters get only a name here. MySQL's provider also gives each one the type taken
            // from the query's parameter types.
            if (query != null)
                foreach (var parameter in query.Parameters)
                    command.Parameters.Add(new MySqlParameter { ParameterName = parameter.Key });
            return CreateCommandDefinition(command);
        }

        protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            // Only an empty database is made here, and the store items and timeout are ignored.
            // MySQL's provider also creates the model's tables from the store items.
            OnServer(connection, "CREATE DATABASE `{0}`");
        }

        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            return Convert.ToInt32(OnServer(connection, "SELECT COUNT(*) FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = @name")) > 0;
        }

        protected override void DbDeleteDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            OnServer(connection, "DROP DATABASE `{0}`");
        }

        /// <summary>
        /// Runs the SQL on the connection's server without selecting its database; the database's
        /// name is put in for {0} (an identifier) and passed as @name.
        /// </summary>
        private static object OnServer(DbConnection connection, string sql)
        {
            var builder = new MySqlConnectionStringBuilder(connection.ConnectionString);
            var database = builder.Database;
            builder.Database = "";
            using (var server = new MySqlConnection(builder.ConnectionString))
            {
                server.Open();
                var command = new MySqlCommand(string.Format(sql, database.Replace("`", "``")), server);
                command.Parameters.AddWithValue("@name", database);
                return command.ExecuteScalar();
            }
        }
    }

    public class MySqlProviderManifest : DbXmlEnabledProviderManifest
    {
        private const string Manifest = @"<ProviderManifest Namespace=""MySQL"" xmlns=""http://schemas.microsoft.com/ado/2006/04/edm/providermanifest""><Types>
  <Type Name=""int"" PrimitiveTypeKind=""Int32"" />
  <Type Name=""bool"" PrimitiveTypeKind=""Boolean"" />
  <Type Name=""datetime"" PrimitiveTypeKind=""DateTime""><FacetDescriptions>
    <Precision DefaultValue=""0"" Constant=""true"" />
  </FacetDescriptions></Type>
  <Type Name=""varchar"" PrimitiveTypeKind=""String""><FacetDescriptions>
    <MaxLength Minimum=""1"" Maximum=""65535"" DefaultValue=""255"" Constant=""false"" />
    <Unicode DefaultValue=""true"" Constant=""true"" /><FixedLength DefaultValue=""false"" Constant=""true"" />
  </FacetDescriptions></Type>
  <Type Name=""longtext"" PrimitiveTypeKind=""String""><FacetDescriptions>
    <MaxLength DefaultValue=""2147483647"" Constant=""true"" />
    <Unicode DefaultValue=""true"" Constant=""true"" /><FixedLength DefaultValue=""false"" Constant=""true"" />
  </FacetDescriptions></Type>
  <Type Name=""longblob"" PrimitiveTypeKind=""Binary""><FacetDescriptions>
    <MaxLength DefaultValue=""2147483647"" Constant=""true"" />
    <FixedLength DefaultValue=""false"" Constant=""true"" />
  </FacetDescriptions></Type>
</Types></ProviderManifest>";

        public MySqlProviderManifest()
            : base(XmlReader.Create(new StringReader(Manifest)))
        {
        }

        protected override XmlReader GetDbInformation(string informationType)
        {
            // No store schema information is ever given here, unlike MySQL's provider, which
            // supplies it.
            throw new NotSupportedException(informationType);
        }

        public override TypeUsage GetEdmType(TypeUsage storeType)
        {
            return TypeUsage.CreateDefaultTypeUsage(PrimitiveType.GetEdmPrimitiveType(((PrimitiveType)storeType.EdmType).PrimitiveTypeKind));
        }

        public override TypeUsage GetStoreType(TypeUsage edmType)
        {
            var kind = ((PrimitiveType)edmType.EdmType).PrimitiveTypeKind;
            Facet maxLength;
            switch (kind)
            {
                case PrimitiveTypeKind.Int32:
                    return Store("int");
                case PrimitiveTypeKind.Boolean:
                    return Store("bool");
                case PrimitiveTypeKind.DateTime:
                    return Store("datetime");
                case PrimitiveTypeKind.Binary:
                    return Store("longblob");
                case PrimitiveTypeKind.String:
                    // A bounded length is an int; an unbounded one is a marker object.
                    if (edmType.Facets.TryGetValue("MaxLength", false, out maxLength) && maxLength.Value is int)
                        return TypeUsage.CreateStringTypeUsage(StoreTypeNameToStorePrimitiveType["varchar"], true, false, (int)maxLength.Value);
                    return Store("longtext");
                default:
                    throw new NotSupportedException("The type " + kind + " is not supported.");
            }
        }

        private TypeUsage Store(string name)
        {
            return TypeUsage.CreateDefaultTypeUsage(StoreTypeNameToStorePrimitiveType[name]);
        }
    }
}

namespace MySql.Data.Entity
{
    public class MySqlEFConfiguration : DbConfiguration
    {
        public MySqlEFConfiguration()
        {
            SetProviderFactory("MySql.Data.MySqlClient", MySqlClientFactory.Instance);
            SetProviderServices("MySql.Data.MySqlClient", new MySqlProviderServices());
        }
    }
}
