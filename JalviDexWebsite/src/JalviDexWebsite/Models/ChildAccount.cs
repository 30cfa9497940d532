/*
 * Holds a child login: a Guid Id, credentials, display details, role, email and photo. It links to
 * its parent through parent_id, which is a string and not a Guid like Id.
 */
using System;

namespace JalviDexWebsite.Models
{
    public class ChildAccount
    {
        public string parent_id { get; set; }
        public Guid Id { get; set; }
        public string username { get; set; }
        public string hashed_password{ get; set; }
        public string display_name{ get; set; }
        public string role{ get; set; }
        public string email{ get; set; }
        public string profile_photo{ get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public ChildAccount()
        {

        }
    }
}
