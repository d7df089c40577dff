using System.Drawing;
using System.Drawing.Imaging;

namespace _cynoza
{
    /// <summary>
    /// Image scaling helpers.
    /// </summary>
    public class ImageUtil
    {
        /// <summary>
        /// Resizes an <see cref="Image"/> to fit the <paramref name="pSize">provided size</paramref> while maintaining its
        /// aspect ratio. The applied scale factor is returned in <paramref name="pSizePercentage"/>.
        /// </summary>
        /// <param name="pImgageToResize">The image to resize.</param>
        /// <param name="pSize">The ratio budget to fit the resized image within.</param>
        /// <param name="pSizePercentage">Receives the scale factor that was applied.</param>
        /// <returns>A new <see cref="System.Drawing.Image"/> resized to the
        /// <paramref name="pSize"/>, width wise or hieght wise; whichever is smaller in the ratio
        /// at the appropriate resizing.</returns>
        public static Image ResizeImage(Image pImgageToResize, Size pSize, ref float pSizePercentage)
        {

            //Original image dimensions
            int originalWidth = pImgageToResize.Width;
            int originalHeight = pImgageToResize.Height;

            // The smaller of the two ratios is used so the image fits within both limits, e.g.
            // 200x100 into 100x100 gives 0.5 and a 100x50 result.
            float sizePercentageWidth = (float)pSize.Width / (float)originalWidth;
            float sizePercentageHeight = (float)pSize.Height / (float)originalHeight;
            pSizePercentage = sizePercentageHeight < sizePercentageWidth ?
                                sizePercentageHeight : sizePercentageWidth;

            // Truncating can give a zero dimension for very small targets, and the Bitmap
            // constructor then throws.
            int newWidth = (int)(originalWidth * pSizePercentage);
            int newHeight = (int)(originalHeight * pSizePercentage);

            //we have an arbitrarily sized image... scale it to fit with previously computed bounds.
            Bitmap bm = new Bitmap(newWidth, newHeight, PixelFormat.Format32bppPArgb);
            using (Graphics newG = Graphics.FromImage(bm))
            using (ImageAttributes imageAttributes = new ImageAttributes())
            {
                // Draws the image in the specified size with quality mode set to HighQuality
                newG.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                newG.DrawImage(pImgageToResize, 0, 0, newWidth, newHeight);
            }
            return bm;
        }
    }   
}
