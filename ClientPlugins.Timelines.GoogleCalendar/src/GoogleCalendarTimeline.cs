/*
 * Defines a timeline type whose color and calendar list live in the inherited Properties store,
 * plus a WPF validation rule that rejects null or empty wizard input.
 */
using Oblatix.ManicTime.Plugins.Timelines;
using System;
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public int GroupColor
        {
            get { return GetPropertyValueOrDefault<int>(StringResolver.Lookup(27584)); }
            set { Properties["GroupColor"] = value; }
        }

        /// <summary>
        /// Identifies which calendars
        /// </summary>
        public String[] CalendarsToShow
        {
            get { return GetPropertyValueOrDefault<String[]>(StringResolver.Lookup(26843)); }
            set { Properties["CalendarsToShow"] = value; }
        }

        public GoogleCalendarTimeline( TimelineType timelineType, string typeName,
            string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        { }
    }

    /// <summary>
    /// Used to implement requirements in the input fields of the wizard - leveraging WPF data validation.
    /// </summary>
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Starts as valid, so only the emptiness check below can make the result invalid.
            var result = new ValidationResult(true, null);

            var stringValue = value;

            // Null is mapped to an empty string, so the ToString call below cannot throw and null
            // counts as empty.
            if (value == null)
                stringValue = string.Empty;

            // Tests the text form of any value, so " " (length 1) or the number 0 ("0") passes
            // while "" fails.
            if (stringValue.ToString().Length == 0)
                result = new ValidationResult(false, "Must be at least one character.");

            return result;
        }
    }
}
