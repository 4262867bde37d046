/*
 * A bindable drive descriptor stores each property in a field and raises PropertyChanged with that
 * property's name. The event fires on every assignment, even when the value is unchanged, so bound
 * views refresh each time. ToString returns Description, so controls that show items without a
 * template display that text.
 */
using System.Windows;
using System.Windows.Controls;
namespace QuaneMex.DataSourceFactory
{
    public class DriveItem : RbNotifyPropertyChanged
    {
        private string _Description;
        private bool _IsRecorder;
        private bool _IsDVDRecorder;
        private string _Path;
        private bool _IsNoDriveMarker;
        /// <summary>
        /// EngineIndex stays -1 until it is assigned, and nothing in this class reads it.
        /// </summary>
        private int _EngineIndex = -1;

        public DriveItem()
        {
        }

       public override string ToString()
        {
            // This returns null while Description is unset.
            return this.Description;
        }

        public string Description
        {
            get
            {
                return  this._Description;
            }
            set
            {
                this._Description = value;
                OnPropertyChanged("Description");
            }
        }

        public int EngineIndex
        {
            get
            {
                return this._EngineIndex;
            }
            set
            {
                this._EngineIndex = value;
                OnPropertyChanged("EngineIndex");
            }
        }

        public bool IsRecorder
        {
            get
            {
                return this._IsRecorder;
            }
            set
            {
                this._IsRecorder = value;
                OnPropertyChanged("IsRecorder");
            }
        }
        public bool IsDVDRecorder
        {
            get
            {
                return this._IsDVDRecorder;
            }
            set
            {
                this._IsDVDRecorder = value;
                OnPropertyChanged("IsDVDRecorder");
            }
        }

        public string Path
        {
            get
            {
                return this._Path;
            }
            set
            {
                this._Path = value;
                OnPropertyChanged("Path");
            }
        }

        public bool IsNoDriveMarker
        {
            get
            {
                return this._IsNoDriveMarker;
            }
            set
            {
                this._IsNoDriveMarker = value;
                OnPropertyChanged("IsNoDriveMarker");
            }
        }
    }
}
