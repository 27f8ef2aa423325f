/*
 * Holds the bindable state of a playback page: page counters, a split-layout image path, two menu
 * expansion flags with toggle commands, and two camera collections. The constructor creates the
 * commands and then copies the items of GlobalData.Instance's two camera collections into this
 * page's own collections, once. The copy is a snapshot, so items added to the global collections
 * afterwards never appear here. The collections are get-only, so bindings always see the same
 * instances. The menu flags notify only on a real change; the other setters notify on every
 * assignment.
 */
using GalneRa.Command;
using GalneRa.Services;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Input;
using Path = System.IO.Path;

namespace GalneRa.model;

public class PlaybackPageViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private bool _isInnerMenuExpanded = true;

    private bool _isOuterMenuExpanded = true;
    private string _splitImageUrl = "/Resources/img_live_bottom_four.png";
    /// <summary>
    /// Both counters start at 1, and the setters apply no range check between them.
    /// </summary>
    private int _currentPage = 1;

    private int _totalPages = 1;

    public int CurrentPage
    {
        get => _currentPage;
        set
        {
            // There is no equality check, so assigning the current value still notifies.
            _currentPage = value;
            OnPropertyChanged(nameof(CurrentPage));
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
    public bool IsInnerMenuExpanded
    {
        get => _isInnerMenuExpanded;
        set
        {
            // An unchanged value raises no notification.
            if (_isInnerMenuExpanded != value)
            {
                _isInnerMenuExpanded = value;
                OnPropertyChanged(nameof(IsInnerMenuExpanded));
            }
        }
    }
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
    /// This collection is created once and never replaced, so bound controls stay attached to it.
    /// </summary>
    public ObservableCollection<CameraItem> CameraItems { get; } = new ObservableCollection<CameraItem>();

    public ObservableCollection<CameraItem> CameraItemsOut { get; } = new ObservableCollection<CameraItem>();

    public PlaybackPageViewModel()
    {
        // The toggle always flips the flag, so the guarded setter always notifies.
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

        // Runs only from the constructor, so the collections are filled once and never cleared or
        // refilled.
        LoadCameraData();
    }

    /// <summary>
    /// Appends items in the global collections' order without clearing first; its single call
    /// during construction keeps items from being duplicated.
    /// </summary>
    private void LoadCameraData()
    {
        foreach (var item in GlobalData.Instance.CameraItems)
        {
            CameraItems.Add(item);
        }

        foreach (var item in GlobalData.Instance.CameraItemsOut)
        {
            CameraItemsOut.Add(item);
        }
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // This call does nothing when no handler is subscribed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
