/*
 * Tests the Exchange calendar timeline plug-in against the fixture's local calendar server, which
 * serves events from calendar-data.json. They cover the day-view loader, the activity fetcher, the
 * importer, time conversion and a refused Graph request. The constructor adds four people to the
 * shared people store once, because the fixture outlives each test class instance.
 * MembersRecordedBy returns only the group members added during one action. MergeDuplicatedNames
 * is a shared setting, so each test that depends on it sets it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ClientPlugins.Timelines.ExchangeCalendar;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Common.Core;
using Oblatix.ManicTime.Common.Servers.Repositories;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Xunit;

namespace Plugins.Tests;

[Collection("host")]
public class ExchangeCalendarPluginTests
{
    private const string TypeName = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;
    /// <summary>
    /// The mailbox zone in which the served event times are written; GetTimes converts from it.
    /// </summary>
    private static readonly TimeZoneInfo Mailbox = TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time");
    private static readonly DateTime Day = new(2026, 12, 14);
    private readonly PluginHostFixture _fixture;

    public ExchangeCalendarPluginTests(PluginHostFixture fixture)
    {
        _fixture = fixture;
        // The constructor runs for every test while the fixture is shared, so the people are added
        // only when they are not already there. Two of them share one name with different emails,
        // and the recorded member names show the effect of that.
        if (!fixture.People.People.Any(p => p.Id == 101))
            fixture.People.People.AddRange(new[]
            {
                new Person { Id = 101, Name = "Ann Lee", Email = "ann.lee@corp.example" },
                new Person { Id = 102, Name = "Carl Diaz", Email = "carl@example.com" },
                new Person { Id = 103, Name = "Carl Diaz", Email = "carl.d@other.example" },
                new Person { Id = 104, Name = "Dee Ramos", Email = "dee@corp.example" }
            });
    }

    /// <summary>
    /// Converts a wall-clock time in the mailbox zone to local time. With the local zone forced to
    /// UTC, this zone is UTC+1 in December, so MailboxTime(14, 9) is 08:00 on the 14th.
    /// </summary>
    private static DateTime MailboxTime(int day, int hour, int minute = 0) =>
        TimeZoneInfo.ConvertTime(new DateTime(2026, 12, day, hour, minute, 0), Mailbox, TimeZoneInfo.Local);

    /// <summary>
    /// A UTC time turned into local time; with the local zone set to UTC the value is unchanged.
    /// </summary>
    private static DateTime UtcTime(int day, int hour) => new DateTime(2026, 12, day, hour, 0, 0, DateTimeKind.Utc).ToLocalTime();

    /// <summary>
    /// A signed-in timeline: its saved tokens are still valid.
    /// </summary>
    private ExchangeCalendarTimeline SignedInTimeline()
    {
        // The access token is valid for another hour, so the plug-in can use it without signing in
        // again.
        var timeline = (ExchangeCalendarTimeline)_fixture.Host.Services.GetRequiredService<ITimelineFactory>().Create(TypeName, "Work");
        timeline.AccessToken = "token-1";
        timeline.ValidUntilUtc = DateTimeOffset.UtcNow.AddHours(1).ToString("o");
        timeline.SerializedTokenCache = new[] { 1, 2, 3 };
        timeline.SerializedTokenCacheFormat = "MsalV3";
        return timeline;
    }

    private GroupMemberData[] MembersRecordedBy(Action action)
    {
        // Depends on GroupMembers only growing at the end: skipping the earlier count leaves just
        // what the action added.
        var before = _fixture.People.GroupMembers.Count;
        action();
        return _fixture.People.GroupMembers.Skip(before).ToArray();
    }

    [Fact]
    public async Task DayViewLoadsOneActivityPerEventAndRecordsMembers()
    {
        _fixture.Settings.MergeDuplicatedNames = true;
        var timeline = SignedInTimeline();
        var done = new TaskCompletionSource<(Dictionary<Timeline, DayViewLoadResult>, Exception)>();

        var members = MembersRecordedBy(() =>
        {
            // The loader reports back through a callback. Waiting inside the action keeps the
            // members it records within the captured range, and the await afterwards only reads
            // the result.
            _fixture.Host.Registry.DayViewLoaders[TypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null },
                Day, Day.AddDays(1), (result, error) => done.TrySetResult((result, error)));
            done.Task.Wait(TimeSpan.FromSeconds(30));
        });
        var (results, exception) = await done.Task;

        Assert.Null(exception);
        var activities = results[timeline].Activities;
        // The day view lists events in a different order from the fetcher below, and the "Private
        // Appointment" event has that name here, where the importer shows a real subject.
        Assert.Equal(new[] { "Holiday", "Standup", "Private Appointment", "Focus time", "Late review" }, activities.Select(a => a.Name));
        var standup = activities[1];
        // The Standup runs 09:00 to 09:30 in mailbox time, and its group id is its organizer's
        // name.
        Assert.Equal((MailboxTime(14, 9), MailboxTime(14, 9, 30), "Ann Lee"), (standup.StartTime, standup.EndTime, standup.CurrentGroupId));
        Assert.Equal("Private Appointment", activities[2].CurrentGroupId);
        // The late event runs 23:00 UTC on the 14th to 01:00 on the 15th; the day view keeps its
        // full span past the end of the day, while the importer test shows it clipped.
        Assert.Equal((UtcTime(14, 23), UtcTime(15, 1)), (activities[4].StartTime, activities[4].EndTime));

        const string link = "https://outlook.office.com/calendar/item/g1";
        // With names merged, a person found in the store is recorded once more by store name with
        // a null URL and false flag, and the shared name is recorded as "?/ carl diaz".
        Assert.Equal(new[]
        {
            new GroupMemberData("Ann Lee", "ann lee", link, true),
            new GroupMemberData("Ann Lee", "ann.lee@corp.example", null, false),
            new GroupMemberData("Ann Lee", "bob", link, true),
            new GroupMemberData("Ann Lee", "bob@example.com", link, true),
            new GroupMemberData("Ann Lee", "?/ carl diaz", link, true),
            new GroupMemberData("Ann Lee", "carl@example.com", null, false),
            new GroupMemberData("Ann Lee", "dee", link, true),
            new GroupMemberData("Ann Lee", "dee ramos", link, true)
        }, members.Where(m => m.Url == link || m.Url == null).Take(8));
        // The private event is recorded with its own link under the group name "Private
        // Appointment".
        Assert.Contains(new GroupMemberData("Private Appointment", "me", "https://outlook.office.com/calendar/item/g2", false), members);
        // An event with no organizer still records its attendees.
        Assert.Contains(new GroupMemberData(null, "bob", "https://outlook.office.com/calendar/item/g5", false), members);
    }

    [Fact]
    public void FetchGivesTheEventsNewestEndFirst()
    {
        // With merging off, the fetcher below records the shared name plainly as "carl diaz".
        _fixture.Settings.MergeDuplicatedNames = false;
        var timeline = SignedInTimeline();
        var fetcher = _fixture.Host.Registry.ActivityFetchers[TypeName];
        Activity[] activities = null;

        // Enumerate takes its day range as whole OLE Automation dates.
        var members = MembersRecordedBy(() => activities = fetcher.Enumerate(timeline, (int)Day.ToOADate(), (int)Day.AddDays(1).ToOADate(), null, default).ToArray());

        // The fetcher returns events with the newest end first.
        Assert.Equal(new[] { "Holiday", "Late review", "Focus time", "Private Appointment", "Standup" }, activities.Select(a => a.Name));
        Assert.Contains(new GroupMemberData("Ann Lee", "carl diaz", "https://outlook.office.com/calendar/item/g1", true), members);

        // A timeline saved with no token cache still fetches with its valid token.
        timeline.SerializedTokenCache = null;
        Assert.Equal(5, fetcher.Enumerate(timeline, (int)Day.ToOADate(), (int)Day.AddDays(1).ToOADate(), null, default).Count());
    }

    [Fact]
    public void ImporterKeepsAllDayItemsOnTheirFirstDayAndClipsTimedItems()
    {
        var timeline = SignedInTimeline();
        var service = _fixture.Host.Services.GetRequiredService<Office365CalendarService>();
        // The importer is static and reads the global credentials, so they are copied from the
        // timeline first.
        _fixture.Host.Services.GetRequiredService<Office365Credentials>().SetGlobalCredentialsFromTimelineOptions(timeline);

        // Imports one day at a time with a zero offset, so each call's window is exactly one local
        // day.
        Activity[] Import(DateTime from) => ExchangeCalendarImporter.GetEvents(timeline, () => new Group(), () => new Activity(),
            from, from.AddDays(1), service, null, TimeSpan.Zero);

        var firstDay = Import(Day);
        var secondDay = Import(Day.AddDays(1));

        // Display names append the location and tags to the subject.
        Assert.Equal(new[] { "Holiday", "Standup (at Room 2) (tags: Work, Team )", "Doctor", "Focus time", "Late review" }, firstDay.Select(a => a.DisplayName));
        // Every imported event shares one group, named "Event list".
        Assert.Single(firstDay.Select(a => a.Group).Distinct());
        Assert.Equal("Event list", firstDay[0].Group.DisplayName);
        // The all-day event fills the whole first day and is active.
        Assert.Equal((Day, Day.AddDays(1), true), (firstDay[0].StartTime, firstDay[0].EndTime, firstDay[0].IsActive));
        // The late event is clipped at midnight on the first day and starts at midnight on the
        // second; it is the only event on the second day, so the all-day event is not repeated.
        Assert.Equal((UtcTime(14, 23), Day.AddDays(1)), (firstDay[4].StartTime, firstDay[4].EndTime));
        Assert.Equal(new[] { "Late review" }, secondDay.Select(a => a.DisplayName));
        Assert.Equal((Day.AddDays(1), UtcTime(15, 1)), (secondDay[0].StartTime, secondDay[0].EndTime));
    }

    [Fact]
    public void GetTimesConvertsFromTheMailboxZoneAndClips()
    {
        var item = new CalendarItem
        {
            Start = new Office365DateTimeTimeZone { DateTime = new DateTime(2026, 12, 14, 9, 0, 0) },
            End = new Office365DateTimeTimeZone { DateTime = new DateTime(2026, 12, 14, 11, 0, 0) }
        };

        // The item runs 09:00 to 11:00 in mailbox time. A window around it leaves the times
        // unchanged, a window of 10:00 to 10:30 clips them to that window, and a window that
        // starts at its end gives null.
        var inside = CalendarItemService.GetTimes(item, Mailbox, MailboxTime(14, 0), MailboxTime(15, 0));
        var clipped = CalendarItemService.GetTimes(item, Mailbox, MailboxTime(14, 10), MailboxTime(14, 10, 30));

        Assert.Equal((MailboxTime(14, 9), MailboxTime(14, 11)), (inside.StartTime, inside.EndTime));
        Assert.Equal((MailboxTime(14, 10), MailboxTime(14, 10, 30)), (clipped.StartTime, clipped.EndTime));
        Assert.Null(CalendarItemService.GetTimes(item, Mailbox, MailboxTime(14, 11), MailboxTime(14, 12)));
    }

    [Fact]
    public async Task GraphRefusalThrowsWithItsStatusAndBody()
    {
        var api = _fixture.Host.Services.GetRequiredService<DataAccessApi>();

        // An empty token makes the local server refuse the request; the exception carries both the
        // 401 status and the body's error code.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => api.GetCalendarItems("", Day, Day.AddDays(1)));

        Assert.Contains("401", error.Message);
        Assert.Contains("InvalidAuthenticationToken", error.Message);
    }
}
