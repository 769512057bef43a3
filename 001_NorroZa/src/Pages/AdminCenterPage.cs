using System.Windows;
using NorroZa.Shell;

namespace NorroZa.Pages
{
    public static class AdminCenterPage
    {
        /// <summary>
        /// Builds a new AdminView on every call, opening on the tab named by FENNORIX_ADMIN_TAB
        /// (overview when unset).
        /// </summary>
        public static FrameworkElement Create(AppCtx ctx)
        {
            return new AdminView(ctx, AdminView.InitialTabFromEnv()).Root;
        }
    }
}
