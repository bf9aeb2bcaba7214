/*
 * Carries the fields of one contact as plain properties with no behaviour, and is the element type
 * of ContactDataObject.items. It uses Address for four separate addresses, PhoneAndOtherContacts
 * for phones and CustomFieldItem for its custom field list, so a change to any of those types
 * changes this shape too.
 */
using System;
using System.Collections.Generic;

namespace ConnectorTotalSynergy
{

    [Serializable()]
    public class ContactItem
    {
        /// <summary>
        /// Identifiers such as id, organisationId and parentContactID are strings here, while
        /// ProjectContactItem keeps its ids as int, so matching records across the two needs a
        /// conversion.
        /// </summary>
        public string id { get; set; }
        public string organisationId { get; set; }
        public string organisation { get; set; }
        /// <summary>
        /// isStaff and isActive are non-nullable bools, so a value that was never set reads as
        /// false.
        /// </summary>
        public bool isStaff { get; set; }
        public string timezoneId { get; set; }
        public string staffTypeName { get; set; }
        public string rolesDisplay { get; set; }
        public string emailDomain { get; set; }
        public string web { get; set; }
        public string jobTitle { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string email { get; set; }
        public string email2 { get; set; }
        public string email3 { get; set; }
        public string email4 { get; set; }
        public bool isActive { get; set; }
        public string salutation { get; set; }
        public Address addressHome { get; set; }
        public Address addressPostal { get; set; }
        public Address addressWork { get; set; }
        public Address addressOther { get; set; }
        public string website { get; set; }
        public string phoneDisplay { get; set; }
        public string profileImageURL { get; set; }
        public string typeDisplay { get; set; }
        public string parentContactID { get; set; }
        public string parentContactName { get; set; }
        /// <summary>
        /// personnelCount is a string, not a number, and must be parsed before any arithmetic.
        /// </summary>
        public string personnelCount { get; set; }
        public string contactTypeId { get; set; }
        public string cardId { get; set; }
        public string staffCardId { get; set; }
        public string accountManagerId { get; set; }
        public string accountCode { get; set; }
        public string acn { get; set; }
        public string abn { get; set; }
        public string name { get; set; }
        public PhoneAndOtherContacts phones { get; set; }
        /// <summary>
        /// Null unless assigned, so code that loops over customFields must check for null first.
        /// </summary>
        public List<CustomFieldItem> customFields { get; set; }
        public string contactStatus { get; set; }

    }
}
