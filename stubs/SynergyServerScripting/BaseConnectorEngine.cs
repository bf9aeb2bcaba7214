// Stand-in for the oblazo Synergy server's connector base class: only the members the connector calls,
// and the host's two calls, ExtractData() and ExtractPreLoadAttributes(). The server's licence check is not part of it.
using Contracts;
using Contracts.Data;
using Contracts.Data.ImportModel;
using System;
using System.Collections.Generic;
using System.Linq;
using Attribute = Contracts.Data.ImportModel.Attribute;

namespace SynergyServerScripting
{
    public enum ConnectorRunType
    {
        Manual,
        Scheduled
    }
}

namespace SynergyServerScripting.Connectors
{
    public abstract class BaseConnectorEngine
    {
        #region [Fields]
        protected readonly ConnectorInfo _connector_instance;
        protected readonly ILogger _logger;
        protected readonly ConnectorRunType _connector_run_type;
        protected readonly List<ConnectorManualModeSetting> _manual_mode_settings;
        private readonly List<ConnectorMappingExclusion> _mapping_exclusions;
        #endregion [Fields]

        #region [Constructors]
        protected BaseConnectorEngine(ConnectorInfo connector_instance, ILogger logger, ConnectorRunType connector_run_type, List<ConnectorManualModeSetting> manual_mode_settings, List<ConnectorMappingExclusion> mapping_exclusions)
        {
            _connector_instance = connector_instance;
            _logger = logger;
            _connector_run_type = connector_run_type;
            _manual_mode_settings = manual_mode_settings;
            _mapping_exclusions = mapping_exclusions;
        }
        #endregion [Constructors]

        #region [Overridables]
        protected abstract int EngineRevision { get; }

        public virtual Dictionary<string, string> RequiredServerSettings { get; set; } = new Dictionary<string, string>();

        public abstract ModelRoot MyExtractData();

        protected abstract List<ConnectorCustomField> MyExtractPreLoadAttributes();

        public abstract ConnectorLicenseDetail GetLicenseDetail();

        protected virtual void ApplyTestModeFiltering(ModelRoot data)
        {
        }
        #endregion [Overridables]

        #region [Host Calls]
        public ModelRoot ExtractData()
        {
            ModelRoot data = MyExtractData();
            ApplyTestModeFiltering(data);
            return data;
        }

        public List<ConnectorCustomField> ExtractPreLoadAttributes()
        {
            return MyExtractPreLoadAttributes();
        }
        #endregion [Host Calls]

        #region [Helpers]
        protected bool EntityIsExcluded(ConnectorMappingEntityType entity_type)
        {
            return _mapping_exclusions != null && _mapping_exclusions.Any(e => e != null && e.entity_type == entity_type);
        }

        protected Attribute CreateAttrib(string name, object value)
        {
            return new Attribute { Name = name, Value = value };
        }

        // The entity's attribute for a mapped source field; null when the field is not mapped.
        protected Attribute ResolveMappedAttrib(AttributedImportEntity entity, string source_field)
        {
            if (_connector_instance?.mappings == null || !_connector_instance.mappings.Any(m => m.source_field == source_field))
            {
                return null;
            }
            return entity?.Attributes?.FirstOrDefault(a => a.Name == source_field);
        }

        protected void MarkFilterEntityIncluded<T>(List<T> entities, Func<T, bool> predicate) where T : ImportEntity
        {
            foreach (T entity in entities.Where(predicate))
            {
                entity.IncludedInTestMode = true;
            }
        }
        #endregion [Helpers]
    }
}
