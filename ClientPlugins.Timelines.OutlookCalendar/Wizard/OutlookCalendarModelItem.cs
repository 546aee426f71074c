/*
 * Wraps one calendar folder with a checked flag for list selection and raises property change
 * notifications only when a value actually differs.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class OutlookCalendarModelItem: INotifyPropertyChanged
{
    protected void OnPropertyChanged(string propertyName)
    {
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
            // The name passed must match the property name exactly, or bound controls will not
            // refresh.
            OnPropertyChanged("IsChecked");
        }
    }

    private OutlookCalendarFolder outlookCalendarFolder;

    public OutlookCalendarFolder OutlookCalendarFolder
    {
        get { return outlookCalendarFolder; }
        set
        {
            if (outlookCalendarFolder == value)
            {
                return;
            }

            outlookCalendarFolder = value;
            OnPropertyChanged("OutlookCalendarFolder");
        }
    }

    /// <summary>
    /// Starting with an empty delegate means OnPropertyChanged can invoke the event without
    /// subscribers and without a null check.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged = delegate { };
}
