using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using EPiServer.BaseLibrary;
using EPiServer.Data;
using EPiServer.Data.Cache;
using EPiServer.Data.Dynamic.Providers;
using EPiServer.Implementation;
using EPiServer.Install;
using EPiServer.Install.CMS.Common;
using EPiServer.Install.Common.Cmdlets;
using EPiServer.Install.WebServer;
using EPiServer.XForms;
using ISession = EPiServer.BaseLibrary.ISession;
using System.Management.Automation;
using EPiServer.Install.Common.AppDomains;
using System.Configuration.Install;

namespace EPiServer.Upgrade.CMS5
{
    class XFormUpgrader : EPiServerCMSWrapper
    {
        string _connectionString;
        string _dbProviderName;
        bool _oracle;

        internal XFormUpgrader(string connectionString, string dbProviderName, bool oracle)
        {
            _connectionString = connectionString;
            _dbProviderName = dbProviderName;
            _oracle = oracle;
        }

        public override void Install()
        {
            var dataStoreProvider = DataStoreProvider.CreateInstance() as DbDataStoreProvider;
            var hasError = false;

            if (dataStoreProvider == null)
            {
                throw new NotSupportedException(string.Format("Migration of XForms data can only be done when the Dynamic Data Store provider dervies from {0}", 
                    typeof(DbDataStoreProvider).FullName));
            }

            ISession session = GetSession(_oracle);
            if (!(session is ISupportExternalTransaction))
            {
                throw new NotSupportedException(string.Format("Migration of XForms data can only be done when the Object Store provider supports {0}", 
                    typeof(ISupportExternalTransaction).FullName));
            }

            // Some weirdness....since XForm definitions are stored in the Object Store we need the correct database connection
            // for the Object Store provider. When we are upgrading Simple Address and Free Text Choice data the Cache Object Store provider is 
            // set as the default implementation and its settings are not correct since they are based on configuration settings in the web.config file. 

            // Convert to a localdatabase database provider instance if its the default CacheObjectStore provider
            var objStore = Context.Repository.DefaultObjectStore;
            // The cache store's settings come from web.config and point to the wrong database
            // during the upgrade, so it is replaced by a direct store on the upgrade connection
            // string.
            if (objStore is CacheObjectStore)
            {
                if (_oracle)
                    Context.Repository.DefaultObjectStore = new OracleObjectStore("localdatabase", _connectionString);
                else
                    Context.Repository.DefaultObjectStore = new SqlObjectStore("localdatabase", _connectionString);
            }

            // Caching is turned off so items loaded here are read from the database and not from
            // stale cached copies.
            CacheProvider.Instance = new NullCacheProvider();
            DbProviderFactory dbProviderFactory = DbProviderFactories.GetFactory(_dbProviderName);

            double stepCounter = 0;
            using (var connection = dbProviderFactory.CreateConnection())
            {
                connection.ConnectionString = _connectionString;
                connection.Open();

                Dictionary<Guid, XFormFolder> formFolders = new Dictionary<Guid, XFormFolder>();
                List<Guid> formIdList = new List<Guid>();
                var rowCount = 0;
                var actionCounter = 1;

                // First pass: copy every XForm definition into the new store. formIdList ends up
                // holding only the ids whose save failed, and the later passes rely on it to skip
                // those forms.
                using (var reader = ReadXFormItems(connection, _oracle, "XForm", out rowCount))
                {
                    if (rowCount > 0)
                    {
                        // With no rows the step keeps its previous value but the loop never adds it.
                        stepCounter = 100.0 / rowCount;
                    }

                    while (reader.Read())
                    {
                        // A fresh session for each item keeps one item's failure from affecting
                        // the session state of the next.
                        var session2 = GetSession(_oracle);

                        try
                        {
                            var xform = (XForm)GetItemFromReader(reader, session2);

                            // Keep track of all XForm definitions that could not be upgraded as they should not be deleted from the Object Store
                            formIdList.Add((Guid)xform.Id);

                            ProgressWrapper.WriteProgress(ProgressType.Information, string.Format("Upgrading XForm - {0} of {1} with Id {2}", actionCounter++, rowCount, xform.Id));

                            // In the earlier releases of CMS5 the XForm folder was not a true data store folder type and it was instead
                            // stored as a relation directly under the root XForms folder. In the 5.1 release the folder was changed to an XFormFolder
                            // which is derived from ContainerItem. For the item to be treated as a ContainerItem we need to create a new item of this 
                            // type and replace the relation with this new item. Of course we need to be careful that its only done once for multiple
                            // instances of the same folder name.
                            IItem folderItem = session2.RelatedItemsTo(xform.Id).FirstOrDefault();
                            // Only a relation to something other than the root "/xform" folder
                            // counts as a folder. Definitions under the root get XFormFolder.Root
                            // below.
                            if (folderItem != null && string.Compare(folderItem.Name, "/xform") != 0)
                            {
                                // Does the folder already exist......obect comparision does work with Guid
                                Guid formFolderId = (Guid)folderItem.Id;
                                // Several forms can share one old folder. The dictionary is keyed
                                // by the old folder Guid so each XFormFolder is created only once
                                // and then reused.
                                if (formFolders.ContainsKey(formFolderId))
                                {
                                    xform.Folder = formFolders[formFolderId];
                                }
                                else
                                {
                                    var xformFolder = XFormFolder.Create((Guid)folderItem.Id, folderItem.Name);
                                    // The new identity keeps the old folder's external Guid, so
                                    // later lookups in formFolders by folderItem.Id still match.
                                    xformFolder.Id = Identity.NewIdentity(xformFolder.Id.ExternalId);
                                    formFolders.Add(xformFolder.Id.ExternalId, xformFolder);
                                    xform.Folder = xformFolder;
                                }
                            }

                            // Make sure that the folder has been setup
                            if (xform.Folder == null)
                            {
                                // XForm does not have a folder so just put it under the top level root folder
                                xform.Folder = XFormFolder.Root;
                            }

                            xform.Save();

                            // Remove the id as the xform has been upgraded, if there was an error it will not get saved
                            // with the result that we will not be able to delete it from the Object Store.
                            formIdList.Remove((Guid)xform.Id);
                        }
                        catch (Exception e)
                        {
                            ProgressWrapper.WriteProgress(e, "An error occurred upgrading an XForm or Folder");
                            hasError = true;
                        }
                        session2.Close();

                        // Update the progress bar 
                        ProgressWrapper.AddProgressPercentComplete(Convert.ToInt32(stepCounter));
                    }
                }

                // Reset before the posts pass so the progress messages count from 1 again and
                // rowCount reflects only XFormData rows.
                rowCount = 0;
                actionCounter = 1;

                // Second pass: each post runs in its own connection and transaction, so one
                // failing post is rolled back alone and the rest continue.
                using (var reader2 = ReadXFormItems(connection, _oracle, "EPiServer.XForms.XFormData", out rowCount))
                {
                    if (rowCount > 0)
                    {
                        stepCounter = 100.0 / rowCount;
                    }

                    while (reader2.Read())
                    {
                        // A separate connection is used because the outer connection still has the
                        // reader open while this transaction writes.
                        using (var conn = dbProviderFactory.CreateConnection())
                        {
                            conn.ConnectionString = _connectionString;
                            conn.Open();

                            // The same transaction is used for the save in the new store and for
                            // the delete in the Object Store, so a post is never saved without
                            // being removed, or removed without being saved.
                            IDbTransaction dbTran = conn.BeginTransaction();
                            var session2 = GetSession(_oracle);

                            try
                            {
                                // The transaction must match the provider type the Object Store
                                // session expects; otherwise the check throws, the catch rolls
                                // back and the post is flagged as an error.
                                if (_oracle)
                                {
                                    if (dbTran.GetType().FullName != "Oracle.DataAccess.Client.OracleTransaction")
                                        throw new NotSupportedException("Dynamic Data Store provider is not using Oracle.DataAccess.Client.OracleTransaction");
                                }
                                else
                                {
                                    if (!(dbTran is System.Data.SqlClient.SqlTransaction))
                                        throw new NotSupportedException("Dynamic Data Store provider is not using Oracle.DataAccess.Client.OracleTransaction");
                                }

                                // Set the external database transaction to be used by the Object Store provider
                                ((ISupportExternalTransaction)session2).SetExternalTransaction(dbTran);

                                var xformData = (XFormData)GetItemFromReader(reader2, session2);

                                // Posts of a form whose definition failed are left in place. The
                                // continue leaves dbTran uncommitted, and it is discarded when the
                                // connection is disposed.
                                if (formIdList.Contains(xformData.FormId))
                                {
                                    ProgressWrapper.WriteProgress(ProgressType.Error,
                                        string.Format("XForm post cannot be upgraded as its XForm definition failed to upgrade. XForm ID: {0}",
                                            xformData.FormId.ToString()));

                                    continue;
                                }

                                ProgressWrapper.WriteProgress(ProgressType.Information,
                                    string.Format("Upgrading XForm Post - {0} of {1} with Id {2}", actionCounter++, rowCount, xformData.Id));

                                xformData.Save(dbTran);

                                var relatedItems = session2.RelatedItemsTo(xformData.Id);

                                // Relations to the post are removed before the item is deleted.
                                foreach (var item in relatedItems)
                                {
                                    session2.RemoveRelation(item.Id, xformData.Id);
                                }

                                // Delete the underlying items
                                session2.Delete(xformData.Id);

                                // Commit the database transaction
                                dbTran.Commit();
                            }
                            catch (Exception e)
                            {
                                dbTran.Rollback();

                                ProgressWrapper.WriteProgress(e, "An error occurred upgrading an XForm post");
                                hasError = true;
                            }
                            finally
                            {
                                session2.Close();
                            }

                            // Update the progress bar 
                            ProgressWrapper.AddProgressPercentComplete(Convert.ToInt32(stepCounter));
                        }
                    }
                }

                rowCount = 0;
                actionCounter = 1;

                // Third pass: delete from the Object Store only the definitions that were saved in
                // the first pass. This must run after the posts pass, because posts are skipped by
                // checking formIdList and the definitions must stay until their posts are handled.
                using (var reader = ReadXFormItems(connection, _oracle, "XForm", out rowCount))
                {
                    if (rowCount > 0)
                    {
                        stepCounter = 100.0 / rowCount;
                    }

                    while (reader.Read())
                    {
                        var session2 = GetSession(_oracle);
                        session2.BeginTransaction();

                        try
                        {
                            var xform = (XForm)GetItemFromReader(reader, session2);

                            // A definition that failed to save is kept in the Object Store so a
                            // rerun can pick it up. The transaction begun above is closed in
                            // finally without a commit or rollback.
                            if (formIdList.Contains((Guid)xform.Id))
                            {
                                ProgressWrapper.WriteProgress(ProgressType.Warning, string.Format("XForm has not been deleted from the Object Store as it could not be upgraded. Fix the problem with the XForm and run the program again. XForm ID: {0}", ((Guid)xform.Id).ToString()));
                                continue;
                            }

                            ProgressWrapper.WriteProgress(ProgressType.Information, string.Format("Deleting XForm from Object Store - {0} of {1} with Id {2}", actionCounter++, rowCount, xform.Id));

                            var relatedItems = session2.RelatedItemsTo(xform.Id);

                            foreach(var item in relatedItems)
                            {
                                session2.RemoveRelation(item.Id, xform.Id);
                            }

                            // Delete the underlying items
                            session2.Delete(xform.Id);
                            session2.CommitTransaction();
                        }
                        catch (Exception e)
                        {
                            session2.RollbackTransaction();

                            ProgressWrapper.WriteProgress(e, "An error occurred deleting an XForm from the Object Store");
                            hasError = true;
                        }
                        finally
                        {
                            session2.Close();
                        }

                        // Update the progress bar 
                        ProgressWrapper.AddProgressPercentComplete(Convert.ToInt32(stepCounter));
                    }
                }

                // Now delete the top level XForms folder and all other folders that have not been deleted
                var session3 = GetSession(_oracle);
                session3.BeginTransaction();

                try
                {
                    var xformsFolder = session3.LoadPath("/xForm");
                    if (xformsFolder != null)
                    {
                        var relatedItems = session3.RelatedItemsFrom(xformsFolder.Id);
                        actionCounter = 1;

                        if (relatedItems.Count() > 0)
                        {
                            stepCounter = 100.0 / relatedItems.Count();
                        }

                        foreach (var item in relatedItems)
                        {
                            // XForm items still related here are definitions that failed to
                            // upgrade; they are skipped and not deleted with the folder.
                            if (!(item is XForm))
                            {
                                ProgressWrapper.WriteProgress(ProgressType.Information,
                                    string.Format("Deleting XForm Folder from Object Store - {0} of {1} with Id {2}",
                                        actionCounter++, relatedItems.Count(), item.Id));

                                // Folders that no form referenced are still registered, keyed by
                                // their old Guid, to match the entries added in the first pass.
                                if (!formFolders.ContainsKey((Guid)item.Id))
                                {
                                    var xformFolder = XFormFolder.Create((Guid)item.Id, item.Name);
                                    formFolders.Add(xformFolder.Id.ExternalId, xformFolder);
                                }

                                session3.RemoveRelation(xformsFolder.Id, item.Id);
                                session3.Delete(item.Id);
                            }
                            
                            // Update the progress bar 
                            ProgressWrapper.AddProgressPercentComplete(Convert.ToInt32(stepCounter));
                        }

                        // Deleting the root folder after its children leaves no dangling relations
                        // from it.
                        session3.Delete(xformsFolder.Id);
                        session3.CommitTransaction();
                    }
                }
                catch (Exception e)
                {
                    session3.RollbackTransaction();

                    ProgressWrapper.WriteProgress(e, "An error occurred deleting an XForm Folder from the Object Store");
                    hasError = true;
                }
                finally
                {
                    session3.Close();
                }
            }

            // Errors are collected across all passes so every item is tried. A single exception at
            // the end marks the whole run as failed.
            if (hasError)
            {
                throw new ApplicationException("Completed with errors - see Additional Information window");
            }
        }

