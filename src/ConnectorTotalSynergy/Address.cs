/*
 * Plain data holder for a postal address plus latitude and longitude, marked serializable so
 * instances can be copied by .NET serialization.
 */
using System;

namespace ConnectorTotalSynergy
{
    [Serializable()]
    public class Address
    {
        public string address1 { get; set; }
        public string address2 { get; set; }
        public string town { get; set; }
        public string state { get; set; }
        public string country { get; set; }
        public string zipCode { get; set; }
        public double latitude { get; set; }
        public double longitude { get; set; }
    }
}
