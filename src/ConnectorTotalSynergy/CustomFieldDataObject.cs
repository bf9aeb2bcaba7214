/*
 * Holds one page of CustomFieldItem results; unlike the other page types, it also carries
 * totalPages.
 */
using System;
using System.Collections.Generic;

namespace ConnectorTotalSynergy
{
    [Serializable()]
    public class CustomFieldDataObject
    {
        public List<CustomFieldItem> items { get; set; }
        public int currentPage { get; set; }
        public bool hasNext { get; set; }
        public int totalPages { get; set; }
    }
}
