/*
 * Finds, in each Dynamic Data Store definition, inline mappings whose property type is
 * EPiServer.Data.Identity but whose column is a string, and rewrites those columns. For a store
 * with such mappings it requires a SqlServerDataStoreProvider. In one transaction it trims each
 * such column in that store's rows to its last characters and remaps the store from its active
 * mappings, committing through the same provider. Stores without such mappings are left untouched.
 */
using EPiServer.Data;
using EPiServer.Data.Dynamic;
using EPiServer.Data.Dynamic.Providers;
using EPiServer.Install.CMS.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace EPiServer.Upgrade.CMS5
{
    internal class DdsIdentityUpgrader : EPiServerCMSWrapper
    {
        public override void Install()
        {
            //store definitions
            foreach (StoreDefinition storeDefinition in StoreDefinition.GetAll())
            {
                //find mappings with type Identity
                List<InlinePropertyMap> mappingsToChange = new List<InlinePropertyMap>();
                foreach (InlinePropertyMap inlineMapping in storeDefinition.InlineMappings)
                {
                    // Both tests must hold: an identity property stored in a column of another
                    // data type is not collected.
                    if (inlineMapping.PropertyType.FullName == "EPiServer.Data.Identity" && inlineMapping.ColumnInfo.DataType == DbType.String)
                    {
                        mappingsToChange.Add(inlineMapping);
                    }
                }
                //if we have any, convert them
                if (mappingsToChange.Count > 0)
                {
                    SqlServerDataStoreProvider ddsProvider = DataStoreProvider.CreateInstance() as SqlServerDataStoreProvider;
                    // The throw happens before this store is touched, but stores handled earlier
                    // in the loop have already had their transactions run.
                    if (ddsProvider == null) { throw new NotSupportedException(string.Format("Migration of Dynamic Data Store identities can only be done when the Dynamic Data Store provider dervies from {0}", typeof(SqlServerDataStoreProvider).FullName)); }

                    //run all updates in a transaction
                    ddsProvider.ExecuteTransaction(delegate
                    {
                        //execute SQL statement to convert all identities
                        IDbCommand cmd = ddsProvider.CreateCommand();
                        cmd.CommandType = CommandType.Text;
                        StringBuilder sbStatement = new StringBuilder();
                        foreach (InlinePropertyMap mapping in mappingsToChange)
                        {
                            //will convert "EPiServer.Data.Identity.Database.dbo.Table.PK" to "PK"
                            sbStatement.AppendFormat(",{0} = RIGHT({0}, {1})", mapping.ColumnInfo.Name, Guid.Empty.ToString().Length);
                        }
                        // Drops the leading comma of the first assignment, giving "A = RIGHT(A,
                        // 36),B = RIGHT(B, 36)". mappingsToChange is never empty here.
                        sbStatement.Remove(0, 1);
                        // Table and column names are formatted into the SQL, while the store name
                        // is passed as a parameter. The where clause limits the update to this
                        // store's rows in a table that other stores may share.
                        cmd.CommandText = string.Format("update {0} set {1} where StoreName = @StoreName", storeDefinition.TableName, sbStatement.ToString());
                        IDbDataParameter storeNameParameter = cmd.CreateParameter();
                        storeNameParameter.ParameterName = "@StoreName";
                        storeNameParameter.Value = storeDefinition.StoreName;
                        cmd.Parameters.Add(storeNameParameter);
                        // 600 seconds.
                        cmd.CommandTimeout = 600;
                        cmd.ExecuteNonQuery();

                        //remap the store to the new data type
                        Dictionary<string, Type> newMappings = new Dictionary<string, Type>();
                        StoreDefinitionParameters newParameters = new StoreDefinitionParameters();
                        newParameters.TableName = storeDefinition.TableName;

                        // Every active mapping goes into the new map, not just the converted ones.
                        // Indexed inline columns keep their index names, and identity properties
                        // are left out of ColumnNamesMap, so their old column name is not passed
                        // on.
                        foreach (PropertyMap mapping in storeDefinition.ActiveMappings)
                        {
                            newMappings.Add(mapping.PropertyName, mapping.PropertyType);
                            InlinePropertyMap inlineMapping = mapping as InlinePropertyMap;
                            if (inlineMapping != null)
                            {
                                if (inlineMapping.ColumnInfo.Indexed)
                                {
                                    newParameters.IndexNames.Add(mapping.PropertyName);
                                }
                                if (inlineMapping.PropertyType.FullName != "EPiServer.Data.Identity")
                                {
                                    newParameters.ColumnNamesMap.Add(inlineMapping.PropertyName, inlineMapping.ColumnInfo.Name);
                                }
                            }
                        }
                        storeDefinition.Remap(newMappings, newParameters);
                        // Runs in the same delegate as the update, so the remap and commit fall
                        // within the transaction ExecuteTransaction runs.
                        storeDefinition.CommitChanges(ddsProvider);
                    });
                }
            }
        }
    }
}
