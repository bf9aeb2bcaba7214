/*
 * Holds one page of DataItem results with the current page number and a next-page flag.
 */
using System.Collections.Generic;

namespace ConnectorTotalSynergy
{
    [System.Serializable()]
    public class DataObject
    {
        public List<DataItem> items { get; set; }
        public int currentPage { get; set; }
        public bool hasNext { get; set; }

    }
}
