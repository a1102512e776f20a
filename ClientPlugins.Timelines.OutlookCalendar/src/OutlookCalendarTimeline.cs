/*
 * A timeline that keeps its calendar list and category flag in the base Properties dictionary, and
 * writes a default back the first time a missing value is read.
 */
using System;
using System.Collections.Generic;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarTimeline : Timeline
{
	public List<OutlookCalendar> OutlookCalendars
	{
		get
		{
			// When the lookup yields null, a new empty list is stored through the setter and
			// returned, so later reads get that same list and changes to it stay in Properties.
			return GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars") ?? (OutlookCalendars = new List<OutlookCalendar>());
		}
		
		set
		{
			Properties["OutlookCalendars"] = value;
		}
	}
	
	public bool UseCategories
	{
		get
		{
			bool? useCategories = GetPropertyValueOrDefault<bool?>("UseCategories");
			// A missing value counts as true and is stored, so later reads find it set.
			if (!useCategories.HasValue)
			{
				UseCategories = true;
				return true;
			}
			else
			{
				return useCategories.GetValueOrDefault();
			}
		}

		set
		{
			Properties["UseCategories"] = value;
		}
	}

	public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
		: base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
	{
	}
}
