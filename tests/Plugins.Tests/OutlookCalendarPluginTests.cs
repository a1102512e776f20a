/*
 * Tests the Outlook calendar plug-in: how it registers with the host, its colour-index mapping and
 * how OutlookGroups picks a group from a categories string.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Common.Core;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Shared.Helpers;
using Xunit;

namespace Plugins.Tests;

[Collection("host")]
public class OutlookCalendarPluginTests(PluginHostFixture fixture)
{
    [Fact]
    public void PluginRegistersItsTimelineWithTheHost()
    {
        var registry = fixture.Host.Registry;
        const string name = OutlookCalendarPlugin.TimelineTypeName;

        // The timeline type allows several instances.
        Assert.True(registry.TimelineTypes[name].AllowMultipleInstances);
        Assert.Equal(name, registry.SourceTypes[OutlookCalendarPlugin.SourceTypeName].Name);
        Assert.IsType<OutlookCalendarDayViewLoader>(registry.DayViewLoaders[name]);
        Assert.IsType<OutlookCalendarActivityFetcher>(registry.ActivityFetchers[name]);
        Assert.IsType<AddOutlookCalendarSourceTimelineViewModel>(registry.AddTimelineViewModelFactories[name]());
        Assert.IsType<OutlookCalendarTimeline>(fixture.Host.Services.GetRequiredService<ITimelineFactory>().Create(name, "Work"));
    }

    [Fact]
    public void CategoryColoursMapWithinTheirBounds()
    {
        // Colour indexes run from 0 to 25 inclusive: both ends map to a colour, and -1 or 26
        // throws ArgumentOutOfRangeException.
        Assert.Equal(ColorHelper.RgbValuesToColor(255, 128, 128), OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(ColorHelper.RgbValuesToColor(128, 128, 128), OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
    }

    [Fact]
    public void GroupIsTheFirstCategoryOrTheDefaultGroup()
    {
        var groups = new OutlookGroups();
        // With no groups and no default group, GetGroup throws a plain Exception.
        Assert.Throws<Exception>(() => groups.GetGroup("Work"));

        var work = new Group { DisplayName = "Work" };
        var firstCalendar = new Group { DisplayName = "Calendar" };
        var secondCalendar = new Group { DisplayName = "Team" };
        groups.Add(work);
        groups.SetDefaultGroup(firstCalendar);
        // A second SetDefaultGroup replaces the first, so enumeration holds only the added group
        // and the later default.
        groups.SetDefaultGroup(secondCalendar);

        Assert.Equal(new[] { work, secondCalendar }, groups);
        // Only the first category counts: "Work; Travel" finds the group, while "Travel; Work", an
        // empty string and lowercase "work" all fall back to the default, so matching is
        // case-sensitive.
        Assert.Same(work, groups.GetGroup("Work; Travel"));
        Assert.Same(secondCalendar, groups.GetGroup("Travel; Work"));
        Assert.Same(secondCalendar, groups.GetGroup(""));
        Assert.Same(secondCalendar, groups.GetGroup("work"));
    }
}
