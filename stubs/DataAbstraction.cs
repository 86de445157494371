// Stand-in for the CMS's page types and property definitions, kept in the site's database
// (tblPageType, tblPageDefinition); a dynamic property's definition has no page type.
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Stubs;

namespace EPiServer.DataAbstraction
{
    public class PageType
    {
        private long _id;

        public IEnumerable<PageDefinition> Definitions
        {
            get
            {
                return PageDefinition.List("fkPageTypeID = @p0", _id);
            }
        }

        public static IEnumerable<PageType> List()
        {
            using (var connection = CmsSite.Open())
            {
                return CmsSite.Query(connection.CreateCommand(), "SELECT pkID FROM tblPageType").Select(row => new PageType { _id = (long)row[0] }).ToList();
            }
        }
    }

    public class PageDefinition
    {
        private long _id;

        public int LongStringSettings { get; set; }

        public Guid SettingsID { get; set; }

        public static IEnumerable<PageDefinition> ListDynamic()
        {
            return List("fkPageTypeID IS NULL");
        }

        internal static List<PageDefinition> List(string condition, params object[] values)
        {
            using (var connection = CmsSite.Open())
            {
                return CmsSite.Query(connection.CreateCommand(), "SELECT pkID, LongStringSettings, SettingsID FROM tblPageDefinition WHERE " + condition, values)
                    .Select(row => new PageDefinition
                    {
                        _id = (long)row[0],
                        LongStringSettings = Convert.ToInt32(row[1]),
                        SettingsID = row[2] is string settingsId ? Guid.Parse(settingsId) : Guid.Empty
                    }).ToList();
            }
        }

        public void Save()
        {
            using (var connection = CmsSite.Open())
            {
                CmsSite.Execute(connection.CreateCommand(), "UPDATE tblPageDefinition SET LongStringSettings = @p0, SettingsID = @p1 WHERE pkID = @p2",
                    LongStringSettings, SettingsID == Guid.Empty ? null : (object)SettingsID, _id);
            }
        }
    }
}
