/*
 * Bindable row for one Google calendar in a selection list; only IsChecked raises PropertyChanged,
 * and only when its value changes.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        protected void OnPropertyChanged(string propertyName)
        {
            // The event starts with an empty handler, so it can be invoked without a null check.
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool isChecked;

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                if (isChecked == value)
                {
                    return;
                }

                isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        public string Id { get; set; }

        public string Summary { get; set; }

        public string Description { get; set; }

        public SolidColorBrush BackgroundColor { get; set; }

        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
