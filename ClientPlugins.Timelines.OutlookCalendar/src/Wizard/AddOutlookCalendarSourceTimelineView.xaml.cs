/*
 * Code-behind for the wizard view; the constructor only loads the XAML-defined layout.
 */
using Oblatix.ManicTime.Client.Main.Views;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public partial class AddOutlookCalendarSourceTimelineView : ViewControl
{
    public AddOutlookCalendarSourceTimelineView()
    {
        InitializeComponent();
    }
}
