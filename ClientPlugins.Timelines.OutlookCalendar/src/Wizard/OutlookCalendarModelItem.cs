using System.ComponentModel;
using Oblatix.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

/// <summary>
/// A bindable row pairing a calendar folder with a checked flag; each setter raises PropertyChanged
/// only when its value changes.
/// </summary>
public class OutlookCalendarModelItem : INotifyPropertyChanged
{
	private bool isChecked;
	public bool IsChecked
	{
		get
		{
			return isChecked;
		}
		set 
		{
			if (isChecked != value)
			{
				isChecked = value;
				OnPropertyChanged("IsChecked");
			}
		}
	}

	private OutlookCalendarFolder outlookCalendarFolder;
	public OutlookCalendarFolder OutlookCalendarFolder
	{
		get
		{
			return outlookCalendarFolder;
		}
		set
		{
			// Compared by reference, so assigning a different but equal folder object still raises
			// a change.
			if (!ReferenceEquals(outlookCalendarFolder, value))
			{
				outlookCalendarFolder = value;
				OnPropertyChanged("OutlookCalendarFolder");
			}
		}
	}

	protected void OnPropertyChanged(string propertyName)
	{
		PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
	}

	public event PropertyChangedEventHandler PropertyChanged;

	public OutlookCalendarModelItem()
	{
		// An empty handler is attached so OnPropertyChanged can invoke the event without a null
		// check.
		PropertyChanged = delegate
		{
		};
	}
}
