/*
 * Pairs a computer login username with a user id, both kept as plain strings.
 */
namespace JalviDexWebsite.Models
{
    public class ComputerUser
    {
        public ComputerUser()
        {

        }
        public string computer_username { get; set; }
        public string jalvidex_user_id { get; set; }
    }
}
