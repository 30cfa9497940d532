/*
 * Holds one URL entry for a child user, keyed by its own Guid. IsApproved starts false, so a new
 * entry counts as unapproved until it is set.
 */
using System;

namespace JalviDexWebsite.Models
{
    public class Whitelist
    {
        public Whitelist()
        {

        }
        public Guid WhitelistId { get; set; }
        public string Url { get; set; }
        public Guid ChildUserId { get; set; }
        public bool IsApproved { get; set; } = false;
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
