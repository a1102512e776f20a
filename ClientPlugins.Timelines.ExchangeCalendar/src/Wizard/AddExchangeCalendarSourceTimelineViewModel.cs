/*
 * A wizard page that adds or edits a calendar timeline and checks that Office 365 sign-in and
 * calendar reads work before it can finish. On load it may copy an edited timeline's saved
 * credentials into the shared credentials object, fills in the title and update interval, and then
 * runs a connection test. The test's outcome sets IsAuthSuccess, Error and
 * ConnectionStatusVisible. A CancellationTokenSource kept in a field lets OnCancel stop a running
 * test. Validation runs on the UI dispatcher, and because this is the last page there is no next
 * page.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Oblatix.ManicTime.Client.Main.Views;
using Oblatix.ManicTime.Client.Views;
using Oblatix.ManicTime.Common.Core;
using Oblatix.ManicTime.Common.Localization;
using Oblatix.ManicTime.Common.Servers.Repositories;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public partial class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
	private readonly ITimelineFactory _timelineFactory;

	private readonly ITimelineEntityFactory _timelineEntityFactory;

	private readonly Office365Authentication _office365Authentication;

	private readonly Office365Credentials _office365Credentials;

	private readonly Office365CalendarService _office365CalendarService;

	private readonly IPE _ipe;

	private readonly GlobalAppSettings _globalAppSettings;

	/// <summary>
	/// Set to true only when the edited timeline already has an access token. TestConnection passes
	/// its negation to RefreshTokenSilentlyAsync, so a new timeline passes true.
	/// </summary>
	private bool _oldIntegratedAuthenticationSetting;

	private DelegateCommand _testConnectionCommand;

	/// <summary>
	/// Seconds held as text for binding. OnViewLoaded writes TotalSeconds.ToString(), and a
	/// fractional value such as "90.5" fails int.TryParse in ValidatePage and is reset to "30".
	/// </summary>
	private string _updateInterval;

	private string _title;

	private bool _connectionStatusVisible;

	private bool _isAuthSuccess;

	private Exception _error;

	private string _connectionErrorHelpTopic;

	/// <summary>
	/// Non-null only from the start of TestConnection until its finally block runs. OnCancel relies
	/// on this to tell whether a test is running.
	/// </summary>
	private CancellationTokenSource _cts;

	public DelegateCommand TestConnectionCommand
	{
		get
		{
			return _testConnectionCommand;
		}
		set
		{
			_testConnectionCommand = value;
		}
	}

	public string UpdateInterval
	{
		get
		{
			return _updateInterval;
		}
		set
		{
			// Setters compare strings by value and raise the change notice only when the value
			// differs.
			if (!(_updateInterval == value))
			{
				_updateInterval = value;
				OnPropertyChanged("UpdateInterval");
			}
		}
	}

	public string Title
	{
		get
		{
			return _title;
		}
		set
		{
			if (!(_title == value))
			{
				_title = value;
				OnPropertyChanged("Title");
			}
		}
	}

	public bool ConnectionStatusVisible
	{
		get
		{
			return _connectionStatusVisible;
		}
		set
		{
			if (_connectionStatusVisible != value)
			{
				_connectionStatusVisible = value;
				OnPropertyChanged("ConnectionStatusVisible");
			}
		}
	}

	public bool IsAuthSuccess
	{
		get
		{
			return _isAuthSuccess;
		}
		set
		{
			if (_isAuthSuccess != value)
			{
				_isAuthSuccess = value;
				OnPropertyChanged("IsAuthSuccess");
			}
		}
	}

	public Exception Error
	{
		get
		{
			return _error;
		}
		set
		{
			if (_error != value)
			{
				_error = value;
				OnPropertyChanged("Error");
			}
		}
	}

	public string ConnectionErrorHelpTopic
	{
		get
		{
			return _connectionErrorHelpTopic;
		}
		set
		{
			if (!(_connectionErrorHelpTopic == value))
			{
				_connectionErrorHelpTopic = value;
				OnPropertyChanged("ConnectionErrorHelpTopic");
			}
		}
	}

	public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalendarService, IPE ipe, GlobalAppSettings globalAppSettings)
	{
		_timelineFactory = timelineFactory;
		_timelineEntityFactory = timelineEntityFactory;
		_office365Credentials = credentials;
		_office365Authentication = authentication;
		_office365CalendarService = office365CalendarService;
		_ipe = ipe;
		_globalAppSettings = globalAppSettings;
		// Name and Title start from the same translated text. OnViewLoaded may replace Title.
		base.Name = Translation.Current["Exchange calendar"];
		Title = Translation.Current["Exchange calendar"];
		UpdateInterval = "30";
		base.HelpTopic = Oblatix.ManicTime.Common.WebTopics.HelpAddExchangeTimeline;
		IsAuthSuccess = false;
		TestConnectionCommand = new DelegateCommand(TestConnection)
		{
			CanExecute = true
		};
		ConnectionErrorHelpTopic = Oblatix.ManicTime.Common.WebTopics.AuthenticationIssues;
	}

	public override void OnViewLoaded(bool isReloaded)
	{
		base.OnViewLoaded(isReloaded);
		if (base.State.EditedTimeline != null)
		{
			Title = ((!string.IsNullOrEmpty(base.State.EditedTimeline.DisplayName)) ? base.State.EditedTimeline.DisplayName : Translation.Current["Office 365 Calendar"]);
			// The cast assumes the edited timeline is an ExchangeCalendarTimeline; any other type
			// throws InvalidCastException.
			ExchangeCalendarTimeline exchangeTimeline = (ExchangeCalendarTimeline)base.State.EditedTimeline;
			// With a stored token, the timeline's saved credentials become the global credentials
			// before the connection test refreshes them silently.
			if (exchangeTimeline.AccessToken != null)
			{
				_office365Credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);
				_oldIntegratedAuthenticationSetting = true;
			}
			// For example, a 30-minute interval becomes "1800".
			UpdateInterval = base.State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
		}
		// Runs on every load, including reloads and new timelines.
		TestConnection();
	}

	private async void TestConnection()
	{
		// Clears the previous result so stale errors are hidden while the new test runs.
		Error = null;
		ConnectionStatusVisible = false;
		try
		{
			IsRefreshing = true;
			_cts = new CancellationTokenSource();
			ShowCancelButton = true;
			// Because of ConfigureAwait(false), the code after this await, including the property
			// setters, may run on a thread-pool thread.
			await _office365Authentication.RefreshTokenSilentlyAsync(!_oldIntegratedAuthenticationSetting, _cts.Token).ConfigureAwait(continueOnCapturedContext: false);
			// Asks for today's items (start and end are both today's date) only as a check that
			// calendar access works.
			await _office365CalendarService.GetCalendarItems(Clock.Now().Date, Clock.Now().Date);
			IsAuthSuccess = true;
		}
		catch (Exception ex)
		{
			// An exception from either call ends up here and is shown through Error and the status
			// panel.
			Error = ex;
			ConnectionStatusVisible = true;
			IsAuthSuccess = false;
			ApplicationLog.WriteError(ex);
		}
		finally
		{
			// Runs on success and failure alike, so the cancel button and the refreshing state
			// never stay on.
			ShowCancelButton = false;
			IsRefreshing = false;
			_cts = null;
		}
	}

	public override Task<bool> CanMoveToNextPage()
	{
		// Task.Run followed by Dispatcher.Invoke means ValidatePage runs on the UI thread while
		// the caller awaits the task.
		return Task.Run<bool>(ValidatePageOnDispatcher);
	}

	private int GetAlternativeColor()
	{
		if (base.State.EditedTimeline == null)
		{
			// A new timeline gets this fixed RGB colour. An edited timeline keeps its own.
			return ColorHelper.RgbValuesToColor(45, 140, 235);
		}
		return ((ExchangeCalendarTimeline)base.State.EditedTimeline).Color;
	}

	public override WizardModel<TimelineEditorWizardState> GetNextPage()
	{
		// Together with IsLastPage returning true, this ends the wizard after this page.
		return null;
	}

	public override bool IsLastPage => true;

	protected override void OnCancel()
	{
		// Cancel only does something while a test is running; otherwise this method neither
		// cancels nor requests a close.
		// Read once: the test's finally may clear the field on a pool thread meanwhile.
		var cts = _cts;
		if (cts != null)
		{
			cts.Cancel();
			cts.Dispose();
			OnCloseRequested(MessageButtons.Cancel);
		}
	}

	private bool ValidatePageOnDispatcher()
	{
		return Application.Current.Dispatcher.Invoke<bool>(ValidatePage);
	}

	private bool ValidatePage()
	{
		// An empty or non-integer value such as "" or "abc" becomes "30". A value like "-5"
		// parses, so it is kept.
		if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
		{
			UpdateInterval = "30";
		}
		if (UpdateConnection())
		{
			return true;
		}
		// A failed UpdateConnection shows the status panel and keeps the wizard on this page.
		ConnectionStatusVisible = true;
		return false;
	}
}
