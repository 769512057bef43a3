using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using NorroZa.Framework;
using NorroZa.Models;
using NorroZa.Shell;

namespace NorroZa.Pages
{
    public static class AssetsPage
    {
        public static FrameworkElement Create(AppCtx ctx)
        {
            return new AssetsPageView(ctx).Build();
        }
    }
}
