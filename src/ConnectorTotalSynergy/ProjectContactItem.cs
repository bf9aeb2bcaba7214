/*
 * Describes one contact's role on a project, and nests the full contact or company record in
 * contact.
 */
using System;

namespace ConnectorTotalSynergy
{
    [Serializable()]
    public class ProjectContactItem
    {
        /// <summary>
        /// The ids here are int, while ProjectContactOrCompany.id and ContactItem.id are strings.
        /// </summary>
        public int id { get; set; }
        public int contactId { get; set; }
        public string name { get; set; }
        public int contactTypeId { get; set; }
        public string roleDisplay { get; set; }
        public bool isActive { get; set; }
        public int projectId { get; set; }
        public string projectNameDisplay { get; set; }
        /// <summary>
        /// These dates are non-nullable, so an unset value reads as DateTime.MinValue.
        /// </summary>
        public DateTime updatedDate { get; set; }
        public DateTime createdDate { get; set; }
        public ProjectContactOrCompany contact { get; set; }
        public bool isManager { get; set; }
        public bool isPrimary { get; set; }
        public bool isInvoice { get; set; }
        public bool isCareOf { get; set; }
    }
}
