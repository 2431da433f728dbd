/*
 * Code-behind for a WPF user control whose whole layout comes from its XAML; the constructor only
 * loads that markup.
 */
namespace TalnoRix {
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Ink;
    using System.Windows.Media.Animation;
    
    
    /// <summary>
    /// BusyBox
    /// </summary>
    public partial class BusyBox : System.Windows.Controls.UserControl {
        
        public BusyBox() {
            InitializeComponent();
        }
    }
}
