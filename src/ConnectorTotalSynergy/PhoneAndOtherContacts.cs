/*
 * Serializable data holder for a contact's phone numbers and social or messaging handles, each
 * kept as an unvalidated string.
 */
using System;

namespace ConnectorTotalSynergy
{
    [Serializable()]
    public class PhoneAndOtherContacts
    {
        public string mobile { get; set; }
        public string phone { get; set; }
        public string phone2 { get; set; }
        public string phone3 { get; set; }
        public string twitter { get; set; }
        public string linkedin { get; set; }
        public string skypeName { get; set; }
    }
}
