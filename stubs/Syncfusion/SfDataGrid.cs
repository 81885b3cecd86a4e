// Stand-in for Syncfusion's WPF data grid (not served here: it needs a paid licence): a WPF
// DataGrid that shows its rows through the column types the views use, with View for the export.
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Grid")]

namespace Syncfusion.UI.Xaml.Grid
{
    public class SfDataGrid : DataGrid
    {
        public SfDataGrid()
        {
            IsReadOnly = true;
        }

        /// <summary>The rows as the grid shows them, sorted and filtered.</summary>
        public ICollectionView View => Items;
    }

    internal interface IMappedColumn
    {
        string MappingName { get; }
        string HeaderText { get; }
    }

    public class GridTextColumn : DataGridTextColumn, IMappedColumn
    {
        private string _mappingName = string.Empty;

        public string MappingName
        {
            get => _mappingName;
            set
            {
                _mappingName = value;
                Binding ??= new Binding(value) { Mode = BindingMode.OneWay };
            }
        }

        public string HeaderText
        {
            get => Header?.ToString() ?? string.Empty;
            set => Header = value;
        }

        /// <summary>The binding shown in the cell, in place of the plain MappingName one.</summary>
        public BindingBase DisplayBinding
        {
            get => Binding;
            set => Binding = value;
        }
    }

    public class GridTemplateColumn : DataGridTemplateColumn, IMappedColumn
    {
        public string MappingName { get; set; } = string.Empty;

        public string HeaderText
        {
            get => Header?.ToString() ?? string.Empty;
            set => Header = value;
        }
    }
}
