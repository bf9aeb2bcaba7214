/*
 * Holds one page of ContactItem results: the items, the current page number and a next-page flag.
 */
using System;
using System.Collections.Generic;

namespace ConnectorTotalSynergy
{
    [Serializable()]
    public class ContactDataObject
    {
        public List<ContactItem> items { get; set; }
        public int currentPage { get; set; }
        public bool hasNext { get; set; }
    }
}
