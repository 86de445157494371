/*
 * Runs Upgrade-EPiDdsIdentities in PowerShell on a site whose web.config names the
 * System.Data.SqlClient provider, then reads tblBigTable and tblStoreMapping back. Each test
 * builds its own Site and runs Script with that site's name. Site.Rows joins each row's values
 * with '|', so a NULL shows as an empty field.
 */
using System.Linq;
using Xunit;

namespace EPiServer.Upgrade.Tests
{
    public class DdsIdentityTests
    {
        private const string Script = "$site = (New-Object EPiServer.Install.WebServer.IIS).GetWebApplication('{0}', '/')\nUpgrade-EPiDdsIdentities -SelectedSite $site -Verbose";

        private const string Mappings = "SELECT * FROM tblStoreMapping ORDER BY StoreName, PropertyName";

        [Fact]
        public void IdentitiesOfOneStoreAreShortenedAndTheStoreRemapped()
        {
            // Store A maps Id to String01 as a String. Store B uses String01 for a Note, so B's
            // identity-like text must stay as it is.
            var site = new Site("System.Data.SqlClient", "INSERT INTO tblStoreMapping VALUES"
                + " ('A', 'tblBigTable', 'Id', 'EPiServer.Data.Identity', 'String01', 'String', 0), ('A', 'tblBigTable', 'Title', 'System.String', 'String02', 'String', 0),"
                + " ('A', 'tblBigTable', 'Count', 'System.Int32', 'Integer01', 'Int32', 1), ('B', 'tblBigTable', 'Note', 'System.String', 'String01', 'String', 0);"
                + "INSERT INTO tblBigTable (StoreName, String01, String02, Integer01) VALUES ('A', 'EPiServer.Data.Identity.Db.dbo.tblBigTable." + Site.Id(1) + "', 'Title', 7),"
                + " ('B', 'EPiServer.Data.Identity.Db.dbo.tblBigTable." + Site.Id(2) + "', NULL, NULL);");

            var powerShell = Site.Run(string.Format(Script, site.Name));

            Assert.False(powerShell.HadErrors);
            Assert.Contains(powerShell.Streams.Verbose, record => record.Message == "Upgrading Dynamic Data Store Identities");
            string[] rows = site.Rows("SELECT StoreName, String01, String02, Integer01 FROM tblBigTable ORDER BY pkId");
            // Only A's String01 is cut to the bare Guid, e.g. Site.Id(1) as
            // 00000001-0000-0000-0000-000000000000. A's other columns and B's row are untouched.
            Assert.Equal(new[] { "A|" + Site.Id(1) + "|Title|7", "B|EPiServer.Data.Identity.Db.dbo.tblBigTable." + Site.Id(2) + "||" }, rows);
            string[] mappings = site.Rows(Mappings);
            // Ordered by store and property, the only change is A's Id mapping going from String
            // to Guid.
            Assert.Equal(new[]
            {
                "A|tblBigTable|Count|System.Int32|Integer01|Int32|1",
                "A|tblBigTable|Id|EPiServer.Data.Identity|String01|Guid|0",
                "A|tblBigTable|Title|System.String|String02|String|0",
                "B|tblBigTable|Note|System.String|String01|String|0"
            }, mappings);

            // A second run over the already changed site must succeed and change neither table.
            Assert.False(Site.Run(string.Format(Script, site.Name)).HadErrors);
            Assert.Equal(rows, site.Rows("SELECT StoreName, String01, String02, Integer01 FROM tblBigTable ORDER BY pkId"));
            Assert.Equal(mappings, site.Rows(Mappings));
        }

        [Fact]
        public void AStoreWhoseTableIsMissingEndsWithAnErrorAndKeepsItsDefinition()
        {
            // Store C names a table that the site's database does not have.
            var site = new Site("System.Data.SqlClient", "INSERT INTO tblStoreMapping VALUES ('C', 'tblMissing', 'Id', 'EPiServer.Data.Identity', 'String01', 'String', 0);");

            var powerShell = Site.Run(string.Format(Script, site.Name));

            Assert.Contains("tblMissing", powerShell.Streams.Error.Single().Exception.Message);
            // The failed store's mapping keeps its String type.
            Assert.Equal(new[] { "C|tblMissing|Id|EPiServer.Data.Identity|String01|String|0" }, site.Rows(Mappings));
        }
    }
}
