/*
 * Tests the Google Calendar plug-in: its registration with the host, the add-timeline page's
 * handling of a calendar list that cannot be fetched, and the importer against the fixture's local
 * server. SignedInTimelineKey saves a fresh token file under a new key, so each test has its own
 * signed-in timeline.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Common.Core;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Shared.Helpers;
using Xunit;

namespace Plugins.Tests;

[Collection("host")]
public class GoogleCalendarPluginTests(PluginHostFixture fixture)
{
    private static readonly DateTime Day = new(2026, 12, 14);

    /// <summary>
    /// The signed-in state of a timeline key: a fresh token in the plug-in's data folder.
    /// </summary>
    private string SignedInTimelineKey()
    {
        // A new key per call keeps token files from different tests apart.
        var key = Guid.NewGuid().ToString();
        var token = new JObject
        {
            ["access_token"] = "ya29.test",
            ["token_type"] = "Bearer",
            ["expires_in"] = 3600,
            ["refresh_token"] = "1//test",
            ["IssuedUtc"] = DateTime.UtcNow,
            ["Issued"] = DateTime.Now
        };
        // The token was issued now and expires in an hour, so it is used without a refresh; the
        // file name is the token-response prefix plus the key, in the plug-in's folder under the
        // content root.
        File.WriteAllText(Path.Combine(fixture.ContentRoot, "ClientPlugins.Timelines.GoogleCalendar", "Google.Apis.Auth.OAuth2.Responses.TokenResponse-" + key), token.ToString());
        return key;
    }

    [Fact]
    public void PluginRegistersItsTimelineWithTheHost()
    {
        var registry = fixture.Host.Registry;
        const string name = GoogleCalendarPlugin.TimelineTypeName;

        Assert.Equal(name, registry.SourceTypes[GoogleCalendarPlugin.SourceTypeName].Name);
        Assert.IsType<GoogleCalendarDayViewLoader>(registry.DayViewLoaders[name]);
        Assert.IsType<GoogleCalendarActivityFetcher>(registry.ActivityFetchers[name]);
        Assert.IsType<AddGoogleCalendarTimelineViewModel>(registry.AddTimelineViewModelFactories[name]());
        Assert.IsType<GoogleCalendarTimeline>(fixture.Host.Services.GetRequiredService<ITimelineFactory>().Create(name, "Home"));
    }

    [Fact]
    public void EditedTimelineWhoseCalendarsCannotBeListedShowsTheError()
    {
        var page = (AddGoogleCalendarTimelineViewModel)fixture.Host.Registry.AddTimelineViewModelFactories[GoogleCalendarPlugin.TimelineTypeName]();
        var timeline = (GoogleCalendarTimeline)fixture.Host.Services.GetRequiredService<ITimelineFactory>().Create(GoogleCalendarPlugin.TimelineTypeName, "Home");
        timeline.TimelineKey = SignedInTimelineKey();
        page.State.EditedTimeline = timeline;
        // The address is saved and restored in finally, because the other tests in the collection
        // need the fixture's server address.
        var server = Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_URL");
        // Offline: nothing listens on this loopback port.
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_URL", "http://127.0.0.1:9/calendar/v3/");
        try
        {
            // The calendar list loads in the background, so the test polls for an error for up to
            // 20 seconds.
            page.OnViewLoaded(false);
            SpinWait.SpinUntil(() => page.Error != null, TimeSpan.FromSeconds(20));
        }
        finally
        {
            Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_URL", server);
        }

        Assert.IsType<HttpRequestException>(page.Error);
        Assert.False(page.ConnectionSuccessful);
    }

    [Fact]
    public void ImporterGivesAGroupPerAskedCalendarWithItsTimedEventsClipped()
    {
        var importer = fixture.Host.Services.GetRequiredService<GoogleCalendarImporter>();

        // Two calendars are asked for and three events come back, in calendar order.
        var activities = importer.GetEvents(SignedInTimelineKey(), () => new Group(), () => new Activity(),
            new[] { "work@example.com", "family" }, Day, Day.AddDays(1));

        Assert.Equal(new[] { "Standup; Room 2.", "Late review", "Dinner" }, activities.Select(a => a.DisplayName));
        // The first two events share the work calendar's group and the third has the family group.
        var (work, family) = (activities[0].Group, activities[2].Group);
        Assert.Same(work, activities[1].Group);
        // A group takes its display name and colour from the calendar, and its SourceId is the
        // calendar id.
        Assert.Equal(("Work", "work@example.com", ColorHelper.ToArgb("#ac725e")), (work.DisplayName, work.SourceId, work.Color));
        Assert.Equal(("Family", ColorHelper.ToArgb("#d06b64")), (family.DisplayName, family.Color));
        // An activity's SourceId is its group id, a dash and the event id.
        Assert.Equal($"{work.GroupId}-w1", activities[0].SourceId);
        Assert.Equal((Day.AddHours(9), Day.AddHours(9.5)), (activities[0].StartTime, activities[0].EndTime));
        // The late event is clipped at midnight, the end of the asked range.
        Assert.Equal((Day.AddHours(23), Day.AddDays(1)), (activities[1].StartTime, activities[1].EndTime));
    }
}
