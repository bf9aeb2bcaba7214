/*
 * Describes one custom field and its value; the same type appears in the customFields lists of
 * contacts, projects and project contacts.
 */
using System.Collections.Generic;

namespace ConnectorTotalSynergy
{
    [System.Serializable()]
    public class CustomFieldItem
    {
        public bool isSelected { get; set; }
        public string customFieldId { get; set; }
        public string name { get; set; }
        public bool isRequired { get; set; }
        public bool isMandatory { get; set; }
        public bool isActive { get; set; }

        /// <summary>
        /// value, date and number are all strings, so dates and numbers need parsing before use.
        /// </summary>
        public string value { get; set; }
        public int parentTypeId { get; set; }
        public int dataTypeId { get; set; }
        public int decimalPlaces { get; set; }
        public string date { get; set; }
        public string number { get; set; }
        /// <summary>
        /// Null unless assigned.
        /// </summary>
        public List<CustomFieldOption> customFieldOptions { get; set; }
    }
}
