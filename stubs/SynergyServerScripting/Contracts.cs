// Stand-in for the oblazo Synergy server's contracts assembly: only the members the connector calls.
using System;
using System.Collections.Generic;

namespace Contracts
{
    public enum LogLevel
    {
        Default,
        Info,
        Error
    }

    public interface ILogger
    {
        void LogMessage(string message, LogLevel level);
    }
}

namespace Contracts.Data
{
    public enum ConnectorMappingEntityType
    {
        Project,
        Contact,
        Company
    }

    public enum AttributeType
    {
        PlainText,
        HTML,
        Relationship,
        Decimal,
        DateTime,
        Integer
    }

    public class ConnectorConfigInfo
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    public class ConnectorMapping
    {
        public string source_field { get; set; }
        public Guid? attributeid { get; set; }
    }

    public class ConnectorCustomFieldDefaultMapping
    {
        public ConnectorMappingEntityType entity_type { get; set; }
        public string source_field { get; set; }
    }

    public class ConnectorInfo
    {
        public Guid run_as_user_id { get; set; }
        public List<ConnectorConfigInfo> configuration { get; set; } = new List<ConnectorConfigInfo>();
        public List<ConnectorMapping> mappings { get; set; } = new List<ConnectorMapping>();
        public List<ConnectorCustomFieldDefaultMapping> custom_field_default_mappings { get; set; }
    }

    public class ConnectorManualModeSetting
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class ConnectorMappingExclusion
    {
        public ConnectorMappingEntityType entity_type { get; set; }
    }

    public class ConnectorCustomField
    {
        public ConnectorCustomField(ConnectorMappingEntityType entity_type, string source_field, string name, List<AttributeType> attribute_types, List<string> values)
        {
            EntityType = entity_type;
            SourceField = source_field;
            Name = name;
            AttributeTypes = attribute_types;
            Values = values;
        }

        public ConnectorMappingEntityType EntityType { get; }
        public string SourceField { get; }
        public string Name { get; }
        public List<AttributeType> AttributeTypes { get; }
        public List<string> Values { get; }
    }

    public class ConnectorLicenseDetail
    {
        public Guid ConnectorLicenseId { get; set; }
        public bool RequiresLicense { get; set; }
    }
}

namespace Contracts.IO
{
    // The server runs on Windows, so these are Windows' invalid path and file name characters.
    public static class Path
    {
        private const string _invalid_path_chars = "\"<>|";
        private const string _invalid_file_name_chars = ":*?\\/";

        public static char[] GetInvalidPathChars()
        {
            List<char> chars = new List<char>(_invalid_path_chars);
            for (char c = '\0'; c < ' '; c++)
            {
                chars.Add(c);
            }
            return chars.ToArray();
        }

        public static char[] GetInvalidFileNameChars()
        {
            List<char> chars = new List<char>(GetInvalidPathChars());
            chars.AddRange(_invalid_file_name_chars);
            return chars.ToArray();
        }
    }
}
