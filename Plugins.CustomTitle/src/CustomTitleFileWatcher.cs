/*
 * Watches one file path and raises Changed when that file is created, changed, deleted or renamed,
 * or when a directory rename moves it. Start builds two FileSystemWatchers rooted at the directory
 * above the file's directory, so the root is never the folder being renamed. Stop disposes both
 * watchers. Start, Stop and OnChanged all take _lock. Callbacks arrive on watcher threads and end
 * in RaiseChangedEvent.
 */
using Oblatix.ManicTime.Shared.Logging;
using System;
using System.IO;
using System.Threading;

namespace Plugins.CustomTitle;

public class CustomTitleFileWatcher
{
	private readonly object _lock;

	private EventHandler _cachedChanged;

	private FileSystemWatcher _directoryFileSystemWatcher;

	private FileSystemWatcher _directoryParentFileSystemWatcher;

	private readonly string _path;

	private readonly string _fileName;

	private readonly string _previousDirectoryPath;

	private readonly string _directoryParentPath;

	/// <summary>
	/// The compare-exchange loop retries whenever another thread replaced the delegate after it was
	/// read, so concurrent subscriptions are not lost.
	/// </summary>
	public event EventHandler Changed
	{
		add
		{
			EventHandler current = _cachedChanged;
			EventHandler expected;
			do
			{
				expected = current;
				EventHandler updated = (EventHandler)Delegate.Combine(expected, value);
				current = Interlocked.CompareExchange(ref _cachedChanged, updated, expected);
			}
			while (current != expected);
		}
		remove
		{
			EventHandler current = _cachedChanged;
			EventHandler expected;
			do
			{
				expected = current;
				EventHandler updated = (EventHandler)Delegate.Remove(expected, value);
				current = Interlocked.CompareExchange(ref _cachedChanged, updated, expected);
			}
			while (current != expected);
		}
	}

	public CustomTitleFileWatcher(string path)
	{
		_lock = new object();
		// An empty handler means RaiseChangedEvent can invoke the delegate without a null check.
		_cachedChanged = delegate
		{
		};
		_path = path;
		_fileName = Path.GetFileName(path);
		_previousDirectoryPath = Path.GetDirectoryName(path);
		_directoryParentPath = Path.GetDirectoryName(_previousDirectoryPath);
	}

	public void Start()
	{
		lock (_lock)
		{
			// Disposes any earlier watchers so repeated Start calls leave no duplicates. The lock
			// is reentrant, so Stop can take it again here.
			Stop();
			try
			{
				// A file-name filter with IncludeSubdirectories matches that name in any folder
				// below the root, which is why OnChanged compares full paths.
				_directoryFileSystemWatcher = new FileSystemWatcher(_directoryParentPath, _fileName);
				_directoryFileSystemWatcher.IncludeSubdirectories = true;
				_directoryFileSystemWatcher.EnableRaisingEvents = true;
				_directoryFileSystemWatcher.Created += OnChanged;
				_directoryFileSystemWatcher.Changed += OnChanged;
				_directoryFileSystemWatcher.Deleted += OnChanged;
				_directoryFileSystemWatcher.Renamed += OnChanged;
				// This watcher has no filter and handles only renames, which catch the file's
				// directory being moved.
				_directoryParentFileSystemWatcher = new FileSystemWatcher(_directoryParentPath);
				_directoryParentFileSystemWatcher.IncludeSubdirectories = true;
				_directoryParentFileSystemWatcher.EnableRaisingEvents = true;
				_directoryParentFileSystemWatcher.Renamed += OnParentDirectoryRenamed;
			}
			catch (Exception caughtException)
			{
				// Construction failures, such as a missing directory, are logged rather than
				// thrown.
				ApplicationLog.WriteError(caughtException);
			}
		}
	}

	public void Stop()
	{
		lock (_lock)
		{
			if (_directoryFileSystemWatcher != null)
			{
				_directoryFileSystemWatcher.EnableRaisingEvents = false;
				_directoryFileSystemWatcher.Changed -= OnChanged;
				_directoryFileSystemWatcher.Renamed -= OnChanged;
				_directoryFileSystemWatcher.Created -= OnChanged;
				_directoryFileSystemWatcher.Deleted -= OnChanged;
				_directoryFileSystemWatcher.Dispose();
				_directoryFileSystemWatcher = null;
			}
			if (_directoryParentFileSystemWatcher != null)
			{
				_directoryParentFileSystemWatcher.EnableRaisingEvents = false;
				_directoryParentFileSystemWatcher.Renamed -= OnParentDirectoryRenamed;
				_directoryParentFileSystemWatcher.Dispose();
				_directoryParentFileSystemWatcher = null;
			}
		}
	}

	private void OnChanged(object sender, FileSystemEventArgs e)
	{
		lock (_lock)
		{
			if (_directoryFileSystemWatcher != null && string.Compare(e.FullPath, _path, StringComparison.OrdinalIgnoreCase) == 0)
			{
				RaiseChangedEvent();
			}
		}
	}

	private void OnParentDirectoryRenamed(object sender, RenamedEventArgs e)
	{
		// Fires in three cases. The first is when the file's directory is renamed away and the
		// file exists at the new location, as with C:\a\b renamed to C:\a\c while C:\a\c\t.txt
		// exists. The second is when a directory is renamed into the original path and contains
		// the file. The third is when the file itself is renamed away.
		if ((string.Compare(e.OldFullPath, _previousDirectoryPath, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _fileName))) || (string.Compare(e.FullPath, _previousDirectoryPath, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _fileName))) || string.Compare(e.OldFullPath, _path, StringComparison.OrdinalIgnoreCase) == 0)
		{
			RaiseChangedEvent();
		}
	}

	private void RaiseChangedEvent()
	{
		_cachedChanged(this, EventArgs.Empty);
	}
}
