/*
 * Carries the full contact or company record nested in ProjectContactItem.contact. It shares many
 * property names with ContactItem but differs in types: several fields that are strings there are
 * object here, organisationId is int instead of string, and its dates are non-nullable DateTime.
 */
using System;
using System.Collections.Generic;

namespace ConnectorTotalSynergy
{
    [Serializable()]
    public class ProjectContactOrCompany
    {
        public string id { get; set; }
        public int contactTypeId { get; set; }
        public int organisationId { get; set; }
        public string organisation { get; set; }
        /// <summary>
        /// Properties typed object hold whatever the deserializer or caller assigns, so readers
        /// must check the runtime type before casting.
        /// </summary>
        public object avatar { get; set; }
        public bool isStaff { get; set; }
        public PhoneAndOtherContacts phones { get; set; }
        public string timezoneId { get; set; }
        /// <summary>
        /// userCurrentDate, createdDate and updatedDate are non-nullable and read as
        /// DateTime.MinValue when unset.
        /// </summary>
        public DateTime userCurrentDate { get; set; }
        public object rolesDisplay { get; set; }
        /// <summary>
        /// roleIds is a list of object, so each element's type must be checked before use.
        /// </summary>
        public List<object> roleIds { get; set; }
        public object emailDomain { get; set; }
        public object web { get; set; }
        public object jobTitle { get; set; }
        public string name { get; set; }
        public string initials { get; set; }
        public string localTime { get; set; }
        public object salutationId { get; set; }
        public string salutation { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string email { get; set; }
        public object cardId { get; set; }
        /// <summary>
        /// hasAddresses is a separate flag, and nothing here ties it to whether the four Address
        /// properties are null.
        /// </summary>
        public bool hasAddresses { get; set; }
        public Address addressHome { get; set; }
        public Address addressWork { get; set; }
        public Address addressPostal { get; set; }
        public Address addressOther { get; set; }
        public string typeColumnDisplay { get; set; }
        public string typeDisplay { get; set; }
        public object website { get; set; }
        public object phoneDisplay { get; set; }
        public object profileImageURL { get; set; }
        public object email2 { get; set; }
        public object email3 { get; set; }
        public object email4 { get; set; }
        public bool isActive { get; set; }
        public object abn { get; set; }
        public object acn { get; set; }
        public object contactStatusId { get; set; }
        public string contactStatus { get; set; }
        public object accountManagerId { get; set; }
        public string accountManagerName { get; set; }
        public object accountCode { get; set; }
        /// <summary>
        /// subContactTypeId and the security fields are non-nullable ints, so an absent value reads
        /// as 0.
        /// </summary>
        public int subContactTypeId { get; set; }
        public object parentContactId { get; set; }
        public string parentContactName { get; set; }
        public object tags { get; set; }
        public object position { get; set; }
        public int securityLevelId { get; set; }
        public string securityLevel { get; set; }
        public int baseAccessLevel { get; set; }
        public object accountStrategy { get; set; }
        public DateTime createdDate { get; set; }
        public DateTime updatedDate { get; set; }
        public List<CustomFieldItem> customFields { get; set; }
    }

}
