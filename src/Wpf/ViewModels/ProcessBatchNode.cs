/*
 * Holds one batch group for the left-hand tree: the date, the runs in it, an expand flag and a
 * header text, with change notifications for the flag and the header. The header is not kept in
 * step with Runs on its own, so a caller fills Runs and then calls RefreshHeader.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Plugin.Platform.Logger.Services;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Logger.Wpf.ViewModels;

/// <summary>
/// 批次分组树节点，用于左侧树表展示
/// </summary>
public sealed class ProcessBatchNode : ObservableObject
{
    public string BatchId { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public ObservableCollection<ProcessRunSummary> Runs { get; } = new();

    private string _header = string.Empty;
    public string Header
    {
        get => _header;
        private set
        {
            if (_header != value)
            {
                _header = value;
                OnPropertyChanged();
            }
        }
    }

    private bool _isExpanded = true;
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded != value)
            {
                _isExpanded = value;
                OnPropertyChanged();
            }
        }
    }

    public void RefreshHeader(string headerFormat = "{0:yyyy-MM-dd}   ({1} 次, {2} 成功)")
    {
        // The format gets the date as {0}, the run count as {1} and the success count as {2}, so 5
        // runs with 3 successes give "(5 次, 3 成功)" under the default format.
        int successCount = Runs.Count(r => r.Success);
        Header = string.Format(headerFormat, Date, Runs.Count, successCount);
    }
}
