using System.Xml;
using EPiServer.Install.Common.Cmdlets;

namespace EPiServer.Install.Xml
{
    /// <summary>
    /// Reads and changes XML configuration files; changes are written only when the cmdlet agrees.
    /// XPaths may use the prefix epi for the namespace of the episerver section.
    /// </summary>
    public class XmlInstallationManager
    {
        private readonly InstallationManager _installationManager;

        public XmlInstallationManager(InstallationManager installationManager)
        {
            _installationManager = installationManager;
        }

        public XmlDocument LoadExpandedConfiguration(string path)
        {
            var document = new XmlDocument();
            document.Load(path);
            return document;
        }

        public void RemoveXmlNode(string path, string xpath)
        {
            if (!_installationManager.ShouldProcess(path, "Remove " + xpath))
            {
                return;
            }
            XmlDocument document = LoadExpandedConfiguration(path);
            XmlNode node = document.SelectSingleNode(xpath, CreateNamespaceManager(document));
            if (node != null)
            {
                node.ParentNode.RemoveChild(node);
                document.Save(path);
            }
        }

        /// <summary>
        /// Adds the block under the parent: as its first child when the block's root has
        /// __firstChild="true", else as its last. The marker attributes are not written.
        /// </summary>
        public void AddXmlBlock(string path, string parentXpath, string xml)
        {
            if (!_installationManager.ShouldProcess(path, "Add a block to " + parentXpath))
            {
                return;
            }
            XmlDocument document = LoadExpandedConfiguration(path);
            XmlNode parent = document.SelectSingleNode(parentXpath, CreateNamespaceManager(document));
            var block = new XmlDocument();
            block.LoadXml(xml);
            var element = (XmlElement)document.ImportNode(block.DocumentElement, true);
            bool firstChild = element.GetAttribute("__firstChild") == "true";
            foreach (XmlElement marked in element.SelectNodes("descendant-or-self::*[@__firstChild or @__keyAttributes]"))
            {
                marked.RemoveAttribute("__firstChild");
                marked.RemoveAttribute("__keyAttributes");
            }
            if (firstChild)
            {
                parent.PrependChild(element);
            }
            else
            {
                parent.AppendChild(element);
            }
            document.Save(path);
        }

        private static XmlNamespaceManager CreateNamespaceManager(XmlDocument document)
        {
            var ns = new XmlNamespaceManager(document.NameTable);
            ns.AddNamespace("epi", "http://EPiServer.Configuration.EPiServerSection");
            return ns;
        }
    }
}
