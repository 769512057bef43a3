/*
 * Builds a new CanvasPageView from the app context on each call and returns its built element.
 */
using System.Windows;

namespace NorroZa.Pages
{
    public static class CanvasPage
    {
        public static FrameworkElement Create(Shell.AppCtx ctx)
        {
            return new CanvasPageView(ctx).Build();
        }
    }
}
