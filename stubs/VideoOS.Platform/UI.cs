// Stand-in for the host SDK's shared UI images.
using System.Drawing;
using System.Windows.Forms;

namespace VideoOS.Platform.UI
{
    public static class Util
    {
        public const int HardwareIx = 1;

        private static ImageList _imageList;

        /// <summary>
        /// A few blank 16x16 images, made on first use.
        /// </summary>
        public static ImageList ImageList
        {
            get
            {
                if (_imageList == null)
                {
                    var list = new ImageList { ImageSize = new Size(16, 16) };
                    for (int i = 0; i < 4; i++)
                        list.Images.Add(new Bitmap(16, 16));
                    _imageList = list;
                }
                return _imageList;
            }
        }
    }
}
