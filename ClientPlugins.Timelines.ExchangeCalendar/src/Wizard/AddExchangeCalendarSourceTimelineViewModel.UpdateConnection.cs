/*
 * Called by the Exchange add-timeline wizard to turn the page's fields and the stored sign-in
 * credentials into a timeline. An exception from parsing, from the trial import or from saving
 * skips AddTimeline and UpdateTimeline. By then, however, an edited timeline has already had its
 * fields overwritten in place.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Common.Localization;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public partial class AddExchangeCalendarSourceTimelineViewModel
{
	/// <summary>
	/// Saves the page into the edited timeline or a new one, with the signed-in tokens, once
	/// importing today's events works with them; a failure goes to Error.
	/// </summary>
	private bool UpdateConnection()
	{
		try
		{
			ExchangeCalendarTimeline timeline;
			if (base.State.EditedTimeline == null)
			{
				timeline = (ExchangeCalendarTimeline)_timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
				timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
			}
			else
			{
				timeline = (ExchangeCalendarTimeline)base.State.EditedTimeline;
			}

			timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["Office 365 Calendar"] : Title;
			// UpdateInterval holds seconds as text; "300" gives five minutes. Text that is not a
			// whole number makes int.Parse throw, and the exception ends up in Error.
			timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(UpdateInterval));
			timeline.Color = GetAlternativeColor();
			timeline.AccessToken = _office365Credentials.AccessToken;
			timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_office365Credentials.ValidUntil);
			// Each byte of the token cache is widened to an int, so bytes 0x01 and 0xFF become 1
			// and 255.
			timeline.SerializedTokenCache = _office365Credentials.SerializedTokenCache.Select(b => (int)b).ToArray();
			timeline.SerializedTokenCacheFormat = _office365Credentials.SerializedTokenCacheFormat;

			// Imports from today's midnight to tomorrow's midnight by the plug-in's Clock, passing
			// the day-start shift along. Nothing is kept from this call; it matters only in that
			// it throws when the tokens or the calendar cannot be used.
			ExchangeCalendarImporter.GetEvents(timeline, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), Clock.Now().Date, Clock.Now().AddDays(1).Date, _office365CalendarService, null, _globalAppSettings.GetSnapshot().GetDayStartShift());

			timeline.SourceAddress = "";
			if (base.State.EditedTimeline == null)
			{
				base.State.AddTimeline(timeline);
			}
			else
			{
				base.State.UpdateTimeline(timeline);
			}
			return true;
		}
		catch (Exception ex)
		{
			Error = ex;
			return false;
		}
	}
}
