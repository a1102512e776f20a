using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

/// <summary>
/// Keeps the document found for the active window (its process and title) until another window
/// asks, and counts the tries to find its file in a jump list.
/// </summary>
public class RecentFileCache
{
	private const int MaxJumpListFileRetries = 3;

	private (int? ProcessId, string WindowTitle) _application;

	private DocumentInfo _documentInfo;

	private int _jumpListFileRetries;

	/// <summary>
	/// The document kept for the same window, or null; another window clears what was kept.
	/// </summary>
	public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
	{
		if (_application == (application.ProcessId, application.WindowTitle))
			return _documentInfo;

		_application = (application.ProcessId, application.WindowTitle);
		_documentInfo = null;
		_jumpListFileRetries = 0;
		return null;
	}

	public void Cache(ApplicationInfo application, DocumentInfo documentInfo)
	{
		_application = (application.ProcessId, application.WindowTitle);
		_documentInfo = documentInfo;
	}

	/// <summary>
	/// Counts one more try when asked to, and tells whether the window's tries are used up.
	/// </summary>
	public bool CheckJumpListFileRetryExceeded(bool countTry)
	{
		if (countTry)
			_jumpListFileRetries++;
		return _jumpListFileRetries > MaxJumpListFileRetries;
	}
}
