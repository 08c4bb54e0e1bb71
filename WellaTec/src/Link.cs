/*
 * Holds a text and an id together with a floating-point rectangle, and lets callers shift or place
 * that rectangle along X and Y without rebuilding it.
 */
using System.Drawing;

namespace WellaTec
{
    public class Link
    {
        /// <summary>
        /// Kept as a field so the methods below can change X and Y in place; the Rectangle getter
        /// returns a copy, so setting X through it won't compile.
        /// </summary>
        private RectangleF rect;
        private string sText = "";
        private string sId = "";

        public Link(string text, string id, RectangleF rectangle)
        {
            sText = text;
            sId = id;
            rect = rectangle;
        }

        public string Text
        {
            get
            {
                return sText;
            }
            set
            {
                sText = value;
            }
        }

        public string Id
        {
            get
            {
                return sId;
            }
            set
            {
                sId = value;
            }
        }

        public RectangleF Rectangle
        {
            get
            {
                return rect;
            }
            set
            {
                rect = value;
            }
        }

        /// <summary>
        /// Only X moves, so width, height and Y stay unchanged; for example, X 10 with value 4
        /// becomes 6.
        /// </summary>
        public void DecreaseX(float value)
        {
            rect.X -= value;
        }

        public void SetX(float value)
        {
            rect.X = value;
        }

        public void SetY(float value)
        {
            rect.Y = value;
        }
    }
}
