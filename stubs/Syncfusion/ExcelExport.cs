// Stand-in for Syncfusion's grid Excel export and XlsIO workbook (not served here: paid licence):
// the grid's mapped columns and the rows of the given view go into a real .xlsx through MiniExcel.
using System.ComponentModel;
using MiniExcelLibs;
using Syncfusion.XlsIO;

namespace Syncfusion.UI.Xaml.Grid.Converter
{
    /// <summary>
    /// Export reads each row's mapped column properties by reflection into string cells keyed by
    /// header, and the workbook writes them as .xlsx on SaveAs.
    /// </summary>
    public sealed class ExcelExportingEventArgs : EventArgs
    {
    }

    public delegate void ExcelExportingEventHandler(object sender, ExcelExportingEventArgs args);

    public sealed class ExcelExportingOptions
    {
        public ExcelVersion ExcelVersion { get; set; }
        public ExcelExportingEventHandler? ExportingEventHandler { get; set; }
    }

    public static class GridExcelExportExtensions
    {
        /// <summary>
        /// ExcelVersion and ExportingEventHandler are ignored in this stub, unlike Syncfusion,
        /// which applies both.
        /// </summary>
        public static ExcelEngine ExportToExcel(this SfDataGrid grid, ICollectionView view, ExcelExportingOptions options)
        {
            var columns = grid.Columns.OfType<IMappedColumn>().Where(c => c.MappingName.Length > 0).ToList();
            var rows = new List<IDictionary<string, object?>>();
            foreach (var item in view)
            {
                var row = new Dictionary<string, object?>();
                foreach (var column in columns)
                {
                    row[column.HeaderText.Length > 0 ? column.HeaderText : column.MappingName] =
                        item.GetType().GetProperty(column.MappingName)?.GetValue(item)?.ToString();
                }
                rows.Add(row);
            }
            return new ExcelEngine(new Workbook(rows));
        }
    }
}

namespace Syncfusion.XlsIO
{
    public enum ExcelVersion
    {
        Excel2016,
    }

    public sealed class ExcelEngine
    {
        internal ExcelEngine(Workbook workbook) => Excel = new ExcelApplication(workbook);

        public ExcelApplication Excel { get; }
    }

    public sealed class ExcelApplication
    {
        internal ExcelApplication(Workbook workbook) => Workbooks = new[] { workbook };

        public IReadOnlyList<Workbook> Workbooks { get; }
    }

    public sealed class Workbook
    {
        private readonly IReadOnlyList<IDictionary<string, object?>> _rows;

        internal Workbook(IReadOnlyList<IDictionary<string, object?>> rows) => _rows = rows;

        public void SaveAs(string path) => MiniExcel.SaveAs(path, _rows, overwriteFile: true);
    }
}
