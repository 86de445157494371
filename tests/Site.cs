using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using EPiServer.Install.CMS.Modules.CmdLets;
using EPiServer.Upgrade.CMS5;
using Microsoft.Data.Sqlite;
using Xunit;

// The cmdlets share the CMS stand-in of their process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EPiServer.Upgrade.Tests
{
    /// <summary>
    /// A site as users make one: a folder under IIS_SITES_ROOT holding web.config and the SQLite
    /// database made from cms.sql, filled with the given rows.
    /// </summary>
    internal class Site
    {
        private static readonly string SitesRoot = Directory.CreateTempSubdirectory().FullName;

        public readonly string Name = Guid.NewGuid().ToString("N");

        public Site(string providerName, string sql)
        {
            Environment.SetEnvironmentVariable("IIS_SITES_ROOT", SitesRoot);
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "web.config"), "<configuration><connectionStrings><add name=\"EPiServerDB\" connectionString=\"Data Source="
                + Path.Combine(Folder, "cms.db") + "\" providerName=\"" + providerName + "\" /></connectionStrings></configuration>");
            using (var connection = Open())
            {
                var command = connection.CreateCommand();
                command.CommandText = File.ReadAllText("cms.sql") + sql;
                command.ExecuteNonQuery();
            }
        }

        public string Folder
        {
            get { return Path.Combine(SitesRoot, Name); }
        }

        /// <summary>
        /// The rows of the query, each as its values joined by '|'.
        /// </summary>
        public string[] Rows(string sql)
        {
            using (var connection = Open())
            {
                var command = connection.CreateCommand();
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                {
                    var rows = new List<string>();
                    while (reader.Read())
                    {
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
                    }
                    return rows.ToArray();
                }
            }
        }

        /// <summary>
        /// Runs the script in PowerShell after Import-Module of both modules, as a user would.
        /// </summary>
        public static PowerShell Run(string script)
        {
            var powerShell = Shell(script);
            powerShell.Invoke();
            return powerShell;
        }

        public static PowerShell Shell(string script)
        {
            return PowerShell.Create().AddScript("Import-Module '" + typeof(UpgradeXFormsCmdlet).Assembly.Location + "', '"
                + typeof(SetLongStringSettings).Assembly.Location + "' -DisableNameChecking\n" + script);
        }

        /// <summary>
        /// A Guid whose first field is the number.
        /// </summary>
        public static string Id(int number)
        {
            return new Guid(number, 0, 0, new byte[8]).ToString();
        }

        private SqliteConnection Open()
        {
            var connection = new SqliteConnection("Data Source=" + Path.Combine(Folder, "cms.db"));
            connection.Open();
            return connection;
        }
    }
}
