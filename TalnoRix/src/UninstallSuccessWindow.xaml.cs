/*
 * Shown after an uninstall: three clickable elements each pass a fixed web page to Process.Start,
 * and the button closes the window. No state is kept and no result is set for the caller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;

namespace TalnoRix
{
    /// <summary>
    /// UninstallSuccessWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UninstallSuccessWindow : Window
    {
        public UninstallSuccessWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Errors from opening the browser are swallowed so the window stays usable.
        /// </summary>
        private void zkds_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start("http://www.product-site.example/static/zkds.html");

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Works like zkds_MouseUp with another page, so a failed start leaves no visible effect.
        /// </summary>
        private void fmdsjz_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start("http://www.product-site.example/static/fmds.html");

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// MouseUp fires on release of any mouse button over the element.
        /// </summary>
        private void fmdsjd_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start("http://www.product-site.example/static/fmdsJd.html");

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Closes without setting DialogResult, unlike the other windows here that set it before
        /// closing.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
