using System.IO;
using System.Linq;
using Xunit;

namespace EPiServer.Upgrade.Tests
{
    public class LongStringSettingsTests
    {
        /// <summary>
        /// The third column is 1 when the definition's SettingsID names a saved container and 0
        /// when it does not.
        /// </summary>
        private const string Definitions = "SELECT d.pkID, d.LongStringSettings, c.pkID IS NOT NULL, s.TypeName, s.Settings FROM tblPageDefinition d"
            + " LEFT JOIN tblPropertySettingsContainer c ON c.pkID = d.SettingsID LEFT JOIN tblPropertySettings s ON s.fkContainerID = c.pkID ORDER BY d.pkID";

        private static Site CreateSite()
        {
            // Footer has a NULL page type, so the change reaches definitions without one.
            return new Site("System.Data.SqlClient", "INSERT INTO tblPageType VALUES (1, 'Start'), (2, 'News');"
                + "INSERT INTO tblPageDefinition (pkID, fkPageTypeID, Name, LongStringSettings) VALUES (1, 1, 'Body', 8388607), (2, 1, 'Intro', 3), (3, 2, 'Text', 16), (4, NULL, 'Footer', 5);");
        }

        [Theory]
        [InlineData("")]
        [InlineData(" -VirtualDirectory /")]
        public void EachChangedDefinitionGetsItsOwnContainer(string virtualDirectory)
        {
            Site site = CreateSite();
            string script = "Set-EPiLongStringSettings -DestinationDirectory '" + site.Folder + "'" + virtualDirectory + " -Verbose";
            string[] before = site.Rows(Definitions);

            // With -WhatIf the cmdlet must report no error and write nothing.
            Assert.False(Site.Run(script + " -WhatIf").HadErrors);
            Assert.Equal(before, site.Rows(Definitions));

            Assert.False(Site.Run(script).HadErrors);
            // Body gets no container. Every other definition gets HtmlEditorSettings whose Value
            // is its LongStringSettings, e.g. 16 serialized as {"Value":16}.
            Assert.Equal(new[]
            {
                "1|8388607|0||",
                "2|3|1|EPiServer.Editor.HtmlEditorSettings|{\"Value\":3}",
                "3|16|1|EPiServer.Editor.HtmlEditorSettings|{\"Value\":16}",
                "4|5|1|EPiServer.Editor.HtmlEditorSettings|{\"Value\":5}"
            }, site.Rows(Definitions));
            // COUNT(DISTINCT) skips Body's NULL SettingsID, so three distinct ids and three
            // containers mean no two definitions share one.
            Assert.Equal(new[] { "3|3" }, site.Rows("SELECT COUNT(DISTINCT SettingsID), (SELECT COUNT(*) FROM tblPropertySettingsContainer) FROM tblPageDefinition"));
        }

        [Fact]
        public void AFolderWithoutWebConfigEndsWithAnErrorAndChangesNothing()
        {
            Site site = CreateSite();
            File.Delete(Path.Combine(site.Folder, "web.config"));
            string[] before = site.Rows(Definitions);

            // With web.config deleted, the folder, here passed positionally, must give one error
            // naming web.config and leave the definitions as they were.
            var powerShell = Site.Run("Set-EPiLongStringSettings '" + site.Folder + "'");

            Assert.Contains("web.config", powerShell.Streams.Error.Single().Exception.Message);
            Assert.Equal(before, site.Rows(Definitions));
        }
    }
}
