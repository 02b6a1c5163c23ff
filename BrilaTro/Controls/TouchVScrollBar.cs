using System.Windows.Forms;

namespace BrilaTro.Controls
{
    /// <summary>A vertical scroll bar wide enough to drag with a finger (ValueChanged as any scroll bar).</summary>
    public class TouchVScrollBar : VScrollBar
    {
        public TouchVScrollBar()
        {
            Width = 28;
        }
    }
}
