// Replacement of the gateway vendor's PICLOADERCOMLib COM library: loads the toolbar and
// ribbon images named by a tag from the add-in's image folder and hands them back as
// stdole.IPictureDisp. Tags: "ico:name" -> name.ico.
using System;
using System.Drawing;
using System.IO;
using stdole;

namespace PICLOADERCOMLib
{
    // NOIMAGE until an image is loaded; REGIMAGE = a bitmap file, ICONFILEIMAGE = an icon file.
    public enum EPictureType { NOIMAGE, REGIMAGE, ICONFILEIMAGE }

    public interface IPicLoader
    {
        void LoadImage(string name, int index = -1);
        IPictureDisp get_PictureTransparent(int color);
        string MyPath { get; }
        string MyImagePath { set; }
        EPictureType Type { get; }
        IPictureDisp PictureDispatch { get; }
        IPictureDisp MaskDispatch { get; }
        IPictureDisp BitmapFromIcon { get; }
    }

    public interface PicLoader : IPicLoader
    {
    }

    public class PicLoaderClass : PicLoader
    {
        static readonly string Dir = Path.GetDirectoryName(typeof(PicLoaderClass).Assembly.Location);
        string imagePath = Path.Combine(Dir, "Outlook Plugin", "res");
        Bitmap bitmap;
        string tag;

        public EPictureType Type { get; private set; }

        // Where the add-in expects the loader: <install>\bin\<dll>, in Windows form; the add-in
        // turns it into <install>\Outlook Plugin\res, the folder the images are copied to.
        public string MyPath
        {
            get { return Path.Combine(Dir, "bin", "ComLibs.dll").Replace('/', '\\'); }
        }

        // The image folder; arrives with backslashes.
        public string MyImagePath
        {
            set { imagePath = value.Replace('\\', Path.DirectorySeparatorChar); }
        }

        // index picks an image inside a multi-image file; the add-in's files hold one, so it
        // is not used.
        public void LoadImage(string name, int index = -1)
        {
            Type = EPictureType.NOIMAGE;
            bitmap = null;
            tag = name;
            int colon = name.IndexOf(':');
            string file = Path.Combine(imagePath, name.Substring(colon + 1).Trim());
            switch (name.Substring(0, Math.Max(colon, 0)).Trim().ToLower())
            {
                case "ico":
                    using (Icon icon = new Icon(file + ".ico"))
                        bitmap = icon.ToBitmap();
                    Type = EPictureType.ICONFILEIMAGE;
                    break;
                default:
                    throw new ArgumentException("Unknown image tag: " + name);
            }
        }

        // A copy of the image with the given colour (a Win32 COLORREF, 0x00BBGGRR) transparent.
        public IPictureDisp get_PictureTransparent(int color)
        {
            Bitmap copy = new Bitmap(Loaded());
            copy.MakeTransparent(ColorTranslator.FromWin32(color));
            return new PictureDisp(copy, tag, PictureDisp.PICTYPE_BITMAP);
        }

        public IPictureDisp PictureDispatch
        {
            get { return new PictureDisp(Loaded(), tag, Type == EPictureType.ICONFILEIMAGE ? PictureDisp.PICTYPE_ICON : PictureDisp.PICTYPE_BITMAP); }
        }

        public IPictureDisp BitmapFromIcon
        {
            get { return new PictureDisp(Loaded(), tag, PictureDisp.PICTYPE_BITMAP); }
        }

        // The Office button mask: black where the image shows, white where it is transparent.
        public IPictureDisp MaskDispatch
        {
            get
            {
                Bitmap image = Loaded();
                Bitmap mask = new Bitmap(image.Width, image.Height);
                for (int x = 0; x < image.Width; x++)
                    for (int y = 0; y < image.Height; y++)
                        mask.SetPixel(x, y, image.GetPixel(x, y).A < 128 ? Color.White : Color.Black);
                return new PictureDisp(mask, tag + " mask", PictureDisp.PICTYPE_BITMAP);
            }
        }

        Bitmap Loaded()
        {
            if (bitmap == null)
                throw new InvalidOperationException("No image loaded");
            return bitmap;
        }
    }

    // A managed picture: holds the bitmap; ToString() is the tag it was loaded by.
    public class PictureDisp : IPictureDisp
    {
        internal const short PICTYPE_BITMAP = 1, PICTYPE_ICON = 3;
        readonly string tag;
        readonly short type;
        IntPtr hbitmap;

        internal PictureDisp(Bitmap bitmap, string tag, short type)
        {
            Bitmap = bitmap;
            this.tag = tag;
            this.type = type;
        }

        public Bitmap Bitmap { get; private set; }

        // An OLE handle is 32 bits: a real HBITMAP in a 32-bit process; a 64-bit one cannot
        // carry it, so there it is 0 (use Bitmap).
        public int Handle
        {
            get
            {
                if (IntPtr.Size != 4)
                    return 0;
                if (hbitmap == IntPtr.Zero)
                    hbitmap = Bitmap.GetHbitmap();
                return hbitmap.ToInt32();
            }
        }

        // Bitmaps here carry no palette.
        public int hPal
        {
            get { return 0; }
            set { }
        }

        public short Type
        {
            get { return type; }
        }

        // In HIMETRIC units (0.01 mm), at 96 pixels per inch.
        public int Width
        {
            get { return Bitmap.Width * 2540 / 96; }
        }

        public int Height
        {
            get { return Bitmap.Height * 2540 / 96; }
        }

        public void Render(int hdc, int x, int y, int cx, int cy, int xSrc, int ySrc, int cxSrc, int cySrc, IntPtr prcWBounds)
        {
            throw new NotSupportedException("There are no Windows device contexts here; use Bitmap.");
        }

        public override string ToString()
        {
            return tag;
        }
    }
}
