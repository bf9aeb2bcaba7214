/*
 * One selectable option of a custom field, given by id and name.
 */
using System;

namespace ConnectorTotalSynergy
{
    [Serializable()]
    public class CustomFieldOption
    {
        public string id { get; set; }
        public string name { get; set; }
    }
}
