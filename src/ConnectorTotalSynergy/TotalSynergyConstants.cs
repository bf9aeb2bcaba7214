/*
 * Groups three numeric enums for field data types, custom field owner kinds and contact kinds.
 * Each starts at 1, so a default value of 0 matches no named member.
 */
namespace ConnectorTotalSynergy
{
    public static class TotalSynergyConstants
    {
        public enum DataTypeId
        {
            Text = 1,
            Richtext = 2,
            MultiSelectList = 3,
            SingleSelectDropDown = 4,
            Date = 5,
            Number = 6
        }

        public enum CustomFieldParentType
        {
            Contact = 1,
            Company = 2,
            Property = 3,
            Supplier = 4,
            Trader = 5,
            Job = 6,
            Project = 7
        }

        public enum ContactType
        {
            Customer = 1,
            Supplier = 2,
            Company = 3
        }
    }
}
