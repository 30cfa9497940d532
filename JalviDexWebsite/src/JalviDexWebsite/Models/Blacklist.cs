/*
 * Holds one blocked URL tied to a user by UserId, with its own Guid key and creation and update
 * times.
 */
using System;

namespace JalviDexWebsite.Models
{
    public class Blacklist
    {
        public Blacklist()
        {

        }
        public Guid BlacklistId { get; set; }
        public string Url { get; set; }
        public Guid UserId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
