/*
 * Backs a single wizard page that lets the user choose Outlook calendar folders, a title, an
 * update interval in seconds and whether categories are used, then builds or edits an Outlook
 * calendar timeline from those choices. OnViewLoaded fills the folder list and, in edit mode,
 * restores the choices from State.EditedTimeline. When the user finishes, CanMoveToNextPage runs
 * on the UI dispatcher, normalises the interval and calls CreateTimeline. CreateTimeline fills the
 * timeline, asks the importer for one day of events as a trial, and on success adds the timeline
 * to the wizard state or updates it there. A failure stores the exception in Error and shows the
 * connection status.
 */
namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Threading.Tasks;
using Oblatix.ManicTime.Client.Views;
using Oblatix.ManicTime.Common.Localization;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Common.Core;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;

/// <summary>
/// The only page of its wizard: IsLastPage is true and GetNextPage returns null, so
/// CanMoveToNextPage acts as the finish step.
/// </summary>
public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    #region Properties

    /// <summary>
    /// Holds seconds as text for binding. It is checked in CanMoveToNextPage before CreateTimeline
    /// parses it.
    /// </summary>
    public string UpdateInterval
    {
        get => _updateInterval;
        set
        {
            if (_updateInterval == value) return;
            _updateInterval = value;
            OnPropertyChanged(nameof(UpdateInterval));
        }
    }

    public string Title
    {
        get => _title;
        set
        {
            if (_title == value) return;
            _title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    public List<OutlookCalendarModelItem> OutlookCalendars
    {
        get => _outlookCalendars;
        set
        {
            if (_outlookCalendars == value) return;
            _outlookCalendars = value;
            OnPropertyChanged(nameof(OutlookCalendars));
        }
    }

    public bool ConnectionStatusVisible
    {
        get => _connectionStatusVisible;
        set
        {
            if (_connectionStatusVisible == value) return;
            _connectionStatusVisible = value;
            OnPropertyChanged(nameof(ConnectionStatusVisible));
        }
    }

    public Exception Error
    {
        get => _error;
        set
        {
            if (_error == value) return;
            _error = value;
            OnPropertyChanged(nameof(Error));
        }
    }

    /// <summary>
    /// Computed and not backed by a field, so the OutlookCalendars setter never raises it;
    /// OnViewLoaded raises it by hand after the list is built.
    /// </summary>
    public bool MultipleCalendars =>
        OutlookCalendars is not null
            ? OutlookCalendars.Count > 1
            : false;

    public bool UseCategories
    {
        get => _useCategories;
        set
        {
            if (_useCategories == value) return;
            _useCategories = value;
            OnPropertyChanged(nameof(UseCategories));
        }
    }

    public override bool IsLastPage => true;

    #endregion

    #region Fields

    private readonly Oblatix.ManicTime.Common.Core.ITimelineFactory _timelineFactory;
    private readonly Oblatix.ManicTime.Plugins.ITimelineEntityFactory _timelineEntityFactory;
    private readonly Oblatix.ManicTime.Shared.AppSettings.GlobalAppSettings _globalAppSettings;
    private string _updateInterval;
    private string _title;
    private List<OutlookCalendarModelItem> _outlookCalendars;
    private bool _connectionStatusVisible;
    private Exception _error;
    private bool _useCategories;

    #endregion

    public AddOutlookCalendarSourceTimelineViewModel(
        Oblatix.ManicTime.Common.Core.ITimelineFactory timelineFactory,
        Oblatix.ManicTime.Plugins.ITimelineEntityFactory timelineEntityFactory,
        Oblatix.ManicTime.Shared.AppSettings.GlobalAppSettings globalAppSettings)
    {
        _timelineFactory = timelineFactory;
        _timelineEntityFactory = timelineEntityFactory;
        _globalAppSettings = globalAppSettings;
        Name = Translation.Current["AddOutlookCalendar_Title"];
        Title = Translation.Current["AddOutlookCalendar_Title"];
        // A default of 60 seconds. CanMoveToNextPage also falls back to this value when the text
        // is empty or not an integer.
        UpdateInterval = "60";
        HelpTopic = Oblatix.ManicTime.Common.WebTopics.HelpAddOutlookTimeline;
        UseCategories = true;
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);
        // Every load builds new items from the importer, so earlier check marks are not carried
        // over on reload; edit mode re-checks them below.
        var outlookCalendarFolders = OutlookCalendarImporter.GetAllCalendarFolders();
        OutlookCalendars = outlookCalendarFolders.Select(f => new OutlookCalendarModelItem() { OutlookCalendarFolder = f }).ToList();
        // With only one folder there is nothing to choose, so it is pre-selected.
        if (OutlookCalendars.Count() == 1)
        {
            OutlookCalendars[0].IsChecked = true;
        }
        
        // edit mode
        if (State.EditedTimeline != null)
        {
            // Folders are matched to the saved calendars by folder Id. The cast throws if the
            // edited timeline is not an OutlookCalendarTimeline.
            OutlookCalendars.Where(l =>
                ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(c => c.OutlookCalendarId == l.OutlookCalendarFolder.Id)).Each(c => c.IsChecked = true);
            Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["AddOutlookCalendar_DefaultTitle"] : State.EditedTimeline.DisplayName;
            // A 90-second interval becomes "90". A fractional value such as "90.5" fails
            // int.TryParse later and is reset to "60".
            UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
            UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
        }
        OnPropertyChanged(nameof(MultipleCalendars));
    }
    
    
    /// <summary>
    /// The work is sent back to the dispatcher thread because it sets bound properties and calls
    /// the Outlook importer. Task.Run only keeps the returned task from blocking the caller.
    /// </summary>
    public override Task<bool> CanMoveToNextPage() => Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
    {
        // Text like "abc" or "" becomes "60", so the int.Parse in CreateTimeline does not throw.
        if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _)) UpdateInterval = "60";
        if (CreateTimeline())
        {
            return true;
        }
        ConnectionStatusVisible = true;
        return false;
    }));

    /// <summary>
    /// In edit mode an existing calendar keeps its saved colour. A newly selected calendar gets the
    /// fixed RGB default. SingleOrDefault throws on duplicate Ids, and CreateTimeline's catch
    /// handles that.
    /// </summary>
    private int GetColor(string outlookCalendarId)
    {
        if (State.EditedTimeline != null)
        {
            var calendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars
                .SingleOrDefault(c => c.OutlookCalendarId == outlookCalendarId );
            if (calendar != null)
            {
                return calendar.Color;
            }
        }
        return ColorHelper.RgbValuesToColor(107, 39, 217);
    }
    
    private bool CreateTimeline()
    {
        try
        {
            var outlookCalendars = OutlookCalendars.Where(o => o.IsChecked).Select(o => new OutlookCalendar { Name = o.OutlookCalendarFolder.Name, OutlookCalendarId = o.OutlookCalendarFolder.Id, Color = GetColor(o.OutlookCalendarFolder.Id)}).ToList(); 
            
            // An empty selection returns false without setting Error, so the page still shows the
            // connection status.
            if (outlookCalendars.Count() == 0)
            {
                return false;
            }

            OutlookCalendarTimeline outlookCalendarTimeline;
            if (State.EditedTimeline == null)
            {
                // A new timeline uses the plugin's type name as both arguments and as its source
                // type.
                outlookCalendarTimeline = (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.TimelineTypeName);
                outlookCalendarTimeline.SourceTypeName = OutlookCalendarPlugin.TimelineTypeName;
            }
            else
            {
                outlookCalendarTimeline = (OutlookCalendarTimeline)State.EditedTimeline;
            }

            outlookCalendarTimeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["AddOutlookCalendar_DefaultTitle"] : Title;
            // Parsing here relies on CanMoveToNextPage having already replaced text that is not an
            // integer.
            outlookCalendarTimeline.UpdateInterval = TimeSpan.FromSeconds((string.IsNullOrEmpty(UpdateInterval) ? 60 : int.Parse(UpdateInterval)));
            outlookCalendarTimeline.OutlookCalendars = outlookCalendars;
            
            // Asks for events from today's midnight to tomorrow's midnight, shifted by the
            // configured day start. Its result is not kept, so the call works as a trial: any
            // exception goes to the catch and blocks saving.
            OutlookCalendarImporter.GetEvents(outlookCalendars, UseCategories,() => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),() => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),Clock.Now().Date, Clock.Now().AddDays(1).Date, _globalAppSettings.GetSnapshot().GetDayStartShift());
            
            outlookCalendarTimeline.UseCategories = UseCategories;
            outlookCalendarTimeline.SourceAddress = "";
            
            // The timeline is added only when no timeline is being edited; an edited one was
            // changed in place and is reported through UpdateTimeline.
            if (State.EditedTimeline == null)
            {
                State.AddTimeline(outlookCalendarTimeline);
            }
            else
            {
                State.UpdateTimeline(outlookCalendarTimeline);
            }
            return true;
        }
        catch (Exception ex)
        {
            // The exception is exposed through Error for the view, and false keeps the wizard
            // open.
            Error = ex;
            return false;
        }
    }

    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
        return null;
    }
}
