// Stand-in for the Odyssey ribbon controls (not served): the ribbon bar as a standard TabControl.
using System.Windows.Controls;

namespace Odyssey.Controls
{
    /// <summary>
    /// A TabControl whose tabs hold the ribbon's groups.
    /// </summary>
    public class RibbonBar : TabControl
    {
        /// <summary>
        /// Lays the groups out again after their content changed.
        /// </summary>
        public void MeasureGroups()
        {
            InvalidateMeasure();
            UpdateLayout();
        }
    }
}
