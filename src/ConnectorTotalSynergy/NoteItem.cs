/*
 * Describes one note; its links list holds NoteLink entries that tie the note to projects.
 */
using System;
using System.Collections.Generic;

namespace ConnectorTotalSynergy
{

    [Serializable()]
    public class NoteItem
    {
        public string id { get; set; }
        public string subject { get; set; }
        public string text { get; set; }
        public bool isActive { get; set; }
        /// <summary>
        /// date is nullable, so an unset note date stays null.
        /// </summary>
        public DateTime? date { get; set; }
        public string contactId { get; set; }
        public string imageUrl { get; set; }
        public string tags { get; set; }
        public bool isNotifyingCurrentUserOfChanges { get; set; }
        public List<NoteLink> links { get; set; }
    }
}
