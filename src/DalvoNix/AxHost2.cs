/*
 * Subclass that makes AxHost's protected static image-to-IPictureDisp conversion public, typed as
 * the stdole interface.
 */
using System.Drawing;
using System.Windows.Forms;
using stdole;

namespace DalvoNix
{
    public class AxHost2 : System.Windows.Forms.AxHost
    {
        public AxHost2() : base( null )
        {
        }

        public static IPictureDisp GetIPictureDispFromPicture(Image image)
        {
            return (IPictureDisp)AxHost.GetIPictureDispFromPicture(image);
        }
    }
}
