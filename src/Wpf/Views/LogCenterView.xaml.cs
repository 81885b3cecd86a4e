/*
 * Code-behind for the log center shell. It only loads its XAML and, when constructed with a view
 * model, uses it as DataContext.
 */
using SDM.UI.Foundation;
using Plugin.Platform.Logger.Wpf.ViewModels;

namespace Plugin.Platform.Logger.Wpf.Views
{
    /// <summary>
    /// LogCenterView.xaml 的交互逻辑
    /// 日志中心顶层壳
    /// </summary>
    public partial class LogCenterView : ThemedUserControl
    {
        public LogCenterView()
        {
            InitializeComponent();
        }

        public LogCenterView(LogCenterViewModel viewModel) : this()
        {
            DataContext = viewModel;
        }
    }
}
