/*
 * Holds the bindable state of a live view page: page counters, a split-layout image path, a mute
 * image path, a single-device flag, two menu expansion flags and two camera collections. Every
 * property setter raises PropertyChanged so that bound controls refresh. The two menu flags notify
 * only when their value actually changes, while the other setters notify on every assignment, even
 * of an equal value. The constructor wires two commands that each invert one menu flag. Nothing in
 * this class fills the camera collections.
 */
using GalneRa.Command;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Input;
using Application = System.Windows.Application;
using UserControl = System.Windows.Controls.UserControl;
using Binding = System.Windows.Data.Binding;
using Label = System.Windows.Controls.Label;
using MessageBox = System.Windows.MessageBox;

namespace GalneRa.model;

public class LivePageViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Starts on the four-way split image; the setter accepts any path without checking it.
    /// </summary>
    private string _splitImageUrl = "/Resources/img_live_bottom_four.png";

    /// <summary>
    /// Both page counters start at 1, and neither setter checks a range, so CurrentPage can be set
    /// above TotalPages or below 1.
    /// </summary>
    private int _currentPage = 1;

    private int _totalPages = 1;

    /// <summary>
    /// The setter raises no notification, so if the whole collection is replaced, bindings stay
    /// attached to the old instance; adding or removing items notifies through the collection
    /// itself.
    /// </summary>
    public ObservableCollection<CameraItem> CameraItems { get; set; } = new ObservableCollection<CameraItem>();

    public LivePageViewModel()
    {
        // Each toggle always assigns the opposite value, so the property's equality guard always
        // passes and every invocation notifies.
        ToggleInnerMenuCommand = new RelayCommand(() =>
        {
            // 切换展开/折叠
            IsInnerMenuExpanded = !IsInnerMenuExpanded;
        });
        ToggleOuterMenuCommand = new RelayCommand(() =>
        {
            // 切换展开/折叠
            IsOuterMenuExpanded = !IsOuterMenuExpanded;
        });
    }

    public int CurrentPage
    {
        get => _currentPage;
        set
        {
            // There is no equality check here, so setting the same page number still raises a
            // notification.
            _currentPage = value;
            OnPropertyChanged(nameof(CurrentPage));
        }
    }

    private bool _isOneDevice = false;
    public bool IsOneDevice

    {
        get => _isOneDevice;
        set
        {
            _isOneDevice = value;
            OnPropertyChanged(nameof(IsOneDevice));
        }
    }

    /// <summary>
    /// Holds an image resource path rather than a flag, starting with the mute image; the setter
    /// notifies on every assignment.
    /// </summary>
    private string _isSingleMute = "/Resources/img_live_bottom_mute.png";

    //UI封装静音切换逻辑
    public string IsSingleMute
    {
        get => _isSingleMute;
        set
        {
            _isSingleMute = value;
            OnPropertyChanged(nameof(IsSingleMute));
        }
    }

    public int TotalPages
    {
        get => _totalPages;
        set
        {
            _totalPages = value;
            OnPropertyChanged(nameof(TotalPages));
        }
    }
    public string SplitImageUrl
    {
        get => _splitImageUrl;
        set
        {
            _splitImageUrl = value;
            OnPropertyChanged(nameof(SplitImageUrl));
        }
    }

    /// <summary>
    /// Every caller in this class passes the name explicitly. With no subscribers, the
    /// null-conditional call does nothing.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// 上方菜单是否展开
    /// </summary>
    private bool _isInnerMenuExpanded = true;

    public bool IsInnerMenuExpanded
    {
        get => _isInnerMenuExpanded;
        set
        {
            // Skipping equal values avoids redundant notifications, for example when a binding
            // writes back the value it just read.
            if (_isInnerMenuExpanded != value)
            {
                _isInnerMenuExpanded = value;
                OnPropertyChanged(nameof(IsInnerMenuExpanded));
            }
        }
    }

    /// <summary>
    /// 侧边菜单是否展开
    /// </summary>
    private bool _isOuterMenuExpanded = true;

    public bool IsOuterMenuExpanded
    {
        get => _isOuterMenuExpanded;
        set
        {
            if (_isOuterMenuExpanded != value)
            {
                _isOuterMenuExpanded = value;
                OnPropertyChanged(nameof(IsOuterMenuExpanded));
            }
        }
    }


    public ICommand ToggleInnerMenuCommand { get; }
    public ICommand ToggleOuterMenuCommand { get; }

    /// <summary>
    /// Like CameraItems, it is publicly replaceable without notification and starts empty.
    /// </summary>
    public ObservableCollection<CameraItem> CameraItemsOut { get; set; } = new ObservableCollection<CameraItem>();
}
