/*
 * Runs a wizard page that signs the user in to Google Calendar, lists their calendars and creates
 * or updates a Google Calendar timeline from the ones they check. For a new timeline, Authorize
 * gets a credential under a key generated for this page and then loads the calendar list with that
 * same key. For an existing timeline, OnViewLoaded loads the list with the timeline's stored key,
 * pre-checks its saved calendars and disables authorization. When the wizard finishes, Execute
 * checks the selection and adds or updates the timeline in the shared wizard State.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Oblatix.ManicTime.Client.Main.Views;
using Oblatix.ManicTime.Client.Views;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.Core;
using Oblatix.ManicTime.Common.Localization;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory timelineFactory;
    private readonly GoogleCalendarService googleCalendarService;
    private DelegateCommand authorizeCommand;
    private string title;
    private bool connectionStatusVisible;
    private Exception error;
    private GoogleCalendarListItem[] calendarList;
    private bool calendarListVisible;
    private string connectionErrorHelpTopic;
    /// <summary>
    /// Generated once per page instance; sign-in, the first calendar list load and the new
    /// timeline's TimelineKey all use this value, so they refer to the same stored credential.
    /// </summary>
    private readonly string timelineKey = Guid.NewGuid().ToString();
    private UserCredential credential;
    /// <summary>
    /// Non-null only while a sign-in is running; OnCancel relies on that to decide whether there is
    /// anything to abort.
    /// </summary>
    private CancellationTokenSource cts;

    public DelegateCommand AuthorizeCommand
    {
        get => authorizeCommand;
        private set => authorizeCommand = value;
    }

    public string Title
    {
        get => title;
        set
        {
            if (title == value)
            {
                return;
            }

            title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    public bool ConnectionStatusVisible
    {
        get => connectionStatusVisible;
        set
        {
            if (connectionStatusVisible == value)
            {
                return;
            }

            connectionStatusVisible = value;
            OnPropertyChanged(nameof(ConnectionStatusVisible));
            // ConnectionSuccessful has no backing field, so its change is announced here whenever
            // the status area is shown or hidden.
            OnPropertyChanged(nameof(ConnectionSuccessful));
        }
    }

    public Exception Error
    {
        get => error;
        set
        {
            if (error == value)
            {
                return;
            }

            error = value;
            OnPropertyChanged(nameof(Error));
            // Every change, including clearing to null, is also passed to ViewHelper.ShowError
            // with the current WindowHost.
            ViewHelper.ShowError(WindowHost, error);
        }
    }

    public GoogleCalendarListItem[] CalendarList
    {
        get => calendarList;
        set
        {
            if (calendarList == value)
            {
                return;
            }

            calendarList = value;
            OnPropertyChanged(nameof(CalendarList));
        }
    }

    public bool CalendarListVisible
    {
        get => calendarListVisible;
        set
        {
            if (calendarListVisible == value)
            {
                return;
            }

            calendarListVisible = value;
            OnPropertyChanged(nameof(CalendarListVisible));
        }
    }

    public string ConnectionErrorHelpTopic
    {
        get => connectionErrorHelpTopic;
        set
        {
            if (connectionErrorHelpTopic == value)
            {
                return;
            }

            connectionErrorHelpTopic = value;
            OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
        }
    }

    /// <summary>
    /// An edited timeline counts as connected without a new credential; either way, any recorded
    /// error makes this false, for example when the list failed to load.
    /// </summary>
    public bool ConnectionSuccessful => 
        (State.EditedTimeline != null || credential != null) && 
        Error == null;

    public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
    {
        this.timelineFactory = timelineFactory;
        this.googleCalendarService = googleCalendarService;

        Name = Translation.Current["<AddGoogleCalendarTimelineTitle/>"];
        Title = Translation.Current["<AddGoogleCalendarTimelineTitle/>"];
        HelpTopic = WebTopics.HelpAddGoogleTimeline;
        AuthorizeCommand = new DelegateCommand(Authorize);

        ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
    }

    public override async void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);

        var isNewTimeline = State.EditedTimeline == null;
        if (!isNewTimeline)
        {
            Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["<AddGoogleCalendarTimelineTitle/>"] : State.EditedTimeline.DisplayName;
            // As in Authorize, a failure goes to Error rather than out of this async void handler.
            try
            {
                await LoadCalendarList();
            }
            catch (Exception e)
            {
                Error = e;
            }
        }

        // Sign-in is offered only for new timelines; an existing timeline keeps the key and
        // credential it already has.
        AuthorizeCommand.CanExecute = isNewTimeline;
    }

    private async void Authorize()
    {
        IsRefreshing = true;
        ShowCancelButton = true;

        cts = new CancellationTokenSource();
        // A retry starts clean, so an earlier failure does not outlive a successful sign-in.
        Error = null;
            
        try
        {
            await ConnectAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            // Dropping a partial credential keeps ConnectionSuccessful false and makes Execute
            // refuse to create the timeline.
            credential = null;
            Error = e;
        }
        finally
        {
            ShowCancelButton = false;
            IsRefreshing = false;
            // Cleared so a later cancel does not act on a sign-in that has already finished.
            cts = null;
        }

        // Failures are routed to Error because exceptions escaping this async void handler would
        // not reach any caller. Without a credential (cancelled or failed sign-in) the list is not
        // loaded, since loading it would start another sign-in.
        try
        {
            if (credential != null)
                await LoadCalendarList();
        }
        catch (Exception e)
        {
            Error = e;
        }

        // Raised explicitly because on a retry ConnectionStatusVisible is already true, and its
        // setter would then send no notification.
        OnPropertyChanged(nameof(ConnectionSuccessful));
        ConnectionStatusVisible = true;
    }

    private async Task<bool> ConnectAsync(CancellationToken token)
    {
        credential = await googleCalendarService.GetCredentialsAsync(timelineKey, token);
        return credential != null;
    }

    private async Task LoadCalendarList()
    {
        if (State.EditedTimeline == null)
        {
            CalendarList = await googleCalendarService.GetCalendarList(timelineKey);
        }
        else
        {
            // An edited timeline is expected to be a GoogleCalendarTimeline, and its calendars are
            // listed with its own stored key rather than this page's new key.
            var timelineEntry = (GoogleCalendarTimeline) State.EditedTimeline;
            CalendarList = await googleCalendarService.GetCalendarList(timelineEntry.TimelineKey);

            if (timelineEntry.CalendarsToShow != null)
            {
                // Re-checks the saved selection. For example, with saved ids "a" and "c" and a
                // returned list of a, b and c, items a and c are checked and b is left as
                // returned.
                CalendarList.Each(x =>
                {
                    if (timelineEntry.CalendarsToShow.Contains(x.Id))
                    {
                        x.IsChecked = true;
                    }
                });
            }
        }

        CalendarListVisible = true;
    }

    public override async Task<bool> CanMoveToNextPage()
    {
        // Execute changes properties bound to the view, so it runs on the UI dispatcher; the
        // surrounding task only awaits that call.
        return await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(() => Execute()));
    }

    /// <summary>
    /// There is a single page, so no next page is offered and finishing here ends the wizard.
    /// </summary>
    public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

    public override bool IsLastPage => true;

    private bool Execute()
    {
        // Hides any earlier status first; it is shown again below only when the selection check
        // fails.
        ConnectionStatusVisible = false;

        GoogleCalendarTimeline timeline;
        if (State.EditedTimeline == null)
        {
            // A new timeline needs a completed sign-in. Without one, the wizard stays on this page
            // with no error shown.
            if (credential == null)
            {
                return false;
            }

            timeline = (GoogleCalendarTimeline) timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, "");
            timeline.SourceAddress = "";
            timeline.SourceTypeName = GoogleCalendarPlugin.TimelineTypeName;
            // Storing the sign-in key on the timeline lets later edits list calendars with the
            // same credential.
            timeline.TimelineKey = timelineKey;
        }
        else
        {
            timeline = (GoogleCalendarTimeline) State.EditedTimeline;
        }

        // An empty title falls back to the default translated name.
        timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["<AddGoogleCalendarTimelineDefaultTitle/>"];
        timeline.UpdateInterval = TimeSpan.FromMinutes(1);

        // A list that failed to load counts as no calendar checked.
        var visibleCalendars = CalendarList?.Where(x => x.IsChecked).ToArray() ?? [];
        if (!visibleCalendars.Any())
        {
            Error = new ArgumentException("<AddGoogleCalendarTimelineSelectCalendarError/>");
            // Makes the status area visible again so the selection error appears next to it.
            ConnectionStatusVisible = true;
            return false;
        }

        // Only the ids of the checked calendars are saved, and they replace any earlier selection.
        timeline.CalendarsToShow = visibleCalendars.Select(x => x.Id).ToArray();
        if (State.EditedTimeline == null)
        {
            State.AddTimeline(timeline);
        }
        else
        {
            State.UpdateTimeline(timeline);
        }

        return true;
    }

    protected override void OnCancel()
    {
        // Acts only during a sign-in: cancelling the token makes ConnectAsync end with
        // OperationCanceledException, which Authorize ignores, and the dialog is then asked to
        // close.
        if (cts != null)
        {
            cts.Cancel();
            cts.Dispose();
            OnCloseRequested(MessageButtons.Cancel);
        }
    }
}
