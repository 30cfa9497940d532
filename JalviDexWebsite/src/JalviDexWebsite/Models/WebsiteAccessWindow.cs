/*
 * Holds a time range, Start to End, and the number of the day of the week it applies to.
 */
using System;

namespace JalviDexWebsite.Models
{
    public class WebsiteAccessWindow
    {
        public WebsiteAccessWindow()
        {

        }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        /// <summary>The window's day: 0 = Sunday … 6 = Saturday.</summary>
        public int DayOfWeek { get; set; }
    }
}
