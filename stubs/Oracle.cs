// Stand-in for Oracle's ADO.NET driver with an Oracle server: the connection hands its SQL to the
// SQLite database that its connection string names.
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Oracle.DataAccess.Client
{
    public class OracleClientFactory : DbProviderFactory
    {
        public static readonly OracleClientFactory Instance = new OracleClientFactory();

        public override DbConnection CreateConnection()
        {
            return new OracleConnection();
        }
    }

    public class OracleConnection : SqliteConnection
    {
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new OracleTransaction(this, (SqliteTransaction)base.BeginDbTransaction(isolationLevel));
        }
    }

    /// <summary>
    /// Wraps the SQLite transaction, in which the connection enlists each command it creates.
    /// </summary>
    public class OracleTransaction : DbTransaction
    {
        private readonly OracleConnection _connection;
        private readonly SqliteTransaction _transaction;

        internal OracleTransaction(OracleConnection connection, SqliteTransaction transaction)
        {
            _connection = connection;
            _transaction = transaction;
        }

        public override IsolationLevel IsolationLevel
        {
            get { return _transaction.IsolationLevel; }
        }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
        }

        public override void Commit()
        {
            _transaction.Commit();
        }

        public override void Rollback()
        {
            _transaction.Rollback();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _transaction.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
