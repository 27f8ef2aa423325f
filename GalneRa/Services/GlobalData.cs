/*
 * Holds application-wide state in one lazily created instance: current user and id, area names,
 * two camera lists, the split count, a full-screen index and a recent-items collection. Each
 * setter stores the value and raises PropertyChanged with its own name through OnPropertyChanged,
 * so bound views refresh. There is no equality check, so assigning the same value still notifies.
 * Changes inside the lists do not notify, since List<T> raises no events; only replacing a list
 * does.
 */
namespace GalneRa.Services
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using GalneRa.model;

    public class GlobalData : INotifyPropertyChanged
    {
        private static GlobalData _instance;
        private string _currentUser;
        private List<string> _Areas;

        private List<CameraItem> _CameraItems;
        /// <summary>
        /// SplitCount starts at 4 and SingleFullScreenIndex at -1 before any setter runs.
        /// </summary>
        private int _splitCount = 4;
        private int _SingleFullScreenIndex =-1 ;

        private List<CameraItem> _CameraItemsOut;

        private int _userId;
        private ObservableCollection<string> _recentItems;

        /// <summary>
        /// Created on first access; every caller shares this instance and its event subscribers.
        /// </summary>
        public static GlobalData Instance => _instance ??= new GlobalData();

        public List<string> Areas
        {
            get { return _Areas; }
            set
            {
                _Areas = value;
                OnPropertyChanged();
            }
        }

        public string CurrentUser
        {
            get { return _currentUser; }
            set
            {
                _currentUser = value;
                OnPropertyChanged();
            }
        }

        public int SingleFullScreenIndex
        {
            get { return _SingleFullScreenIndex; }
            set
            {
                _SingleFullScreenIndex = value;
                OnPropertyChanged();
            }
        }

        public int UserId
        {
            get { return _userId; }
            set
            {
                _userId = value;
                OnPropertyChanged();
            }
        }

        public int SplitCount
        {
            get { return _splitCount; }
            set
            {
                _splitCount = value;
                OnPropertyChanged();
            }
        }

        public List<CameraItem> CameraItems
        {
            get { return _CameraItems; }
            set
            {
                _CameraItems = value;
                OnPropertyChanged();
            }
        }

        public List<CameraItem> CameraItemsOut
        {
            get { return _CameraItemsOut; }
            set
            {
                _CameraItemsOut = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 最近打开列表
        /// </summary>
        public ObservableCollection<string> RecentItems
        {
            // Created empty on first read without raising PropertyChanged; as an
            // ObservableCollection, its adds and removes notify on their own, unlike the List
            // properties.
            get => _recentItems ??= new ObservableCollection<string>();
            set
            {
                _recentItems = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters pass nothing; a null
        /// name would tell listeners that all properties changed.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
