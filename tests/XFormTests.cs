using System.Linq;
using Xunit;

namespace EPiServer.Upgrade.Tests
{
    public class XFormTests
    {
        private const string Script = "$site = (New-Object EPiServer.Install.WebServer.IIS).GetWebApplication('{0}', '/')\nUpgrade-EPiXForms -SelectedSite $site -Verbose";

        // Object Store items: 1 the root folder /xform, 2 the folder Contact with the forms 11 and 12,
        // 3 the empty folder Empty, 13 a form under the root, and 21 and 23 posts of 11 and 13. With
        // the refused form, 14 is a form with no name under the root and 24 its post.
        private static Site CreateSite(bool withRefusedForm)
        {
            // In tblItem the second value is 1 for folders, 2 for forms and 3 for posts, and a
            // post also holds its form's id and its data. Each tblRelation row pairs a parent with
            // a child.
            string sql = "INSERT INTO tblItem VALUES ('" + Site.Id(1) + "', 1, '/xform', NULL, NULL), ('" + Site.Id(2) + "', 1, 'Contact', NULL, NULL),"
                + " ('" + Site.Id(3) + "', 1, 'Empty', NULL, NULL), ('" + Site.Id(11) + "', 2, 'F1', NULL, NULL), ('" + Site.Id(12) + "', 2, 'F2', NULL, NULL),"
                + " ('" + Site.Id(13) + "', 2, 'F3', NULL, NULL), ('" + Site.Id(21) + "', 3, 'P1', '" + Site.Id(11) + "', 'one'),"
                + " ('" + Site.Id(23) + "', 3, 'P3', '" + Site.Id(13) + "', 'three');"
                + "INSERT INTO tblRelation VALUES ('" + Site.Id(1) + "', '" + Site.Id(2) + "'), ('" + Site.Id(1) + "', '" + Site.Id(3) + "'), ('" + Site.Id(2) + "', '" + Site.Id(11) + "'),"
                + " ('" + Site.Id(2) + "', '" + Site.Id(12) + "'), ('" + Site.Id(1) + "', '" + Site.Id(13) + "'), ('" + Site.Id(11) + "', '" + Site.Id(21) + "'), ('" + Site.Id(13) + "', '" + Site.Id(23) + "');";
            if (withRefusedForm)
            {
                // Form 14 has an empty name.
                sql += "INSERT INTO tblItem VALUES ('" + Site.Id(14) + "', 2, '', NULL, NULL), ('" + Site.Id(24) + "', 3, 'P4', '" + Site.Id(14) + "', 'four');"
                    + "INSERT INTO tblRelation VALUES ('" + Site.Id(1) + "', '" + Site.Id(14) + "'), ('" + Site.Id(14) + "', '" + Site.Id(24) + "');";
            }
            return new Site("Oracle.DataAccess.Client", sql);
        }

        private static void AssertMoved(Site site)
        {
            // The /xform root lands on the Guid.Empty row named / that cms.sql provides, and
            // ordering by pkID puts it first. The other folders keep their item ids, the empty one
            // included.
            Assert.Equal(new[] { "00000000-0000-0000-0000-000000000000|/", Site.Id(2) + "|Contact", Site.Id(3) + "|Empty" }, site.Rows("SELECT * FROM tblXFormFolder ORDER BY pkID"));
            // F3 hangs from the root in tblRelation, so it lands in the / folder.
            Assert.Equal(new[] { "F1|Contact", "F2|Contact", "F3|/" }, site.Rows("SELECT f.Name, d.Name FROM tblXForm f JOIN tblXFormFolder d ON d.pkID = f.fkFolderID ORDER BY f.Name"));
            // Posts keep their own ids, their forms' ids and their data.
            Assert.Equal(new[] { Site.Id(21) + "|" + Site.Id(11) + "|one", Site.Id(23) + "|" + Site.Id(13) + "|three" }, site.Rows("SELECT * FROM tblXFormData ORDER BY pkID"));
        }

        [Fact]
        public void FormsFoldersAndPostsMoveAndWhatFailedStaysWithAnError()
        {
            Site site = CreateSite(true);

            var powerShell = Site.Run(string.Format(Script, site.Name));

            AssertMoved(site);
            // Only the refused form and its post stay. Site.Id writes the number in hex, so they
            // are listed as 0000000e-… and 00000018-….
            Assert.Equal(new[] { Site.Id(14), Site.Id(24) }, site.Rows("SELECT pkID FROM tblItem ORDER BY pkID"));
            // The root's relation to form 14 goes with the root, while the form-to-post relation
            // stays.
            Assert.Equal(new[] { Site.Id(14) + "|" + Site.Id(24) }, site.Rows("SELECT * FROM tblRelation"));
            // The refused form gives one warning naming its id, and the last of the three errors
            // is the summary.
            Assert.Contains(Site.Id(14), powerShell.Streams.Warning.Single().Message);
            Assert.Equal(3, powerShell.Streams.Error.Count);
            Assert.Equal("Completed with errors - see Additional Information window", powerShell.Streams.Error.Last().Exception.Message);
        }

        [Fact]
        public void ASiteWithNoFailingFormUpgradesWithNoError()
        {
            Site site = CreateSite(false);

            var powerShell = Site.Run(string.Format(Script, site.Name));

            Assert.False(powerShell.HadErrors);
            AssertMoved(site);
            // With nothing refused, every item and relation leaves the Object Store tables.
            Assert.Empty(site.Rows("SELECT * FROM tblItem"));
            Assert.Empty(site.Rows("SELECT * FROM tblRelation"));
        }
    }
}
