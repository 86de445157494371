// Stand-in for the CMS's XForms in the new store: folders, forms and posts are rows of
// tblXFormFolder, tblXForm and tblXFormData in the site's database.
using System;
using System.Data;
using EPiServer.BaseLibrary;
using EPiServer.Data;
using EPiServer.Stubs;

namespace EPiServer.XForms
{
    public class XFormFolder
    {
        /// <summary>
        /// The top folder, a row of cms.sql.
        /// </summary>
        public static readonly XFormFolder Root = new XFormFolder { Id = Identity.NewIdentity(Guid.Empty) };

        public Identity Id { get; set; }

        /// <summary>
        /// Saves a new folder whose Id.ExternalId is the given Guid.
        /// </summary>
        public static XFormFolder Create(Guid id, string name)
        {
            using (var connection = CmsSite.Open())
            {
                CmsSite.Execute(connection.CreateCommand(), "INSERT INTO tblXFormFolder (pkID, Name) VALUES (@p0, @p1)", id, name);
            }
            return new XFormFolder { Id = Identity.NewIdentity(id) };
        }
    }

    public class XForm : IItem
    {
        public object Id { get; set; }

        public string Name { get; set; }

        public XFormFolder Folder { get; set; }

        public void Save()
        {
            using (var connection = CmsSite.Open())
            {
                CmsSite.Execute(connection.CreateCommand(), "INSERT OR REPLACE INTO tblXForm (pkID, fkFolderID, Name) VALUES (@p0, @p1, @p2)", Id, Folder.Id.ExternalId, Name);
            }
        }
    }

    public class XFormData : IItem
    {
        public object Id { get; set; }

        public string Name { get; set; }

        public Guid FormId { get; set; }

        public string Data { get; set; }

        /// <summary>
        /// Saves the post through the transaction.
        /// </summary>
        public void Save(IDbTransaction transaction)
        {
            CmsSite.Execute(transaction.Connection.CreateCommand(), "INSERT OR REPLACE INTO tblXFormData (pkID, fkFormID, Data) VALUES (@p0, @p1, @p2)", Id, FormId, Data);
        }
    }
}
