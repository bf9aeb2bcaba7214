/*
 * Links a note to a project; projectId is nullable, so null means no project is set.
 */
using System;

namespace ConnectorTotalSynergy
{
    [Serializable()]
    public class NoteLink
    {
        public int? projectId { get; set; }
    }
}
