// Stand-in for the CMS's property settings: a saved container is a row of
// tblPropertySettingsContainer, and each of its settings a row of tblPropertySettings holding the
// settings' type and their values as JSON.
using System;
using System.Collections.Generic;
using System.Text.Json;
using EPiServer.Stubs;

namespace EPiServer.Core.PropertySettings
{
    public class PropertySettingsWrapper
    {
        public object PropertySettings { get; set; }
    }

    public class PropertySettingsContainer
    {
        internal readonly List<PropertySettingsWrapper> Settings = new List<PropertySettingsWrapper>();

        public Guid Id { get; set; }

        public void AddSettings(PropertySettingsWrapper settings)
        {
            Settings.Add(settings);
        }
    }

    public class PropertySettingsRepository
    {
        /// <summary>
        /// Stores the container, giving it a new Id, and each of its settings.
        /// </summary>
        public void Save(PropertySettingsContainer container)
        {
            using (var connection = CmsSite.Open())
            using (var transaction = connection.BeginTransaction())
            {
                container.Id = Guid.NewGuid();
                CmsSite.Execute(connection.CreateCommand(), "INSERT INTO tblPropertySettingsContainer (pkID) VALUES (@p0)", container.Id);
                foreach (var wrapper in container.Settings)
                {
                    object settings = wrapper.PropertySettings;
                    CmsSite.Execute(connection.CreateCommand(), "INSERT INTO tblPropertySettings (fkContainerID, TypeName, Settings) VALUES (@p0, @p1, @p2)",
                        container.Id, settings.GetType().FullName, JsonSerializer.Serialize(settings, settings.GetType()));
                }
                transaction.Commit();
            }
        }
    }
}

namespace EPiServer.Editor
{
    public class HtmlEditorSettings
    {
        public int Value { get; set; }
    }
}
