/*
 * Pairs a bitmap of a given size with a horizontal position that callers can read, set or shift
 * left step by step.
 */
using System.Drawing;

namespace WellaTec
{
    public class Image
    {
        private Bitmap bmp;
        private int x;

        public Image(int width, int height, int left)
        {
            bmp = new Bitmap(width, height);
            x = left;
        }

        public void Dispose()
        {
            if (bmp != null)
            {
                bmp.Dispose();
            }
        }

        public Bitmap Bmp
        {
            get
            {
                return bmp;
            }

            set
            {
                bmp = value;
            }
        }

        public int Left
        {
            get
            {
                return x;
            }

            set
            {
                x = value;
            }
        }

        public void MoveLeft(int value)
        {
            // Subtracts from the position; for example, Left 100 after MoveLeft(5) becomes 95.
            x -= value;
        }
    }
}
