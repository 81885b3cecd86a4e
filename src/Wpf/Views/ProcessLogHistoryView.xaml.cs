/*
 * Code-behind for the process log history view. When constructed with a view model it triggers one
 * initial load. It forwards tree selections of process run summaries to the view model's
 * SelectedRun.
 */
using System.Windows;
using Plugin.Platform.Logger.Services;
using Plugin.Platform.Logger.Wpf.ViewModels;

namespace Plugin.Platform.Logger.Wpf.Views
{
    /// <summary>
    /// ProcessLogHistoryView.xaml 的交互逻辑
    /// 流程日志历史查询视图
    /// </summary>
    public partial class ProcessLogHistoryView : SDM.UI.Foundation.ThemedUserControl
    {
        public ProcessLogHistoryView()
        {
            InitializeComponent();
        }

        public ProcessLogHistoryView(ProcessLogHistoryViewModel viewModel) : this()
        {
            DataContext = viewModel;
            // Hooked only in this constructor, so the parameterless constructor never triggers
            // loading.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // 仅初始化一次
            Loaded -= OnLoaded;
            (DataContext as ProcessLogHistoryViewModel)?.LoadInitial();
        }

        private void OnTreeSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object?> e)
        {
            if (DataContext is not ProcessLogHistoryViewModel vm)
                return;

            // Only ProcessRunSummary nodes change the selection. Any other node type leaves
            // SelectedRun as it was.
            if (e.NewValue is ProcessRunSummary summary)
            {
                vm.SelectedRun = summary;
            }
        }
    }
}
