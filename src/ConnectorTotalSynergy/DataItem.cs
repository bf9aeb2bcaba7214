/*
 * Describes one project record and is the element type of DataObject.items, with plain properties
 * and no behaviour.
 */
using System;
using System.Collections.Generic;

namespace ConnectorTotalSynergy
{
    [Serializable()]
    public class DataItem
    {
        /// <summary>
        /// isDefault is a public field, not a property, so code that reflects only over properties
        /// skips it; it starts as false.
        /// </summary>
        public bool isDefault = false;
        public string id { get; set; }
        public string organisationId { get; set; }
        public string organisationName { get; set; }
        public bool isOfficeProject { get; set; }
        public string office { get; set; }
        public string projectNumber { get; set; }
        public string name { get; set; }
        public string scope { get; set; }
        public string statusName { get; set; }
        /// <summary>
        /// The dates are nullable, so a missing start, end, created or updated date stays null
        /// instead of becoming DateTime.MinValue.
        /// </summary>
        public DateTime? start { get; set; }
       
        public DateTime? end { get; set; }
        public string invoices { get; set; }
        public bool isActive { get; set; }
        public DateTime? createdDate { get; set; }
        public DateTime? updatedDate { get; set; }
        public Address address { get; set; }
        /// <summary>
        /// Null unless assigned; check before iterating.
        /// </summary>
        public List<CustomFieldItem> customFields { get; set; }
        public string prefix { get; set; }
        public string suffix { get; set; }
        public string number { get; set; }
        public string managerId { get; set; }
        public string primaryContactId { get; set; }
        public string projectTypeId { get; set; }
        public string projectType { get; set; }
        public string statusId { get; set; }
        /// <summary>
        /// statusName, statusId and status are separate strings, and nothing here keeps them in
        /// step.
        /// </summary>
        public string status { get; set; }
    }
}
