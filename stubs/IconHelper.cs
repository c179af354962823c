// Stand-in for a Windows shell icon lookup, which cannot be had here: every extension gets the
// same generic document icon, of the asked size.
using System.Drawing;

namespace VELTADEX.Maintenance.API.Helpers
{
    public static class IconHelper
    {
        public enum SystemIconSize
        {
            Large = 32
        }

        public static Icon IconFromExtension(string extension, SystemIconSize size)
        {
            var side = (int)size;
            using (var bitmap = new Bitmap(side, side))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Transparent);
                graphics.FillRectangle(Brushes.White, side / 8, 0, side * 3 / 4 - 1, side - 1);
                graphics.DrawRectangle(Pens.Gray, side / 8, 0, side * 3 / 4 - 1, side - 1);
                return Icon.FromHandle(bitmap.GetHicon());
            }
        }
    }
}
