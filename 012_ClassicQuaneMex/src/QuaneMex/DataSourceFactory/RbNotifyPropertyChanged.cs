using System.ComponentModel;

namespace QuaneMex.DataSourceFactory
{
    public class RbNotifyPropertyChanged : INotifyPropertyChanged
    {
        // base class for (custom) DataSourceItem implementations that provide support for notifications of changes to the source/underlying
        // data through the INotifyPropertyChanged interface.

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            // The null check is needed because raising an event with no subscribers would throw
            // NullReferenceException.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
