/*
 * Holds the groups built from Outlook categories plus one default group, and picks a group for an
 * appointment from its category string. SetDefaultGroup must be called before GetGroup, which
 * throws otherwise. The importer calls SetDefaultGroup once per calendar, so the list holds the
 * categories plus the current calendar's default. MapOutlookColorToColor converts Outlook's
 * numeric category colour into a colour value through ColorHelper.
 */
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookGroups : List<Group>
    {
        /// <summary>
        /// The default group is also stored as an element of the list, so the name search in
        /// GetGroup can return it.
        /// </summary>
        private Group _defaultGroup;

        public Group DefaultGroup
        {
            get { return _defaultGroup; }
        }

        /// <summary>
        /// Removes the previous default from the list if it is present, then appends the new one.
        /// Repeated calls keep a single default in the list.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            if (this.Contains(_defaultGroup))
                this.Remove(_defaultGroup);
            _defaultGroup = defaultGroup;
            this.Add(_defaultGroup);
        }

        /// <summary>
        /// Maps codes 0 to 25 to fixed RGB triples; for example, 4 gives (0, 255, 255). Any other
        /// code throws ArgumentOutOfRangeException, which is not a COMException and so escapes the
        /// category catch in GetEvents.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            switch (outlookColor)
            {
                case 0:
                    return ColorHelper.RgbValuesToColor(255, 128, 128);
                case 1:
                    return ColorHelper.RgbValuesToColor(255, 128, 0);
                case 2:
                    return ColorHelper.RgbValuesToColor(255, 255, 0);
                case 3:
                    return ColorHelper.RgbValuesToColor(128, 255, 0);
                case 4:
                    return ColorHelper.RgbValuesToColor(0, 255, 255);
                case 5:
                    return ColorHelper.RgbValuesToColor(0, 128, 255);
                case 6:
                    return ColorHelper.RgbValuesToColor(0, 0, 255);
                case 7:
                    return ColorHelper.RgbValuesToColor(128, 0, 255);
                case 8:
                    return ColorHelper.RgbValuesToColor(255, 0, 255);
                case 9:
                    return ColorHelper.RgbValuesToColor(255, 0, 128);
                case 10:
                    return ColorHelper.RgbValuesToColor(128, 64, 64);
                case 11:
                    return ColorHelper.RgbValuesToColor(128, 64, 0);
                case 12:
                    return ColorHelper.RgbValuesToColor(128, 128, 0);
                case 13:
                    return ColorHelper.RgbValuesToColor(64, 128, 0);
                case 14:
                    return ColorHelper.RgbValuesToColor(0, 128, 128);
                case 15:
                    return ColorHelper.RgbValuesToColor(0, 64, 128);
                case 16:
                    return ColorHelper.RgbValuesToColor(0, 0, 128);
                case 17:
                    return ColorHelper.RgbValuesToColor(64, 0, 128);
                case 18:
                    return ColorHelper.RgbValuesToColor(128, 0, 128);
                case 19:
                    return ColorHelper.RgbValuesToColor(128, 0, 64);
                case 20:
                    return ColorHelper.RgbValuesToColor(64, 0, 0);
                case 21:
                    return ColorHelper.RgbValuesToColor(128, 64, 0);
                case 22:
                    return ColorHelper.RgbValuesToColor(64, 128, 0);
                case 23:
                    return ColorHelper.RgbValuesToColor(0, 128, 0);
                case 24:
                    return ColorHelper.RgbValuesToColor(0, 128, 64);
                case 25:
                    return ColorHelper.RgbValuesToColor(128, 128, 128);

                default: throw new ArgumentOutOfRangeException("Unhandled outlook category color value.");
            }
        }

        /// <summary>
        /// Takes the first entry of the semicolon-separated list, trimmed, so "Work; Travel" looks
        /// up "Work". The match on DisplayName is exact and case-sensitive, and the first match in
        /// list order wins. An empty string or no match returns the default group.
        /// </summary>
        public Group GetGroup(string categories)
        {
            if (DefaultGroup == null)
                throw new Exception("Should have default group to search in categories.");
            if (string.IsNullOrEmpty(categories))
                return DefaultGroup;

            var category = categories.Split(';').First().Trim();

            var matches = this.FirstOrDefault(g => g.DisplayName == category);
            if (matches == null)
                matches = this.DefaultGroup;

            return matches;
        }
    }
}
