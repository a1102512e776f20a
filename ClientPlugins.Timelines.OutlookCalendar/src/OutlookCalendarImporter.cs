/*
 * Reads appointments and calendar folders from Outlook through late-bound COM, reaching each
 * Outlook member by name through the reflection helper InvokeMember. GetEvents turns each
 * appointment that overlaps a time range, in each chosen calendar, into an Activity. It assigns
 * groups either from Outlook categories collected in an OutlookGroups list or from one group per
 * distinct subject. GetAllCalendarFolders walks the folder tree through the recursive
 * GetCalendarFoldersFromFolders and gathers calendar folders with slash-joined path names. COM
 * objects taken along the way are released with Marshal.ReleaseComObject, and the application
 * object is released in a finally block.
 */
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Oblatix.ManicTime.Common.Win32.COM;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarImporter
    {
		/// <summary>
		/// Returns activities for appointments overlapping the range from–to across
		/// outlookCalendars. The getNewGroup and getNewActivity factories let the caller supply the
		/// concrete Group and Activity instances. Timed events are clipped to the range, while
		/// all-day events cover the whole range and are marked inactive.
		/// </summary>
		public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars,
		bool useCategories,
		Func<Group> getNewGroup,
		Func<Activity> getNewActivity,
		DateTime from,
		DateTime to,
		TimeSpan dayStartShift)
		{
			object outlookApplication = null;
			// The outer try/finally releases the application object even when a later COM call
			// throws.
			try
			{
				try
				{
					try
					{
						// Attaching to an active instance is tried first. A FileNotFoundException
						// carrying the registry message is logged and the attach is tried once
						// more; any other FileNotFoundException propagates.
						outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
					}
					catch (System.IO.FileNotFoundException x)
					{
						if (!x.Message.Contains("Class Outlook.Application does not exist in registry on the client or on the server"))
							throw;
						ApplicationLog.WriteError(x);
						outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
					}
				}
				catch (COMException e)
				{
					ApplicationLog.WriteError(e);
					// When attaching fails with a COMException, a new instance is created from the
					// ProgID instead.
					outlookApplication = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
				}
				var session = InvokeMember(outlookApplication, "Session", BindingFlags.Public | BindingFlags.GetProperty);
				var result = new List<Activity>();
				var outlookGroups = new OutlookGroups();
				var outlookNamespace = InvokeMember(outlookApplication, Strings.GetString(19941),
					BindingFlags.Public | BindingFlags.InvokeMethod, new object[] { Strings.GetString(19794) });
				// A COMException while reading categories is swallowed, so outlookGroups ends up
				// with no category groups and GetGroup falls back to the calendar's default group.
				try
				{
					var categoryList = (IEnumerable)InvokeMember(outlookNamespace,
						"Categories", BindingFlags.Public | BindingFlags.GetProperty);
					foreach (var category in categoryList)
					{
						// Each category becomes a group whose DisplayName, DisplayKey and SourceId
						// are all the category name, because GetGroup matches on DisplayName.
						var manicTimeCategory = getNewGroup();
						manicTimeCategory.Color = OutlookGroups.MapOutlookColorToColor((int)InvokeMember(category,
							"Color", BindingFlags.Public | BindingFlags.GetProperty));
						manicTimeCategory.DisplayName = InvokeMember(category, "Name",
							BindingFlags.Public | BindingFlags.GetProperty).ToString();
						manicTimeCategory.DisplayKey = manicTimeCategory.DisplayName;
						manicTimeCategory.SourceId = manicTimeCategory.DisplayName;
						outlookGroups.Add(manicTimeCategory);
					}
					Marshal.ReleaseComObject(categoryList);
				}
				catch (COMException)
				{
				}

				//http://msdn.microsoft.com/en-us/library/office/ff184740.aspx
				var filter = "[Start] < '" + to.ToString(Strings.GetString(19835)) + "' AND [End] > '" + from.ToString(Strings.GetString(19835)) + "' AND [IsRecurring] = 'False'";
				foreach (var selectedCalendar in outlookCalendars)
				{
					// A null OutlookCalendarId selects the default calendar folder; otherwise the
					// folder is fetched from the session by its entry ID.
					var singleCalendar = selectedCalendar.OutlookCalendarId == null ?
						InvokeMember(outlookNamespace, "GetDefaultFolder", BindingFlags.Public | BindingFlags.InvokeMethod, new object[] { OlDefaultFolders.olFolderCalendar }) :
						InvokeMember(session, "GetFolderFromID", BindingFlags.Public | BindingFlags.InvokeMethod, new object[] { selectedCalendar.OutlookCalendarId });
					var calendarItems = InvokeMember(singleCalendar, "Items", BindingFlags.Public | BindingFlags.InvokeMethod, null);
					// A fresh default group is made for each calendar, and SetDefaultGroup swaps
					// out the previous calendar's default. Uncategorised events therefore land in
					// a group named and coloured after their own calendar.
					var defaultGroup = getNewGroup();
					outlookGroups.SetDefaultGroup(defaultGroup);
					defaultGroup.DisplayName = selectedCalendar.Name;
					defaultGroup.DisplayKey = defaultGroup.DisplayName;
					defaultGroup.Color = selectedCalendar.Color;
					defaultGroup.SourceId = selectedCalendar.OutlookCalendarId;
					InvokeMember(calendarItems, "Sort", BindingFlags.Public | BindingFlags.InvokeMethod, new object[] { "[Start]", false });
					InvokeMember(calendarItems, Strings.GetString(20181), BindingFlags.Public | BindingFlags.SetProperty, new object[] { true });
					// Restrict applies the filter built above: non-recurring items whose Start is
					// before to and whose End is after from. The loop below still re-checks the
					// bounds.
					var filtered = InvokeMember(calendarItems, "Restrict", BindingFlags.Public | BindingFlags.InvokeMethod, new object[] { filter });
					var calendarEvent = InvokeMember(filtered, "GetFirst", BindingFlags.Public | BindingFlags.InvokeMethod, null);

					// Keyed by lower-cased subject and rebuilt per calendar, so "Standup" and
					// "standup" share one group within a calendar, but the same subject in two
					// calendars yields two group objects.
					var groupsList = new Dictionary<string, Group>();
					while (calendarEvent != null)
					{
						var eventStart = (DateTime) InvokeMember(calendarEvent, "Start", BindingFlags.Public | BindingFlags.GetProperty);
						var eventEnd = (DateTime)InvokeMember(calendarEvent, "End", BindingFlags.Public | BindingFlags.GetProperty);
						var eventAllDayEvent = (bool)InvokeMember(calendarEvent, "AllDayEvent", BindingFlags.Public | BindingFlags.GetProperty);
						// A timed event needs a positive duration and must touch the inclusive
						// range. An all-day event is kept when its start, converted with
						// FromUnshiftedDateTime, is not after from.AsStartDate(dayStartShift).
						if ((!eventAllDayEvent && (eventStart <= to && eventEnd >= from && eventStart < eventEnd))
						     || (eventAllDayEvent && eventStart.FromUnshiftedDateTime() <= from.AsStartDate(dayStartShift)))
						{
							var displayName = InvokeMember(calendarEvent, "Subject", BindingFlags.Public | BindingFlags.GetProperty).ToString();
							var eventLocation = InvokeMember(calendarEvent, "Location", BindingFlags.Public | BindingFlags.GetProperty).ToString();
							var eventDetail = InvokeMember(calendarEvent, Strings.GetString(19979), BindingFlags.Public | BindingFlags.GetProperty).ToString();
							var eventId = InvokeMember(calendarEvent, "EntryID", BindingFlags.Public | BindingFlags.GetProperty).ToString();
							var eventBody = InvokeMember(calendarEvent, "Body", BindingFlags.Public | BindingFlags.GetProperty).ToString();
							var activity = getNewActivity();

							activity.SourceId = eventId;
							// Subject "Review" with detail "Room 2" gives "Review in Room 2"; an
							// empty detail leaves the subject unchanged.
							activity.DisplayName = displayName + (!string.IsNullOrEmpty(eventDetail) ? " in " + eventDetail : "");
							var calendarEventCategories = InvokeMember(calendarEvent, "Categories", BindingFlags.Public | BindingFlags.GetProperty).ToString();
							if (useCategories)
							{
								// Only the first listed category decides the group (see
								// OutlookGroups.GetGroup).
								activity.Group = outlookGroups.GetGroup(calendarEventCategories);
							}
							else
							{
								var newGroupName = displayName;
								if (!groupsList.ContainsKey(newGroupName.ToLower()))
								{
									var manicTimeProject = getNewGroup();

									manicTimeProject.DisplayName = newGroupName;
									manicTimeProject.DisplayKey = manicTimeProject.DisplayName;
									manicTimeProject.Color = RandomColorGenerator.GetRandomColor(newGroupName);
									manicTimeProject.SourceId = newGroupName;

									groupsList.Add(newGroupName.ToLower(), manicTimeProject);
								}
								activity.Group = groupsList[newGroupName.ToLower()];
							}

							// With location "A" and body "notes" the tooltip is "Location: A", a
							// newline, then "notes". With only a body it is the body alone, and
							// with neither it is empty.
							string tooltip = !string.IsNullOrEmpty(eventLocation) || !string.IsNullOrEmpty(eventBody)
								? (!String.IsNullOrEmpty(eventLocation)
									? (!string.IsNullOrEmpty(eventBody) ? "Location: " + eventLocation + System.Environment.NewLine + eventBody : "Location: " + eventLocation)
									: eventBody)
								: "";
							activity.TooltipDescription = tooltip;
							// DetailsDescription is computed from the raw tooltip before
							// TooltipDescription is overwritten with its formatted version on the
							// next line.
							activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(tooltip);
							activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(tooltip);

							if (eventAllDayEvent)
							{
								activity.StartTime = from;
								activity.EndTime = to;
								activity.IsActive = false;
							}
							else
							{
								// Clipping example: range 09:00–09:45 and event 08:30–10:00 give
								// an activity of 09:00–09:45.
								activity.StartTime = from > eventStart ? from : eventStart;
								activity.EndTime = to < eventEnd ? to : eventEnd;
							}
							result.Add(activity);
						}
						// Each appointment is released before moving on, including those that
						// failed the check above.
						Marshal.ReleaseComObject(calendarEvent);
						calendarEvent = InvokeMember(filtered, "GetNext", BindingFlags.Public | BindingFlags.InvokeMethod);
					}
					Marshal.ReleaseComObject(filtered);
					Marshal.ReleaseComObject(calendarItems);
					Marshal.ReleaseComObject(singleCalendar);

				}
				Marshal.ReleaseComObject(outlookNamespace);
				Marshal.ReleaseComObject(session);
				// Activities follow the order of outlookCalendars, and within each calendar the
				// order the restricted collection returns.
				return result.ToArray();
			}
			finally
			{
				// The null check covers a failure before any application object was obtained.
				if (outlookApplication != null)
					Marshal.ReleaseComObject(outlookApplication);
			}
		}
	
		/// <summary>
		/// Unlike GetEvents, this always creates a new application instance rather than attaching
		/// first. It starts the recursion at level 1 with an empty path prefix.
		/// </summary>
		public static List<OutlookCalendarFolder> GetAllCalendarFolders()
		{
			object outlookApplication = null;
			try
			{
				outlookApplication = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
				var outlookSession = InvokeMember(outlookApplication, "Session", BindingFlags.GetProperty);
				var outlookFolders = InvokeMember(outlookSession, "Folders", BindingFlags.GetProperty);
				var result = new List<OutlookCalendarFolder>();
				GetCalendarFoldersFromFolders(result, "", outlookFolders, 1);
				Marshal.ReleaseComObject(outlookSession);
				Marshal.ReleaseComObject(outlookFolders);
				return result;
			}
			finally
			{
				if (outlookApplication != null)
					Marshal.ReleaseComObject(outlookApplication);
			}
		}

		/// <summary>
		/// Folders whose DefaultItemType is 1 are added with their path. Every folder at levels 1
		/// and 2 is descended into; deeper down, only type-1 folders are. For example, a type-1
		/// folder "Calendar" under "Mailbox" is added as "Mailbox/Calendar", while a non-type-1
		/// folder at level 3 is neither added nor searched.
		/// </summary>
		private static void GetCalendarFoldersFromFolders(List<OutlookCalendarFolder> result, string preFolder, object outlookFolders,
			int foldersLevel)
		{
			var outlookFolder = InvokeMember(outlookFolders, "GetFirst", BindingFlags.InvokeMethod | BindingFlags.Public);
			// An exception on one folder is logged and the loop continues. The finally block
			// releases that folder and fetches the next one, so its siblings are still visited.
			while (outlookFolder != null)
				try
				{
					var folderType = InvokeMember(outlookFolder, "DefaultItemType", BindingFlags.GetProperty);
					var folderName = InvokeMember(outlookFolder, "Name", BindingFlags.GetProperty);
					var folderId = InvokeMember(outlookFolder, "EntryID", BindingFlags.GetProperty);
					if ((int) folderType == 1)
					{
						result.Add(new OutlookCalendarFolder
						{
							Name = string.IsNullOrEmpty(preFolder) ? folderName.ToString() : (preFolder + "/" + folderName),
							Id = folderId.ToString()
						});
					}
					var subFolders = InvokeMember(outlookFolder, "Folders", BindingFlags.GetProperty);
					if ((int) folderType == 1 || foldersLevel <= 2)
						GetCalendarFoldersFromFolders(result,
							string.IsNullOrEmpty(preFolder) ? folderName.ToString() : (preFolder + "/" + folderName), subFolders,
							foldersLevel + 1);

					Marshal.ReleaseComObject(subFolders);
				}
				catch (Exception e)
				{
					ApplicationLog.WriteError(e);
				}
				finally
				{
					Marshal.ReleaseComObject(outlookFolder);
					outlookFolder = InvokeMember(outlookFolders, "GetNext", BindingFlags.InvokeMethod | BindingFlags.Public);
				}
		}

		/// <summary>
		/// Calls a property or method by name on the object's runtime type. obj must be non-null,
		/// and args may be omitted.
		/// </summary>
		private static object InvokeMember(object obj, string methodName, BindingFlags atts, params object[] args)
		{
			return obj.GetType().InvokeMember(methodName, atts, null, obj, args);
		}

	}
}
