/*
 * Window whose button handler opens a web page through Process.Start, ignores any exception from
 * launching it, and then closes the window either way.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;

namespace TalnoRix.Update
{
    /// <summary>
    /// CannotUpdate.xaml 的交互逻辑
    /// </summary>
    public partial class CannotUpdate : Window
    {
         
        public CannotUpdate()
        {
            InitializeComponent();

        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
  
            try
            {
                Process.Start("http://www.vendor.example/static/buy.html");
            }
            catch(Exception)
            {
            }

            this.Close();
        }
    }
}
