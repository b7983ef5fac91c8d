using System.Drawing;
using System.Windows.Media;

namespace DesktopClient.Tray.Extensions
{
    public static class MatrixExtensions
    {
        public static System.Drawing.Point Transform(this Matrix matrix, System.Drawing.Point point)
        {
            var result = matrix.Transform(new System.Windows.Point { X = point.X, Y = point.Y});
            // The casts truncate toward zero, for example 2.7 becomes 2 and -2.7 becomes -2.
            return new System.Drawing.Point { X = (int)result.X, Y = (int)result.Y };
        }

        /// <summary>
        /// Transforms Width and Height as a vector of their own and truncates every value like the
        /// point overload.
        /// </summary>
        public static Rectangle Transform(this Matrix matrix, Rectangle rectangle)
        {
            var lt = matrix.Transform(new System.Windows.Point { X = rectangle.X, Y = rectangle.Y });
            var rb = matrix.Transform(new System.Windows.Vector { X = rectangle.Width, Y = rectangle.Height });

            return new Rectangle { X = (int)lt.X, Y = (int)lt.Y, Width = (int)rb.X, Height = (int)rb.Y };
        }
    }
}
