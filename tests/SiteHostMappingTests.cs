/*
 * Runs Upgrade-EPiSiteHostMappings on a web.config and an EPiServerFramework.config in a temporary
 * folder. It runs first with -WhatIf, then for real, and checks the ids given to the sites and the
 * host lists moved into the framework file. A second test builds the snap-in class under
 * PowerShell 7 and checks the cmdlets it lists, its name, its vendor and its description.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace EPiServer.Upgrade.Tests
{
    public class SiteHostMappingTests
    {
        [Fact]
        public void SitesGetIdsAndTheirHostsMoveToTheFrameworkFile()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string webConfig = Path.Combine(folder, "web.config");
            string frameworkConfig = Path.Combine(folder, "EPiServerFramework.config");
            // Two sites share the short name One. Two already has a siteId and no siteHosts, and
            // Four's only host carries an explicit port.
            File.WriteAllText(webConfig, @"<configuration><episerver xmlns=""http://EPiServer.Configuration.EPiServerSection""><workflowSettings /><sites>
<site><siteSettings siteShortName=""One"" siteUrl=""http://one.example/"" /><siteHosts><add name=""one.example"" language=""en"" /><add name=""*"" /></siteHosts></site>
<site siteId=""Two""><siteSettings siteUrl=""http://localhost:8080/"" /></site>
<site><siteSettings siteShortName=""One"" siteUrl=""http://three.example:81/"" /></site>
<site><siteSettings siteShortName=""Four"" siteUrl=""http://four.example/"" /><siteHosts><add name=""four.example:80"" language=""sv"" /></siteHosts></site></sites></episerver></configuration>");
            // The framework file starts with a mapping for a site Old that web.config does not
            // have.
            File.WriteAllText(frameworkConfig, @"<episerver.framework><siteHostMapping><siteHosts siteId=""Old""><add name=""old:*"" /></siteHosts></siteHostMapping></episerver.framework>");
            string script = "Upgrade-EPiSiteHostMappings -WebConfigFilePath '" + webConfig + "' -FrameworkConfigPath '" + frameworkConfig + "' -Verbose";
            string webConfigBefore = File.ReadAllText(webConfig);
            string frameworkConfigBefore = File.ReadAllText(frameworkConfig);

            Assert.False(Site.Run(script + " -WhatIf").HadErrors);
            Assert.Equal(webConfigBefore, File.ReadAllText(webConfig));
            Assert.Equal(frameworkConfigBefore, File.ReadAllText(frameworkConfig));

            Assert.False(Site.Run(script).HadErrors);
            var web = new XmlDocument();
            web.Load(webConfig);
            // DocumentElement is configuration, so this is the episerver element, and sites must
            // now be its first child.
            XmlNode episerver = web.DocumentElement.FirstChild;
            Assert.Equal("sites", episerver.FirstChild.LocalName);
            // The short name becomes siteId, an existing siteId is kept, and the second One is
            // told apart as One_0.
            Assert.Equal(new[] { "One", "Two", "One_0", "Four" }, episerver.FirstChild.ChildNodes.Cast<XmlElement>().Select(site => site.GetAttribute("siteId")));
            Assert.DoesNotContain("siteShortName", File.ReadAllText(webConfig));
            Assert.DoesNotContain("siteHosts", File.ReadAllText(webConfig));
            Assert.DoesNotContain("__", File.ReadAllText(webConfig));
            var framework = new XmlDocument();
            framework.Load(frameworkConfig);
            // Each entry is the siteId followed by name=language for each host, with an empty
            // language where none is set. A site without siteHosts gets * plus its siteUrl's host
            // and port, e.g. localhost:8080 for Two. Hosts given in web.config keep their order
            // and languages, and Old's mapping is no longer there.
            Assert.Equal(new[] { "One:one.example:*=en,*=", "Two:*=,localhost:8080=", "One_0:*=,three.example:81=", "Four:four.example:80=sv" },
                framework.SelectNodes("/episerver.framework/siteHostMapping/siteHosts").Cast<XmlElement>().Select(siteHosts => siteHosts.GetAttribute("siteId") + ":"
                    + string.Join(",", siteHosts.ChildNodes.Cast<XmlElement>().Select(add => add.GetAttribute("name") + "=" + add.GetAttribute("language")))));
            Assert.DoesNotContain("__", File.ReadAllText(frameworkConfig));
        }

        [Fact]
        public void TheSnapInListsTheCmdletsAndNamesItself()
        {
            var output = Site.Shell("(Get-Command -Module EPiServer.Upgrade.CMS5).Name\n$snapIn = [EPiServer.Upgrade.CMS5.InstallerPSSnapIn]::new()\n"
                + "$snapIn.Name, $snapIn.Vendor, $snapIn.Description").Invoke().Select(item => item.ToString());

            // The cmdlet names come first, then Name, made of the assembly name and version, then
            // Vendor and Description.
            Assert.Equal(new[] { "Upgrade-EPiDdsIdentities", "Upgrade-EPiSiteHostMappings", "Upgrade-EPiXForms",
                "EPiServer.Upgrade.CMS5." + typeof(CMS5.InstallerPSSnapIn).Assembly.GetName().Version, "EPiServer",
                "PowerShell snap-in for upgrading parts of a CMS 5 site to CMS 6" }, output);
        }
    }
}
