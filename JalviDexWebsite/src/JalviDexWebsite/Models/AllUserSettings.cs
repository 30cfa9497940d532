/*
 * Groups one user's blocked URLs, allowed URLs, blocked process names, computer-user links and
 * website access windows into one object. The constructor creates every list empty, so callers can
 * add to them without a null check.
 */
using System.Collections.Generic;

namespace JalviDexWebsite.Models
{
    public class AllUserSettings
    {
        public List<Blacklist> blacklists { get; set; }
        public List<Whitelist> whitelists { get; set; }
        public List<BlacklistProcess> blacklistProcesses { get; set; }
        public List<ComputerUser> computerUsers { get; set; }
        public List<WebsiteAccessWindow> accessWindows { get; set; }

        public AllUserSettings()
        {
            blacklists = new List<Blacklist>();
            whitelists = new List<Whitelist>();
            blacklistProcesses = new List<BlacklistProcess>();
            computerUsers = new List<ComputerUser>();
            accessWindows = new List<WebsiteAccessWindow>();
        }
    }
}
