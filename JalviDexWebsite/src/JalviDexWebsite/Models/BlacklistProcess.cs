/*
 * Holds one blocked process name tied to a user by UserId, with its own Guid key and creation and
 * update times.
 */
using System;

namespace JalviDexWebsite.Models
{
    public class BlacklistProcess
    {
        public BlacklistProcess()
        {

        }
        public Guid BlacklistProcessId { get; set; }
        public string ProcessName { get; set; }
        public Guid UserId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
