/*
 * Builds a fresh projects page view from the given context on each call.
 */
using System.Windows;
using NorroZa.Shell;

namespace NorroZa.Pages {
    public static class ProjectsPage {
        public static FrameworkElement Create(AppCtx ctx) {
            return new ProjectsPageView(ctx).Build();
        }
    }
}
