using System.Drawing;

namespace GALNONIX.Satmon.Controls
{
    public static class GDIUtils
    {
        /// <summary>
        /// Where a popup of size prefSize goes for the box rectBox, in screen coordinates.
        /// Placement order: below and right of the box if that fits the screen. Failing that, beside
        /// the box, to the right or left, when it falls off the bottom. Next it is shifted in from
        /// whichever screen edge it overlaps. Otherwise it goes in the bottom-right corner of the
        /// screen.
        /// </summary>
        public static Point GetPopupRectangle(Rectangle rectScreen, Rectangle rectBox, Size prefSize)
        {
            int popupLeft = 0;
            int popupTop = 0;
            bool isPlaced = false;

            // pad the display rect
            Point popupLocation = new Point(rectBox.Left + 5, rectBox.Bottom + 5);
            Rectangle rectPopup = new Rectangle(popupLocation, prefSize);

            if (rectScreen.Contains(rectPopup))
            {
                // popup should fit in the target rectangle, so return this offset
                return popupLocation;
            }
            else if (rectPopup.Bottom > rectScreen.Bottom)
            {
                // falls off the bottom
                if (prefSize.Width < (rectScreen.Right - rectBox.Right - 5))
                {
                    // fits to the right
                    popupLeft = rectBox.Right + 5;
                    isPlaced = true;
                }
                else if ((prefSize.Width + 5) < (rectBox.Left - rectScreen.Left))
                {
                    // fits to the left
                    popupLeft = rectBox.Left - 5 - prefSize.Width;
                    isPlaced = true;
                }
                if (isPlaced)
                {
                    popupTop = rectBox.Top + 5;
                    // When placed beside the box, the popup is pushed up so its bottom meets the
                    // screen bottom.
                    if ((popupTop + prefSize.Height) > rectScreen.Bottom)
                    {
                        // item will be cut off the bottom, so move the whole thing up
                        return new Point(popupLeft, rectScreen.Bottom - prefSize.Height);
                    }
                    else
                    {
                        return new Point(popupLeft, popupTop);
                    }
                }
            }
            else if (rectPopup.Right > rectScreen.Right)
            {
                // overlaps to the right
                return new Point(rectScreen.Right - rectPopup.Width, rectPopup.Top);
            }
            else if (rectPopup.Left < rectScreen.Left)
            {
                // overlaps to the left
                return new Point(rectScreen.Left, rectPopup.Top);
            }

            // ok... default is fully overlap the tooltip
            return new Point(rectScreen.Right - prefSize.Width,
                rectScreen.Bottom - prefSize.Height);
        }
    }
}
