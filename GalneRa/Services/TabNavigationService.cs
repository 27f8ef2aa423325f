using System;

namespace GalneRa.Services
{
    /// <summary>
    /// Pages ask the main window for a tab or an action ("Playback", "ToggleMenu", "Logout")
    /// without holding a reference to it.
    /// </summary>
    public static class TabNavigationService
    {
        public static event Action<string> TabChangeRequested;

        public static void RequestTabChange(string tabName) => TabChangeRequested?.Invoke(tabName);
    }
}
