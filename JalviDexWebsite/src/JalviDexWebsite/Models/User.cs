/*
 * Holds a site user's Guid key, username, email, role string, and creation and update timestamps,
 * with no behavior of its own.
 */
using System;

namespace JalviDexWebsite.Models
{
    public class User
    {
        public Guid UserId { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string Role { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public User()
        {

        }
    }
}