        /// <summary>
        /// Loads an Object Store item by the pkId column of the current reader row. The caller
        /// casts the result to the expected type.
        /// </summary>
        protected object GetItemFromReader(IDataReader reader, ISession session)
        {
            var id = reader["pkId"];

            return session.Load(id);
        }

        /// <summary>
        /// On Oracle the session is bound explicitly to the DefaultObjectStore set in Install. The
        /// SQL path uses the current context's default repository session.
        /// </summary>
        protected ISession GetSession(bool isOracle)
        {
            if (isOracle)
            {
                return Context.Repository.CreateSession(Context.Repository.DefaultObjectStore.ObjectStoreId);
            }
            else
            {
                return Context.Current.Repository.CreateSession();
            }
        }

        /// <summary>
        /// Returns the number of matching rows in count, then opens a reader over the same rows.
        /// Oracle uses ":" bind syntax while SQL Server uses "@", so the parameter name and the
        /// query text differ for each.
        /// </summary>
        protected IDataReader ReadXFormItems(IDbConnection dbConnection, bool isOracle, string schemaName, out int count)
        {
            var command = dbConnection.CreateCommand();
            command.CommandType = CommandType.Text;

            var parameter = command.CreateParameter();
            parameter.ParameterName = isOracle ? "schemaName" : "@schemaName";
            parameter.Value = schemaName;
            command.Parameters.Add(parameter);

            if (isOracle)
            {
                command.CommandText = "SELECT COUNT(*) FROM tblItem INNER JOIN tblSchema ON tblSchema.pkID = tblItem.fkSchemaId WHERE tblSchema.SchemaId = :schemaName";
                
                count = int.Parse(command.ExecuteScalar().ToString());
                
                command.CommandText = "SELECT tblItem.pkID, tblItem.Name, tblSchema.SchemaId as schemaName, tblSchema.pkID as schemaId FROM tblItem INNER JOIN tblSchema ON tblSchema.pkID = tblItem.fkSchemaId WHERE tblSchema.SchemaId = :schemaName";

                return command.ExecuteReader();
            }
            else
            {
                // NOLOCK lets the reader see rows while other connections in the posts pass are
                // deleting them inside their own transactions; without it those deletes could
                // block against this open reader.
                command.CommandText = "SELECT COUNT(*) FROM tblItem WITH (NOLOCK) INNER JOIN tblSchema WITH (NOLOCK) ON tblSchema.pkID = tblItem.fkSchemaId WHERE tblSchema.SchemaId = @schemaName";

                count = int.Parse(command.ExecuteScalar().ToString());
                
                command.CommandText = "SELECT tblItem.pkID, tblItem.Name, tblSchema.SchemaId as schemaName, tblSchema.pkID as schemaId FROM tblItem WITH (NOLOCK) INNER JOIN tblSchema WITH (NOLOCK) ON tblSchema.pkID = tblItem.fkSchemaId WHERE tblSchema.SchemaId = @schemaName";

                return command.ExecuteReader();
            }
        }
    }

