using JumpList.Automatic;
using Oblatix.ManicTime.Shared.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Plugins.CustomTitle;

/// <summary>
/// Finds the full path of a recent file, named in a window title, in the jump lists of the
/// user's recent programs.
/// </summary>
public class JumpListRecentFileRetriever
{
	private readonly object _lock = new object();

	private readonly Dictionary<string, AutomaticDestinationWithTimestamp> _jumpLists = new Dictionary<string, AutomaticDestinationWithTimestamp>(StringComparer.OrdinalIgnoreCase);

	private readonly string _jumpListDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations");

	public bool IsEnabled { get; private set; }

	public void SetIsEnabled(bool isEnabled)
	{
		IsEnabled = isEnabled;
	}

	/// <summary>
	/// The most recent jump-list entry whose file name, with or without its extension, is the
	/// given name, or null. shouldCache is false when a jump list could not be read, so the answer
	/// may change on a later try. A jump list names its program only by an AppID, so every jump
	/// list is searched, whichever process asks.
	/// </summary>
	public (string path, bool shouldCache) GetRecentFilePathDocument(string name, int processId)
	{
		lock (_lock)
		{
			try
			{
				var files = Directory.Exists(_jumpListDirectory) ? Directory.GetFiles(_jumpListDirectory, "*.automaticDestinations-ms") : Array.Empty<string>();
				var entry = files.Select(GetJumpList)
					.SelectMany(j => j.AutomaticDestination.DestListEntries)
					.Where(e => e.Path != null && (string.Equals(Path.GetFileName(e.Path), name, StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFileNameWithoutExtension(e.Path), name, StringComparison.OrdinalIgnoreCase)))
					.OrderByDescending(e => e.LastModified)
					.FirstOrDefault();
				return (entry?.Path, true);
			}
			catch (Exception e)
			{
				ApplicationLog.WriteError(e);
				return (null, false);
			}
		}
	}

	/// <summary>
	/// A jump list is parsed again only when its file changed.
	/// </summary>
	private AutomaticDestinationWithTimestamp GetJumpList(string path)
	{
		var timestamp = File.GetLastWriteTimeUtc(path);
		if (!_jumpLists.TryGetValue(path, out var jumpList) || jumpList.Timestamp != timestamp)
		{
			jumpList = new AutomaticDestinationWithTimestamp(new AutomaticDestination(File.ReadAllBytes(path), path), timestamp);
			_jumpLists[path] = jumpList;
		}
		return jumpList;
	}
}
