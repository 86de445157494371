// Stand-in for the CMS's Dynamic Data Store: each store's definition is its rows of
// tblStoreMapping, one a mapped property, and the store's own rows live in its TableName table
// with a StoreName column. The data store provider runs on the site's database.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using EPiServer.Data.Dynamic.Providers;
using EPiServer.Stubs;
using Microsoft.Data.Sqlite;

namespace EPiServer.Data
{
    public class Identity
    {
        public Guid ExternalId { get; private set; }

        public static Identity NewIdentity(Guid externalId)
        {
            return new Identity { ExternalId = externalId };
        }
    }
}

namespace EPiServer.Data.Dynamic
{
    public class ColumnInfo
    {
        public string Name { get; set; }

        public DbType DataType { get; set; }

        public bool Indexed { get; set; }
    }

    public class PropertyMap
    {
        public string PropertyName { get; set; }

        public Type PropertyType { get; set; }
    }

    public class InlinePropertyMap : PropertyMap
    {
        public ColumnInfo ColumnInfo { get; set; }
    }

    public class StoreDefinitionParameters
    {
        public string TableName { get; set; }

        public List<string> IndexNames { get; } = new List<string>();

        public Dictionary<string, string> ColumnNamesMap { get; } = new Dictionary<string, string>();
    }

    public class StoreDefinition
    {
        private List<InlinePropertyMap> _mappings;

        public string StoreName { get; private set; }

        public string TableName { get; private set; }

        public IEnumerable<InlinePropertyMap> InlineMappings
        {
            get { return _mappings; }
        }

        public IEnumerable<PropertyMap> ActiveMappings
        {
            get { return _mappings; }
        }

        public static IEnumerable<StoreDefinition> GetAll()
        {
            using (var connection = CmsSite.Open())
            {
                return CmsSite.Query(connection.CreateCommand(), "SELECT StoreName, TableName, PropertyName, PropertyType, ColumnName, DataType, Indexed FROM tblStoreMapping ORDER BY StoreName")
                    .GroupBy(row => (string)row[0])
                    .Select(store => new StoreDefinition
                    {
                        StoreName = store.Key,
                        TableName = (string)store.First()[1],
                        _mappings = store.Select(row => new InlinePropertyMap
                        {
                            PropertyName = (string)row[2],
                            PropertyType = Type.GetType((string)row[3], true),
                            ColumnInfo = new ColumnInfo { Name = (string)row[4], DataType = Enum.Parse<DbType>((string)row[5]), Indexed = (long)row[6] != 0 }
                        }).ToList()
                    }).ToList();
            }
        }

        /// <summary>
        /// Maps the store to the given properties: each keeps the column that the parameters name,
        /// else its current one, and its data type follows its .NET type.
        /// </summary>
        public void Remap(Dictionary<string, Type> propertyTypes, StoreDefinitionParameters parameters)
        {
            TableName = parameters.TableName;
            _mappings = propertyTypes.Select(property => new InlinePropertyMap
            {
                PropertyName = property.Key,
                PropertyType = property.Value,
                ColumnInfo = new ColumnInfo
                {
                    Name = parameters.ColumnNamesMap.TryGetValue(property.Key, out string column) ? column : _mappings.First(m => m.PropertyName == property.Key).ColumnInfo.Name,
                    DataType = ToDbType(property.Value),
                    Indexed = parameters.IndexNames.Contains(property.Key)
                }
            }).ToList();
        }

        /// <summary>
        /// Writes the definition through the provider's open transaction.
        /// </summary>
        public void CommitChanges(DbDataStoreProvider provider)
        {
            CmsSite.Execute(provider.CreateCommand(), "DELETE FROM tblStoreMapping WHERE StoreName = @p0", StoreName);
            foreach (var mapping in _mappings)
            {
                CmsSite.Execute(provider.CreateCommand(), "INSERT INTO tblStoreMapping (StoreName, TableName, PropertyName, PropertyType, ColumnName, DataType, Indexed) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                    StoreName, TableName, mapping.PropertyName, mapping.PropertyType.FullName, mapping.ColumnInfo.Name, mapping.ColumnInfo.DataType.ToString(), mapping.ColumnInfo.Indexed);
            }
        }

        private static DbType ToDbType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(Identity) || type == typeof(Guid))
            {
                return DbType.Guid;
            }
            // The TypeCode of a simple type has the name of its DbType.
            return Enum.TryParse(Type.GetTypeCode(type).ToString(), out DbType dbType) ? dbType : DbType.String;
        }
    }
}

namespace EPiServer.Data.Dynamic.Providers
{
    public abstract class DataStoreProvider
    {
        /// <summary>
        /// Gives the site's provider.
        /// </summary>
        public static DataStoreProvider CreateInstance()
        {
            return new SqlServerDataStoreProvider();
        }
    }

    public abstract class DbDataStoreProvider : DataStoreProvider
    {
        private SqliteConnection _connection;

        /// <summary>
        /// Runs the action in one transaction on the site's database: committed at its end, rolled
        /// back on an exception.
        /// </summary>
        public void ExecuteTransaction(Action action)
        {
            using (_connection = CmsSite.Open())
            using (var transaction = _connection.BeginTransaction())
            {
                OnOpened(_connection);
                action();
                transaction.Commit();
            }
        }

        /// <summary>
        /// Gives a command in the open transaction.
        /// </summary>
        public IDbCommand CreateCommand()
        {
            return _connection.CreateCommand();
        }

        protected abstract void OnOpened(SqliteConnection connection);
    }

    public class SqlServerDataStoreProvider : DbDataStoreProvider
    {
        /// <summary>
        /// Gives the connection SQL Server's RIGHT(text, n), which SQLite lacks.
        /// </summary>
        protected override void OnOpened(SqliteConnection connection)
        {
            connection.CreateFunction("RIGHT", (string text, int length) => text == null || text.Length <= length ? text : text.Substring(text.Length - length));
        }
    }
}
