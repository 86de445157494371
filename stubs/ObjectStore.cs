// Stand-in for the CMS's Object Store: items are rows of tblItem of a schema of tblSchema, and
// relations rows of tblRelation, in the database of the store's connection string. A session's own
// transaction keeps its writes until CommitTransaction, so that it holds no SQLite write lock while
// other connections write, as SQL Server's row locks let them; a session given an external
// transaction runs its commands in it.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using EPiServer.BaseLibrary;
using EPiServer.Stubs;
using EPiServer.XForms;
using Microsoft.Data.Sqlite;

namespace EPiServer.BaseLibrary
{
    public interface IItem
    {
        object Id { get; }

        string Name { get; }
    }

    public interface ISession
    {
        object Load(object id);

        IItem LoadPath(string path);

        IEnumerable<IItem> RelatedItemsTo(object id);

        IEnumerable<IItem> RelatedItemsFrom(object id);

        void RemoveRelation(object fromId, object toId);

        void Delete(object id);

        void BeginTransaction();

        void CommitTransaction();

        void RollbackTransaction();

        void Close();
    }

    public interface ISupportExternalTransaction
    {
        void SetExternalTransaction(IDbTransaction transaction);
    }

    public abstract class ObjectStore
    {
        protected ObjectStore(string objectStoreId, string connectionString)
        {
            ObjectStoreId = objectStoreId;
            ConnectionString = connectionString;
        }

        public string ObjectStoreId { get; private set; }

        internal string ConnectionString { get; private set; }
    }

    public class Repository
    {
        private readonly Dictionary<string, ObjectStore> _objectStores = new Dictionary<string, ObjectStore>();
        private ObjectStore _defaultObjectStore;

        public ObjectStore DefaultObjectStore
        {
            get
            {
                return _defaultObjectStore;
            }
            set
            {
                _defaultObjectStore = value;
                _objectStores[value.ObjectStoreId] = value;
            }
        }

        public ISession CreateSession()
        {
            return CreateSession(DefaultObjectStore.ObjectStoreId);
        }

        public ISession CreateSession(string objectStoreId)
        {
            return new Implementation.Session(_objectStores[objectStoreId].ConnectionString);
        }
    }

    public static class Context
    {
        public static Repository Repository { get; } = new Repository();

        public static CurrentContext Current { get; } = new CurrentContext();
    }

    public class CurrentContext
    {
        public Repository Repository
        {
            get { return Context.Repository; }
        }
    }
}

namespace EPiServer.Implementation
{
    /// <summary>
    /// The site's default store, set up from web.config.
    /// </summary>
    public class CacheObjectStore : ObjectStore
    {
        public CacheObjectStore(string objectStoreId, string connectionString) : base(objectStoreId, connectionString)
        {
        }
    }

    public class SqlObjectStore : ObjectStore
    {
        public SqlObjectStore(string objectStoreId, string connectionString) : base(objectStoreId, connectionString)
        {
        }
    }

    public class OracleObjectStore : ObjectStore
    {
        public OracleObjectStore(string objectStoreId, string connectionString) : base(objectStoreId, connectionString)
        {
        }
    }

    /// <summary>
    /// A plain item, such as a folder.
    /// </summary>
    internal class Item : IItem
    {
        public object Id { get; set; }

        public string Name { get; set; }
    }

    internal class Session : ISession, ISupportExternalTransaction
    {
        private const string SelectItems = "SELECT tblItem.pkID, tblItem.Name, tblSchema.SchemaId, tblItem.FormId, tblItem.Data FROM tblItem INNER JOIN tblSchema ON tblSchema.pkID = tblItem.fkSchemaId ";
        private readonly string _connectionString;
        private SqliteConnection _connection;
        private IDbTransaction _externalTransaction;
        private List<Tuple<string, object[]>> _pendingWrites;

        public Session(string connectionString)
        {
            _connectionString = connectionString;
        }

        public void SetExternalTransaction(IDbTransaction transaction)
        {
            _externalTransaction = transaction;
        }

        public object Load(object id)
        {
            return Items("WHERE tblItem.pkID = @p0", id).FirstOrDefault();
        }

        /// <summary>
        /// Finds the item by its name, without regard to case as SQL Server's default collation.
        /// </summary>
        public IItem LoadPath(string path)
        {
            return Items("WHERE tblItem.Name = @p0 COLLATE NOCASE", path).FirstOrDefault();
        }

        public IEnumerable<IItem> RelatedItemsTo(object id)
        {
            return Items("INNER JOIN tblRelation ON tblRelation.FromId = tblItem.pkID WHERE tblRelation.ToId = @p0", id);
        }

        public IEnumerable<IItem> RelatedItemsFrom(object id)
        {
            return Items("INNER JOIN tblRelation ON tblRelation.ToId = tblItem.pkID WHERE tblRelation.FromId = @p0", id);
        }

        public void RemoveRelation(object fromId, object toId)
        {
            Write("DELETE FROM tblRelation WHERE FromId = @p0 AND ToId = @p1", fromId, toId);
        }

        /// <summary>
        /// Deletes the item and the relations that it is part of.
        /// </summary>
        public void Delete(object id)
        {
            Write("DELETE FROM tblRelation WHERE FromId = @p0 OR ToId = @p0", id);
            Write("DELETE FROM tblItem WHERE pkID = @p0", id);
        }

        public void BeginTransaction()
        {
            _pendingWrites = new List<Tuple<string, object[]>>();
        }

        public void CommitTransaction()
        {
            List<Tuple<string, object[]>> writes = _pendingWrites;
            _pendingWrites = null;
            using (IDbTransaction transaction = Connection().BeginTransaction())
            {
                foreach (var write in writes)
                {
                    Write(write.Item1, write.Item2);
                }
                transaction.Commit();
            }
        }

        public void RollbackTransaction()
        {
            _pendingWrites = null;
        }

        public void Close()
        {
            _connection?.Dispose();
        }

        private IDbConnection Connection()
        {
            if (_externalTransaction != null)
            {
                return _externalTransaction.Connection;
            }
            return _connection ?? (_connection = CmsSite.Open(_connectionString));
        }

        private void Write(string sql, params object[] values)
        {
            if (_pendingWrites != null)
            {
                _pendingWrites.Add(Tuple.Create(sql, values));
            }
            else
            {
                CmsSite.Execute(Connection().CreateCommand(), sql, values);
            }
        }

        /// <summary>
        /// Gives an XForm for the schema XForm, an XFormData for a post and a plain item for any other.
        /// </summary>
        private List<IItem> Items(string condition, object id)
        {
            return CmsSite.Query(Connection().CreateCommand(), SelectItems + condition, id).Select(row =>
            {
                var itemId = Guid.Parse((string)row[0]);
                var name = row[1] as string;
                switch ((string)row[2])
                {
                    case "XForm":
                        return new XForm { Id = itemId, Name = name };
                    case "EPiServer.XForms.XFormData":
                        return new XFormData { Id = itemId, Name = name, FormId = Guid.Parse((string)row[3]), Data = row[4] as string };
                    default:
                        return (IItem)new Item { Id = itemId, Name = name };
                }
            }).ToList();
        }
    }
}

namespace EPiServer.Data.Cache
{
    public abstract class CacheProvider
    {
        public static CacheProvider Instance { get; set; }
    }

    /// <summary>
    /// Caches nothing; the stand-in's sessions always read the database.
    /// </summary>
    public class NullCacheProvider : CacheProvider
    {
    }
}
