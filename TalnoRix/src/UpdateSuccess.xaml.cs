/*
 * Shows an upgrade success message chosen by the product id, then starts at most one product
 * process when OK is clicked, before closing.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalnoRix
{
    /// <summary>
    /// UpdateSuccess.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateSuccess : Window
    {
        public UpdateSuccess(int updateProductId)
        {
            InitializeComponent();
            // Ids other than 1, 2 and 3 leave TipBox.Text unchanged.
            if(updateProductId==1)
            {
                this.TipBox.Text = "恭喜，升级成功，重启Revit生效！";
            }
            else if(updateProductId==2 || updateProductId==3)
            {
                this.TipBox.Text = "恭喜，升级成功，重启建模大师生效！";
            }
           
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Id 2 takes precedence; id 3 is started only when 2 is absent, and neither starts
            // when both are missing.
            if (Program._allInstallInfos.ContainsKey(2))
            {
                InstallProcess.TryStartBuildMasterProcess(2);
            }
            else if (Program._allInstallInfos.ContainsKey(3))
            {
                InstallProcess.TryStartBuildMasterProcess(3);
            }
            this.Close();

        }
    }
}
