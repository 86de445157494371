// Stand-in for the CMS's start for a site: the CMS keeps its data in the site's SQLite database, the
// file that the EPiServerDB connection string ("Data Source=<file>") of the site's web.config names.
// Its tables are in cms.sql. SQLite has no Guid type, so Guids are kept as text.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml;
using EPiServer.BaseLibrary;
using EPiServer.Implementation;
using Microsoft.Data.Sqlite;

namespace EPiServer.Stubs
{
    public static class CmsSite
    {
        private static string _connectionString;

        /// <summary>
        /// Starts the CMS for the site in the folder, from the folder's web.config.
        /// </summary>
        public static void Initialize(string siteDirectory)
        {
            _connectionString = ReadConnectionString(siteDirectory).GetAttribute("connectionString");
            Context.Repository.DefaultObjectStore = new CacheObjectStore("default", _connectionString);
        }

        /// <summary>
        /// The EPiServerDB connection string element of the web.config in the site's folder.
        /// </summary>
        public static XmlElement ReadConnectionString(string siteDirectory)
        {
            var webConfig = new XmlDocument();
            webConfig.Load(Path.Combine(siteDirectory, "web.config"));
            return (XmlElement)webConfig.SelectSingleNode("/configuration/connectionStrings/add[@name='EPiServerDB']");
        }

        internal static SqliteConnection Open()
        {
            return Open(_connectionString);
        }

        internal static SqliteConnection Open(string connectionString)
        {
            var connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection;
        }

        internal static int Execute(IDbCommand command, string sql, params object[] values)
        {
            return Prepare(command, sql, values).ExecuteNonQuery();
        }

        internal static List<object[]> Query(IDbCommand command, string sql, params object[] values)
        {
            var rows = new List<object[]>();
            using (IDataReader reader = Prepare(command, sql, values).ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
            }
            return rows;
        }

        /// <summary>
        /// Gives the command the SQL, with the values as the parameters @p0, @p1, ...
        /// </summary>
        private static IDbCommand Prepare(IDbCommand command, string sql, object[] values)
        {
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                IDbDataParameter parameter = command.CreateParameter();
                parameter.ParameterName = "@p" + i;
                parameter.Value = values[i] is Guid ? values[i].ToString() : values[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }
    }
}
