/*
 * Walks every page definition, first those of each listed page type and then the dynamic ones, and
 * moves each one's long string settings into a stored property settings container. The base
 * install runs first, and one repository is shared by every conversion. A definition whose
 * LongStringSettings holds the skip value keeps no new container.
 */
using EPiServer.Core.PropertySettings;
using EPiServer.DataAbstraction;
using EPiServer.Editor;
using EPiServer.Install.CMS.Common;

namespace EPiServer.Install.CMS.Modules.CmdLets
{
    /// <summary>
    /// Wrapper for copying long string settings to page definitions.
    /// </summary>
    public class ConvertLongStringSettingsWrapper : EPiServerCMSWrapper
    {
        public override void Install()
        {
            base.Install();

            PropertySettingsRepository repository = new PropertySettingsRepository();
            foreach (PageType pageType in PageType.List())
            {
                foreach (PageDefinition pageDefinition in pageType.Definitions)
                {
                    ConvertLongStringSettings(repository, pageDefinition);
                }
            }
            // Dynamic property definitions get a separate pass because they are listed apart from
            // the page types' Definitions.
            foreach (PageDefinition pageDefinition in PageDefinition.ListDynamic())
            {
                ConvertLongStringSettings(repository, pageDefinition);
            }
        }

        private static void ConvertLongStringSettings(PropertySettingsRepository repository, PageDefinition pageDefinition)
        {
            // Don't convert if the full value is set, meaning that it was not changed
            if (pageDefinition.LongStringSettings == 0x7fffff)
            {
                return;
            }

            var settings = new HtmlEditorSettings
            {
                Value = pageDefinition.LongStringSettings
            };
            // Save runs before Id is read, so the definition gets the container's id as it stands
            // once saved. The definition is saved last to store that link.
            var container = new PropertySettingsContainer();
            container.AddSettings(new PropertySettingsWrapper {PropertySettings = settings});
            repository.Save(container);
            pageDefinition.SettingsID = container.Id;
            pageDefinition.Save();
        }
    }
}
