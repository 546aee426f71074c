// Stand-in for the host's client API: wizards and views (WPF itself is real), translation, help topics, clock, timeline store, COM.
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Input;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Client.Main.Views
{
    public class ViewControl : UserControl
    {
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public enum MessageButtons
    {
        Cancel
    }

    public static class ViewHelper
    {
        // The host shows the error in a dialog over the window; here it is logged.
        public static void ShowError(object windowHost, Exception error)
        {
            if (error != null)
                ApplicationLog.WriteError(error);
        }
    }

    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }

        // The host stores the timelines the wizard adds or updates; the wizards don't run here.
        public void AddTimeline(Timeline timeline)
        {
        }

        public void UpdateTimeline(Timeline timeline)
        {
        }
    }

    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        private bool _isRefreshing;
        private bool _showCancelButton;

        public event PropertyChangedEventHandler PropertyChanged = delegate { };
        public event Action<MessageButtons> CloseRequested = delegate { };

        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public TState State { get; set; }
        public object WindowHost { get; set; }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            set { _isRefreshing = value; OnPropertyChanged(nameof(IsRefreshing)); }
        }

        public bool ShowCancelButton
        {
            get => _showCancelButton;
            set { _showCancelButton = value; OnPropertyChanged(nameof(ShowCancelButton)); }
        }

        public virtual bool IsLastPage => false;

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public virtual Task<bool> CanMoveToNextPage() => Task.FromResult(true);

        public abstract WizardModel<TState> GetNextPage();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons button) => CloseRequested(button);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;
        private bool _canExecute;

        public DelegateCommand(Action execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged = delegate { };

        public bool CanExecute
        {
            get => _canExecute;
            set { _canExecute = value; CanExecuteChanged(this, EventArgs.Empty); }
        }

        bool ICommand.CanExecute(object parameter) => CanExecute;

        public void Execute(object parameter = null) => _execute();
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    // The host's translations are not here: a text is shown by its key.
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;
    }
}

namespace Finkit.ManicTime.Common
{
    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
    }

    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        [DllImport("ole32.dll")]
        private static extern int CLSIDFromProgID([MarshalAs(UnmanagedType.LPWStr)] string progId, out Guid clsid);

        [DllImport("oleaut32.dll")]
        private static extern int GetActiveObject(ref Guid clsid, IntPtr reserved, out IntPtr unknown);

        // The running COM object registered for the ProgID.
        public static object GetActiveObject(string progId)
        {
            Marshal.ThrowExceptionForHR(CLSIDFromProgID(progId, out var clsid));
            Marshal.ThrowExceptionForHR(GetActiveObject(ref clsid, IntPtr.Zero, out var unknown));
            try
            {
                return Marshal.GetObjectForIUnknown(unknown);
            }
            finally
            {
                Marshal.Release(unknown);
            }
        }
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    // The host saves timelines in its store; here a save only gives the timeline a new timestamp.
    public class TimelinesMessageClient
    {
        public Task<Timeline> SaveTimeline(Timeline timeline)
        {
            timeline.Timestamp = DateTime.UtcNow.Ticks;
            return Task.FromResult(timeline);
        }
    }
}
