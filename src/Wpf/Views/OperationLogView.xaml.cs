/*
 * Code-behind for the operation log query view. On each load it asks the bound view model to load
 * its initial data. The export button, which a constructor flag can hide, writes the grid's
 * current view to an .xlsx file chosen by the user.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Syncfusion.UI.Xaml.Grid.Converter;
using Syncfusion.XlsIO;
using SDM.UI.Foundation;
using Plugin.Platform.Logger.Wpf.ViewModels;

namespace Plugin.Platform.Logger.Wpf.Views
{
    /// <summary>
    /// OperationLogView.xaml 的交互逻辑
    /// 操作日志查询视图
    /// </summary>
    public partial class OperationLogView : ThemedUserControl
    {
        public OperationLogView()
        {
            InitializeComponent();
            // Subscribed permanently, so LoadInitial runs again every time the control is loaded.
            Loaded += OnLoaded;
        }

        /// <summary>
        /// 构造函数：绑定 ViewModel 并设置导出可见性。
        /// </summary>
        public OperationLogView(OperationLogViewModel viewModel, bool enableExport = true) : this()
        {
            DataContext = viewModel;

            // When export is disabled the button is only collapsed; the click handler stays wired.
            if (!enableExport)
            {
                ExportButton.Visibility = Visibility.Collapsed;
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is OperationLogViewModel vm)
            {
                vm.LoadInitial();
            }
        }

        // ==================== Excel 导出 ====================

        private void OnExportClick(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Filter = "Excel 工作簿|*.xlsx",
                FileName = $"operation_log_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
            };

            // Returns when the dialog is cancelled or closed, so nothing is exported.
            if (dialog.ShowDialog() != true) return;

            var options = new ExcelExportingOptions { ExcelVersion = ExcelVersion.Excel2016 };
            // Exporting the grid's View writes the records as the grid currently presents them.
            var excel = OperationLogGrid.ExportToExcel(OperationLogGrid.View, options);
            // The export produces a single workbook, so index 0 is the one to save.
            var workbook = excel.Excel.Workbooks[0];

            workbook.SaveAs(dialog.FileName);
        }
    }
}
