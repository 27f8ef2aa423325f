using System;
using System.Collections.Generic; // Required for Dictionary
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GalneRa.Factory; // For PageFactory
using GalneRa.Interface; // For IActivatablePage

namespace GalneRa.Tools
{
    /// <summary>
    /// Manages the navigation and caching of pages within a TabControl.
    /// </summary>
    public class TabPageManager
    {
        private readonly TabControl _mainTabControl;
        private readonly Dictionary<Type, Page> _pageCache = new();

        /// <summary>
        /// Constructs a new TabPageManager for the specified TabControl.
        /// </summary>
        /// <param name="mainTabControl">The TabControl whose pages will be managed.</param>
        public TabPageManager(TabControl mainTabControl)
        {
            _mainTabControl = mainTabControl;
        }

        /// <summary>
        /// Displays the specified tab and creates/loads the given page type.
        /// </summary>
        /// <param name="tab">The TabItem to display.</param>
        /// <param name="pageType">The type of the page to load.</param>
        /// <param name="useCache">Whether to use the page cache (default: false).</param>
        public void ShowAndLoadTab(TabItem tab, Type pageType, bool useCache = false)
        {
            bool fromCache = true;
            tab.Visibility = System.Windows.Visibility.Visible;
            _mainTabControl.SelectedItem = tab;

            // An existing Frame is reused, so loading into the same tab replaces the page shown
            // there rather than stacking frames.
            if (tab.Content is not Frame frame)
            {
                frame = new Frame
                {
                    NavigationUIVisibility = System.Windows.Navigation.NavigationUIVisibility.Hidden
                };
                tab.Content = frame;
            }

            // The cache is checked even when useCache is false, so a page cached by an earlier
            // call is reused regardless of the flag.
            if (!_pageCache.TryGetValue(pageType, out var page))
            {
                page = PageFactory.CreatePage(pageType);
                // Without useCache the new page is kept only by the frame and is replaced on the
                // next load, so DestroyPage cannot reach it later.
                if (useCache) _pageCache[pageType] = page;
                fromCache = false;
            }
            frame.Content = page;
            // OnActivated runs only for a page taken from the cache with useCache set; a newly
            // created page is never notified, and a cached page fetched with useCache false is
            // shown without it.
            if (page is IActivatablePage activatablePage && fromCache && useCache)
            {
                activatablePage.OnActivated();
            }
        }

        /// <summary>
        /// Destroys the specified page from cache and disposes if needed.
        /// </summary>
        public void DestroyPage(Type pageType)
        {
            if (_pageCache.TryGetValue(pageType, out var page))
            {
                // Notify page to cleanup
                if (page is IClosablePage closablePage)
                {
                    closablePage.OnClosing();
                }

                // Dispose if page implements IDisposable
                if (page is IDisposable disposable)
                {
                    disposable.Dispose();
                }
                // Remove from UI: clear any Frame that still shows the page
                foreach (var tab in _mainTabControl.Items.OfType<TabItem>())
                {
                    // Every tab is scanned because the same cached instance can be shown by frames
                    // in more than one tab.
                    if (tab.Content is Frame frame && frame.Content == page)
                    {
                        frame.Content = null;
                    }
                }

                // The entry is removed last, so closing and disposal run while the page can still
                // be found by type.
                _pageCache.Remove(pageType);
            }
        }

        /// <summary>
        /// Destroys all cached pages and clears the cache.
        /// </summary>
        public void DestroyCache()
        {
            // Iterate a copy of keys to safely remove while iterating
            foreach (var pageType in _pageCache.Keys.ToList())
            {
                // Pages are closed and disposed in the order the dictionary enumerates its keys.
                DestroyPage(pageType); // This handles removal from the dictionary as well
            }
        }

        /// <summary>
        /// Gets the instance of the page currently displayed in the selected tab.
        /// </summary>
        /// <returns>The current page, or null if no page is found.</returns>
        public Page? GetCurrentPage()
        {
            if (_mainTabControl.SelectedItem is TabItem selectedTab)
            {
                if (selectedTab.Content is Frame frame)
                {
                    if (frame.Content is Page currentPage)
                    {
                        return currentPage;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the type of the current page and calls DestroyPage to remove it from the cache.
        /// </summary>
        public void DestroyCurrentPage()
        {
            // Find the currently active page
            if (_mainTabControl.SelectedItem is TabItem selectedTab)
            {
                if (selectedTab.Content is Frame frame)
                {
                    // The key is the runtime type of the page, so a page created under a different
                    // key type is not matched and nothing happens.
                    if (frame.Content is Page currentPage)
                    {
                        // Determine the type of the current page
                        Type pageType = currentPage.GetType();

                        // Call DestroyPage to perform the disposal logic
                        // (and remove from cache/tab content)
                        DestroyPage(pageType);
                    }
                }
            }
        }
    }
}
