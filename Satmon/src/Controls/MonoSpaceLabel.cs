using System.Windows.Forms;

namespace GALNONIX.Satmon.Controls
{
    /// <summary>
    /// A label for text laid out in fixed character cells. It takes the monospaced font of the
    /// page it sits on; the page places and sizes it by whole cells.
    /// </summary>
    public class MonoSpaceLabel : Label
    {
        public MonoSpaceLabel()
        {
            // '&' in a parameter name or value is shown as it is.
            UseMnemonic = false;
        }
    }
}
