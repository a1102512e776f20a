// Stand-in of the host's view SDK: the add-timeline wizard page model, its commands, and the
// timeline view model factories. Only ViewControl touches WPF.
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Client.Views
{
    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public Timeline AddedTimeline { get; private set; }

        public void AddTimeline(Timeline timeline) => AddedTimeline = timeline;

        public void UpdateTimeline(Timeline timeline) => EditedTimeline = timeline;
    }

    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    public class DelegateCommand(Action execute)
    {
        public bool CanExecute { get; set; }

        public void Execute() => execute();
    }

    public static class ViewHelper
    {
        public static void ShowError(object windowHost, Exception error)
        {
            if (error != null)
                ApplicationLog.WriteError(error);
        }
    }

    public abstract class WizardModel<TState> : INotifyPropertyChanged where TState : new()
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public TState State { get; set; } = new TState();
        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public bool IsRefreshing { get; set; }
        public bool ShowCancelButton { get; set; }
        public object WindowHost { get; set; }
        public MessageButtons? CloseRequestedWith { get; private set; }
        public virtual bool IsLastPage => false;

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<TState> GetNextPage();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons buttons) => CloseRequestedWith = buttons;

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Oblatix.ManicTime.Plugins.Timelines.ViewModels.Wizard
{
    public class TimelineViewModel(Timeline timeline)
    {
        public Timeline Timeline { get; } = timeline;
    }

    public interface ITimelineViewModelFactory<in T> where T : Timeline
    {
        TimelineViewModel Create(T timeline);
    }

    public record TimelineViewModelFactoryConfiguration(Type TimelineType, Type ViewModelType);

    public class TimelineWizardViewModelFactory<T>(Type viewType, Type viewModelType) where T : Timeline
    {
        public Type ViewType { get; } = viewType;
        public Type ViewModelType { get; } = viewModelType;
    }
}

namespace Oblatix.ManicTime.Client.Main.Views
{
    public class ViewControl : System.Windows.Controls.UserControl
    {
    }
}
