/*
 * Code-behind for the system-log view. The view-model constructor sets the DataContext, and the
 * export handler writes the grid's current view to an .xlsx file the user picks.
 */
using Prism.Ioc;
using Plugin.Platform.Logger.Wpf.ViewModels;
using System.Windows;
using System.Windows.Controls;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.Grid.Converter;
using Syncfusion.XlsIO;

using Microsoft.Win32;
using SDM.UI.Foundation;
using SDM.UI.Foundation.Localization;

namespace Plugin.Platform.Logger.Wpf.Views;

public partial class SystemLogView : ThemedUserControl
{
    public SystemLogView()
    {
        InitializeComponent();
    }

    public SystemLogView(SystemLogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }

    private void OnExportClick(object sender, RoutedEventArgs e)
    {
        var saveDialog = new SaveFileDialog
        {
            Filter = "Excel 工作簿|*.xlsx",
            FileName = $"system_log_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
        };

        // A cancelled dialog returns without exporting anything.
        if (saveDialog.ShowDialog() != true)
            return;

        var options = new ExcelExportingOptions
        {
            ExcelVersion = ExcelVersion.Excel2016,
            ExportingEventHandler = (_, args) =>
            {
            },
        };

        // The grid's View is exported, and the first workbook of the result is saved to the chosen
        // path.
        var excelEngine = SystemLogGrid.ExportToExcel(SystemLogGrid.View, options);
        excelEngine.Excel.Workbooks[0].SaveAs(saveDialog.FileName);
    }


}
