using System.Drawing;

namespace JalnoTec.Properties
{
    /// <summary>
    /// The window icons of the client builds (Custom.Data.bIcon chooses one). The art is not in
    /// the sources: each is a blank placeholder until the branded icons are added.
    /// </summary>
    internal static class Resources
    {
        private static Icon Blank()
        {
            using (var bitmap = new Bitmap(32, 32))
                return Icon.FromHandle(bitmap.GetHicon());
        }

        internal static Icon ATC { get; } = Blank();
        internal static Icon MMET { get; } = Blank();
        internal static Icon PARTNERS { get; } = Blank();
    }
}
