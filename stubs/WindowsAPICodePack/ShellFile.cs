// Stand-in for WindowsAPICodePack's ShellFile thumbnail (Windows shell only): the image file
// itself, scaled down with System.Drawing to the shell's default thumbnail size; a blank picture
// of that size for any other file.
using System.Drawing;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellFile : System.IDisposable
    {
        private readonly string path;

        private ShellFile(string path)
        {
            this.path = path;
        }

        public static ShellFile FromFilePath(string path)
        {
            return new ShellFile(path);
        }

        public ShellThumbnail Thumbnail
        {
            get { return new ShellThumbnail(path); }
        }

        /// <summary>Holds no shell object here, so there is nothing to release.</summary>
        public void Dispose() { }
    }

    public class ShellThumbnail
    {
        private const int Size = 256;
        private readonly string path;

        internal ShellThumbnail(string path)
        {
            this.path = path;
        }

        public Bitmap Bitmap
        {
            get
            {
                Image image;
                // A file that isn't a picture gets a blank placeholder of the thumbnail size.
                try { image = Image.FromFile(path); }
                catch (System.OutOfMemoryException) { image = new Bitmap(Size, Size); }
                using (image)
                {
                    double scale = System.Math.Min(1.0, (double)Size / System.Math.Max(image.Width, image.Height));
                    return new Bitmap(image, System.Math.Max(1, (int)(image.Width * scale)), System.Math.Max(1, (int)(image.Height * scale)));
                }
            }
        }
    }
}

namespace Microsoft.WindowsAPICodePack.Shell.PropertySystem
{
}
