// Part of the stand-in for MySQL's EF6 provider: MySQL's SQL for the migration operations that the
// plug-in's migrations and EF's migration history table need. Anything else throws
// NotSupportedException.
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.Migrations.Sql;
using System.Linq;
using MySql.Data.MySqlClient;
using static MySql.Data.MySqlClient.MySqlSqlGenerator;

namespace MySql.Data.Entity
{
    public class MySqlMigrationSqlGenerator : MigrationSqlGenerator
    {
        public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> migrationOperations, string providerManifestToken)
        {
            return migrationOperations.SelectMany(Generate).Select(sql => new MigrationStatement { Sql = sql }).ToList();
        }

        private IEnumerable<string> Generate(MigrationOperation operation)
        {
            switch (operation)
            {
                case CreateTableOperation o:
                    return new[] { "CREATE TABLE " + Table(o.Name) + " (" + string.Join(", ", o.Columns.Select(Column))
                        + (o.PrimaryKey == null ? "" : ", PRIMARY KEY (" + Names(o.PrimaryKey.Columns) + ")") + ") ENGINE=InnoDB" };
                case DropTableOperation o:
                    return new[] { "DROP TABLE " + Table(o.Name) };
                case AddColumnOperation o:
                    return new[] { "ALTER TABLE " + Table(o.Table) + " ADD COLUMN " + Column(o.Column) };
                case DropColumnOperation o:
                    return new[] { "ALTER TABLE " + Table(o.Table) + " DROP COLUMN " + Quote(o.Name) };
                case AddForeignKeyOperation o:
                    return new[] { "ALTER TABLE " + Table(o.DependentTable) + " ADD CONSTRAINT " + Quote(o.Name)
                        + " FOREIGN KEY (" + Names(o.DependentColumns) + ") REFERENCES " + Table(o.PrincipalTable)
                        + " (" + Names(o.PrincipalColumns) + ")" + (o.CascadeDelete ? " ON DELETE CASCADE" : "") };
                case DropForeignKeyOperation o:
                    return new[] { "ALTER TABLE " + Table(o.DependentTable) + " DROP FOREIGN KEY " + Quote(o.Name) };
                case CreateIndexOperation o:
                    return new[] { "CREATE " + (o.IsUnique ? "UNIQUE " : "") + "INDEX " + Quote(o.Name) + " ON " + Table(o.Table) + " (" + Names(o.Columns) + ")" };
                case DropIndexOperation o:
                    return new[] { "DROP INDEX " + Quote(o.Name) + " ON " + Table(o.Table) };
                case SqlOperation o:
                    return new[] { o.Sql };
                case HistoryOperation o:
                    return o.CommandTrees.Select(tree => new MySqlSqlGenerator(null).Generate(tree));
                default:
                    throw new NotSupportedException("The migration operation " + operation.GetType().Name + " is not supported.");
            }
        }

        /// <summary>The table's name without EF's schema prefix such as "dbo.".</summary>
        private static string Table(string name)
        {
            return Quote(name.Substring(name.LastIndexOf('.') + 1));
        }

        private static string Names(IEnumerable<string> names)
        {
            return string.Join(", ", names.Select(Quote));
        }

        /// <summary>
        /// The column's default value is never written here, while MySQL's own generator adds a
        /// DEFAULT clause for it.
        /// </summary>
        private static string Column(ColumnModel column)
        {
            return Quote(column.Name) + " " + StoreType(column) + (column.IsNullable == false ? " NOT NULL" : " NULL")
                + (column.IsIdentity ? " AUTO_INCREMENT" : "");
        }

        /// <summary>
        /// Only these five kinds map here, and any other throws. MySQL's own generator also maps
        /// kinds such as Int64, Decimal, Double and Guid.
        /// </summary>
        private static string StoreType(ColumnModel column)
        {
            switch (column.Type)
            {
                case PrimitiveTypeKind.Int32:
                    return "int";
                case PrimitiveTypeKind.Boolean:
                    return "tinyint(1)";
                case PrimitiveTypeKind.DateTime:
                    return "datetime";
                case PrimitiveTypeKind.Binary:
                    return "longblob";
                case PrimitiveTypeKind.String:
                    return column.MaxLength.HasValue ? "varchar(" + column.MaxLength + ")" : "longtext";
                default:
                    throw new NotSupportedException("The column type " + column.Type + " is not supported.");
            }
        }
    }
}
