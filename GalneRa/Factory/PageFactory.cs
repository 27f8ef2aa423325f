using System;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace GalneRa.Factory
{
    /// <summary>
    /// Builds menu pages through App's container, which registers them with what they need.
    /// </summary>
    public static class PageFactory
    {
        public static Page CreatePage(Type pageType) => (Page)App.ServiceProvider.GetRequiredService(pageType);
    }
}
