using System.Reflection;
using System.Windows.Forms;

namespace JalnoTec.Classes
{
    public static class DoubleBuffering
    {
        /// <summary>
        /// Sets a control's protected DoubleBuffered property, which stops it flickering while it
        /// is redrawn.
        /// </summary>
        public static void SetDoubleBuffering(Control control, bool enabled)
        {
            typeof(Control).GetProperty("DoubleBuffered", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(control, enabled, null);
        }
    }

    /// <summary>The browser's request handler, with CefSharp's default behaviour.</summary>
    public class CustomRequestHandler : CefSharp.Handler.RequestHandler
    {
    }

    /// <summary>The browser's life span handler, with CefSharp's default behaviour.</summary>
    public class LifeSpanHandler : CefSharp.Handler.LifeSpanHandler
    {
    }
}
