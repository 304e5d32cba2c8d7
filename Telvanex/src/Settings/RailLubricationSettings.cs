/*
 * Keeps the root tag given by the caller together with three fixed element names for rail
 * lubrication, all exposed read-only.
 */
namespace Telvanex.Settings
{
    public class RailLubricationSettings
    {
        private const string railLubricationNodeTag = "raillubrication";
        private const string lastRailLubricationTag = "LastLubricationDate";
        private const string minimumDaysBeforeWarningTag = "MinimumDaysBeforeWarning";
        

        private string rootTag { get; }

        public RailLubricationSettings(string rootTagSettingsFile)
        {
            // Stored unchanged and never validated, so a null argument comes back from RootTag as
            // null.
            rootTag = rootTagSettingsFile;
        }

        public string RootTag { get { return rootTag; } }
        public string RailLubricationNodeTag { get { return railLubricationNodeTag; } }
        public string LastRailLubricationTag { get { return lastRailLubricationTag; } }
        public string MinimumDaysBeforeWarningTag { get { return minimumDaysBeforeWarningTag; } }
    }

}
