/*
 * Base for bindable objects: derived classes call OnPropertyChanged from their setters, and the
 * event fires only when it has subscribers.
 */
using System.ComponentModel;

namespace QuaneMex.Global.Controls
{
    public class GmNotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
