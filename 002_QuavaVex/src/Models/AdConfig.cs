/*
 * Plain settings holder with public fields and defaults: lifetime 7, maxDisplayMinutes 600,
 * autoRefreshMsecs -1.
 */
using System.Collections.Generic;

namespace QuavaVex.Models
{
    public class AdConfig
    {
        public int displayPercentage;
        public int lifetime = 7;
        public int maxDisplayMinutes = 600;
        public List<string> contexts;

        public int autoRefreshMsecs = -1;
    }
}
