/*
 * Serializable wrapper that holds ProjectContactItem entries under one items list.
 */
using System;
using System.Collections.Generic;

namespace ConnectorTotalSynergy
{
    [Serializable()]
    public class ProjectContactData
    {
        public List<ProjectContactItem> items { get; set; }
    }
}
