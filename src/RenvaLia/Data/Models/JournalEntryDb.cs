/*
 * Database row for one journal entry, kept as JSON text under an integer key that the database
 * generates on insert.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using RenvaLia.Cache.Model;
using IxbeRex.Util;
using log4net;

namespace RenvaLia.Data.Models
{
    /// <summary>
    /// Database entity representing <see cref="IxbeRex.Event.JournalEntry"/>
    /// </summary>
    public class JournalEntryDb
    {
        /// <summary>
        /// Identity generation means callers leave Id unset and read it back after saving.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        public string Json { get; set; }
    }
}
