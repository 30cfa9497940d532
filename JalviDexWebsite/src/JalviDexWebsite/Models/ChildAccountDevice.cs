/*
 * Records one device tied to a child account: its name, OS, device identifier and computer login
 * name, under an integer Id and a user Guid.
 */
using System;

namespace JalviDexWebsite.Models
{
    public class ChildAccountDevice
    {
        public string ChildAccountId { get; set; }
        public int Id { get; set; }
        public Guid UserId { get; set; }
        public string DeviceName { get; set; }
        public string ComputerLoginUsername { get; set; }
        public string DeviceOS { get; set; }
        public string DeviceId { get; set; }
    }
}