    [Cmdlet("Upgrade", "EPiXForms", SupportsShouldProcess = true)]
    public class UpgradeXFormsCmdlet : InstallationCmdlet
    {
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, Position = 0), ValidateNotNullOrEmpty]
        public WebApplication SelectedSite { get; set; }

        protected override void ProcessRecord()
        {
            CrossDomainProgressWrapper cxProgressWrapper = new CrossDomainProgressWrapper(InstallationManager);

            cxProgressWrapper.WriteProgress(ProgressType.Information, "Initalizing CMS Site in AppDomain");

            // To be safe we refresh the site object to get the connection string updated by the installer of the content database in case Partial Trust
            // is being used. The sequence is that the configuration settings are changed before the connection string is read from configuration in the 
            // appdomain below.
            // For reasons we only see on the Simple Address/Free Text migration both data providers are changed in the same Wizard step resulting in the
            // configuration settings loosing the updated connection string.
            // However, for XForms we need to get the Object Store database connection string setup. OracleObjectStore is already the default provider 
            // while MS SQL is the CacheObjectStore. We do this here for all normal cases since this is the first chance we have to read the setting after it has
            // been updated in a Wizard step in case the user had to cancel to correct an error.

            var oracle = SelectedSite.SiteDbProvider.IndexOf("oracle", StringComparison.InvariantCultureIgnoreCase) > -1;
            // On Oracle the site is reloaded from IIS so the connection string updated in an
            // earlier wizard step is picked up before the AppDomain reads it.
            if (oracle)
                SelectedSite = (new IIS()).GetWebApplication(SelectedSite.SiteName, SelectedSite.ApplicationName);

            RunInAppDomainInstaller appDomainInstaller = new RunInAppDomainInstaller(true,     // shadow copy
                InstallationManager,
                SelectedSite);

            // The arguments must follow the XFormUpgrader constructor order: connection string,
            // provider name, oracle flag.
            appDomainInstaller.CreateAndAddInstaller<XFormUpgrader>(new object[] { SelectedSite.SiteDbConnectionString, 
                                                            SelectedSite.SiteDbProvider,
                                                            oracle});

            InstallationManager.Install(appDomainInstaller);
        }
    }
}
