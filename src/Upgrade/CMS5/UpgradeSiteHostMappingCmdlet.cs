/*
 * Moves site host mappings from the sites in the web config's episerver section into the framework
 * config's siteHostMapping element. ProcessRecord empties that element in memory.
 * GetSiteHostMappings then gives each site a unique siteId, strips siteShortName and siteHosts,
 * and writes the reworked sites block back to the web config file. GenerateSiteHostMapping builds
 * each site's host-to-language map, and AddMapping turns each map into a siteHosts element. Files
 * change only through the XmlInstallationManager calls by path; the loaded documents are in-memory
 * workspaces. The file also registers the PowerShell snap-in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Xml;
using EPiServer.Install.Common.AppDomains;
using EPiServer.Install.Common.Cmdlets;

namespace EPiServer.Upgrade.CMS5
{
    /// <summary>
    /// Upgrades sites and stores site host mappings in the new location of the framework/siteHostMappings element, as part of migration from CMS5 to CMS6.
    /// </summary>
    /// <example>
    /// C:\PS> Upgrade-EPiSiteHostMappings -WebConfigFilePath $webConfigPath -FrameworkConfigPath $frameworkConfigPath -Verbose
    /// </example>
    [Cmdlet("Upgrade", "EPiSiteHostMappings", SupportsShouldProcess = true)]
    public class UpgradeSiteHostMappingCmdlet : InstallationCmdlet
    {
        /// <summary>
        /// The path to the web configuration file of the site
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, Position = 0), ValidateNotNullOrEmpty]
        public string WebConfigFilePath { get; set; }

        /// <summary>
        /// The path to the framework configuration file of the site
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, Position = 1), ValidateNotNullOrEmpty]
        public string FrameworkConfigPath { get; set; }

        protected override void ProcessRecord()
        {
            var xmlManager = new Install.Xml.XmlInstallationManager(InstallationManager);
            XmlDocument frameworkDocument = xmlManager.LoadExpandedConfiguration(FrameworkConfigPath);
            var frameworkSiteMappings = frameworkDocument.SelectSingleNode(@"/episerver.framework/siteHostMapping") as XmlElement;
            // RemoveAll clears the element's attributes as well as its children, so only the
            // rebuilt siteHosts entries remain in it.
            frameworkSiteMappings.RemoveAll();

            XmlDocument webDocument = xmlManager.LoadExpandedConfiguration(WebConfigFilePath);

            // This call also rewrites the web config file, so it must come before the framework
            // file is changed.
            var siteMappings = GetSiteHostMappings(xmlManager, webDocument);
            foreach (var mapping in siteMappings)
            {
                AddMapping(frameworkSiteMappings, mapping.Key, mapping.Value);
            }

            // The old element is removed from the framework file and the rebuilt in-memory one is
            // added under episerver.framework.
            xmlManager.RemoveXmlNode(FrameworkConfigPath, @"/episerver.framework/siteHostMapping");
            xmlManager.AddXmlBlock(FrameworkConfigPath, @"/episerver.framework", frameworkSiteMappings.OuterXml);
        }

        /// <summary>
        /// Builds one siteHosts element keyed by siteId, with one add element per host. Each
        /// element gets a __keyAttributes attribute naming its key: siteId for siteHosts and name
        /// for add.
        /// </summary>
        private void AddMapping(XmlElement siteMappings, string siteId, Dictionary<string, string> siteHostMappings)
        {
            XmlElement siteHosts = siteMappings.OwnerDocument.CreateElement("siteHosts");
            XmlAttribute attrSiteId = siteMappings.OwnerDocument.CreateAttribute("siteId");
            attrSiteId.Value = siteId;
            siteHosts.Attributes.Append(attrSiteId);
            XmlAttribute keyAttributes = siteMappings.OwnerDocument.CreateAttribute("__keyAttributes");
            keyAttributes.Value = "siteId";
            siteHosts.Attributes.Append(keyAttributes);
            
            foreach (var hostToLang in siteHostMappings)
            {
                XmlElement mapping = siteMappings.OwnerDocument.CreateElement("add");
                XmlAttribute mappingName = siteMappings.OwnerDocument.CreateAttribute("name");
                string hostName = hostToLang.Key;
                // A host without a port gets ":*": "intranet" becomes "intranet:*", while "*" and
                // "intranet:8080" stay as they are.
                if (hostName != "*" && !hostName.Contains(':'))
                {
                    hostName += ":*";
                }
                mappingName.Value = hostName;
                mapping.Attributes.Append(mappingName);
                keyAttributes = siteMappings.OwnerDocument.CreateAttribute("__keyAttributes");
                keyAttributes.Value = "name";
                mapping.Attributes.Append(keyAttributes);
                
                // A null or empty language leaves the language attribute off.
                if (!string.IsNullOrEmpty(hostToLang.Value))
                {
                    XmlAttribute language = siteMappings.OwnerDocument.CreateAttribute("language");
                    language.Value = hostToLang.Value;
                    mapping.Attributes.Append(language);
                }

                siteHosts.AppendChild(mapping);
            }

            siteMappings.AppendChild(siteHosts);
        }

        /// <summary>
        /// Gets the site host mappings, and extracts the site Host mappings and defaults siteId if they don't exist
        /// </summary>
        /// <remarks>
        /// The xmlManager will be used to modify the site elements, outside of the iteration...
        /// </remarks>
        private Dictionary<string, Dictionary<string, string>> GetSiteHostMappings(Install.Xml.XmlInstallationManager xmlManager, XmlDocument configDocument)
        {
            // Maps each site id to the host-to-language map of that site.
            Dictionary<string, Dictionary<string, string>> mappings = new Dictionary<string, Dictionary<string, string>>();
            
            var ns = new XmlNamespaceManager(configDocument.NameTable);
            ns.AddNamespace("epi", "http://EPiServer.Configuration.EPiServerSection");
            
            HashSet<string> siteIds = new HashSet<string>();
            var sitesElement = configDocument.SelectSingleNode(@"/configuration/epi:episerver/epi:sites", ns);

            //Store site host mappings with their site
            for (int i = 0; i < sitesElement.ChildNodes.Count; i++)
            {
                // Non-element children such as comments are skipped, but they still advance i.
                XmlElement siteElement = sitesElement.ChildNodes[i] as XmlElement;
                if (siteElement != null)
                {
                    XmlElement settings = (XmlElement)siteElement.SelectSingleNode(@"epi:siteSettings", ns);
                    // The id comes from the site's siteId attribute, else from siteSettings'
                    // siteShortName, else from the child index, so the third child with neither
                    // becomes "site_2".
                    string siteId;
                    if (siteElement.Attributes["siteId"] != null)
                    {
                        siteId = siteElement.Attributes["siteId"].Value;
                    }
                    else if (settings.Attributes["siteShortName"] != null)
                    {
                        siteId = settings.Attributes["siteShortName"].Value;
                    }
                    else
                    {
                        siteId = "site_" + i;
                    }

                    int nextId = 0;
                    // A duplicate gets suffixes added onto the changed value: if "a" is taken it
                    // becomes "a_0", and if "a_0" is also taken it becomes "a_0_1".
                    while (siteIds.Contains(siteId)) { siteId = siteId + "_" + nextId++; }
                    siteIds.Add(siteId);

                    //remove shortname from settings
                    var shortNameAttr = settings.Attributes["siteShortName"];
                    if (shortNameAttr != null)
                    {
                        settings.Attributes.Remove(shortNameAttr);
                    }
                    
                    //set site id
                    var siteIdAttr = siteElement.OwnerDocument.CreateAttribute("siteId");
                    siteIdAttr.Value = siteId;
                    // XmlAttributeCollection.Append replaces an attribute of the same name, so an
                    // existing siteId is overwritten with the possibly deduplicated value.
                    siteElement.Attributes.Append(siteIdAttr);
                    var keyAttributes = siteElement.OwnerDocument.CreateAttribute("__keyAttributes");
                    keyAttributes.Value = "siteId";
                    siteElement.Attributes.Append(keyAttributes);

                    // The host map must be read before the siteHosts child is removed below, since
                    // GenerateSiteHostMapping reads it from this element.
                    mappings[siteId] = GenerateSiteHostMapping(siteElement, ns);

                    var siteHosts = siteElement.SelectSingleNode(@"epi:siteHosts", ns);
                    //Remove all site hosts from site element
                    if (siteHosts != null)
                    {
                        siteElement.RemoveChild(siteHosts);
                    }
                }
            }

            // The sites node is removed from the file, and the reworked in-memory element, marked
            // with __firstChild, is added back under episerver.
            xmlManager.RemoveXmlNode(WebConfigFilePath, @"/configuration/epi:episerver/epi:sites");
            var firstChild = sitesElement.OwnerDocument.CreateAttribute("__firstChild");
            firstChild.Value = "true";
            sitesElement.Attributes.Append(firstChild);

            xmlManager.AddXmlBlock(WebConfigFilePath, @"/configuration/epi:episerver", sitesElement.OuterXml);
            
            return mappings;
        }
        
        private Dictionary<string,string> GenerateSiteHostMapping(XmlElement siteElement, XmlNamespaceManager ns)
        {
            // Host names are compared case-insensitively, and a repeated name keeps the language
            // of its last add element.
            Dictionary<string, string> siteMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            
            foreach (var item in siteElement.SelectNodes(@"epi:siteHosts/epi:add", ns))
            {
                XmlElement siteHostElement = item as XmlElement;
                if (siteHostElement != null)
                {
                    var lang = siteHostElement.Attributes["language"];
                    string hostName = siteHostElement.Attributes["name"].Value;
                    siteMappings[hostName] = lang != null ? lang.Value : null;
                }
            }
            
            // if we have no site hosts add a wildcard mapping as default
            if (siteMappings.Count == 0)
            {
                // The wildcard is added before siteUrl is checked, so a site with no hosts ends up
                // with "*" plus its siteUrl host.
                siteMappings.Add("*", null);
            }

            var siteSettingsElement = siteElement.SelectSingleNode(@"epi:siteSettings", ns) as XmlElement;
            
            UriBuilder siteSettingUri = new UriBuilder(siteSettingsElement.Attributes["siteUrl"].Value);
            // The siteUrl host is added too, unless it is already mapped by its bare host name
            // or by its host name and port.
            if (!siteMappings.ContainsKey(siteSettingUri.Host))
            {
                if (siteSettingUri.Port != -1)
                {
                    // TryAdd skips the entry when host and port are already mapped.
                    siteMappings.TryAdd(siteSettingUri.Host + ":" + siteSettingUri.Port, null);
                }
                else
                {
                    siteMappings.Add(siteSettingUri.Host, null);
                }
            }

            return siteMappings;
        }
    }

    /// <summary>
    /// Registers the snap-in with PowerShell.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class InstallerPSSnapIn : System.Management.Automation.PSSnapIn
    {
        public override string Name
        {
            get
            {
                // The name carries the executing assembly's version, so each build registers under
                // its own snap-in name.
                return "EPiServer.Upgrade.CMS5." + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        public override string Vendor
        {
            get
            {
                return "EPiServer";
            }
        }

        public override string VendorResource
        {
            get
            {
                // Both resource strings join the snap-in name with a comma to the vendor or the
                // description.
                return this.Name + "," + this.Vendor;
            }
        }

        public override string Description
        {
            get
            {
                return "PowerShell snap-in for upgrading parts of a CMS 5 site to CMS 6";
            }
        }

        public override string DescriptionResource
        {
            get
            {
                return this.Name + "," + this.Description;
            }
        }
    }
}
