/*
 * Connects the history grid to whichever HistoricoViewModel becomes its DataContext. On attach, it
 * gives the view model a save-file picker delegate and builds the grid columns: the month, one
 * column per account and a total. When the view model reports a change to Contas, the columns are
 * rebuilt. Saving resolves the hosting TopLevel and passes the request to ReportFilePicker with a
 * "csv" extension.
 */
using System;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using FinancasPessoais.Desktop.Reports;
using FinancasPessoais.Desktop.ViewModels;
using System.ComponentModel;
using System.Threading.Tasks;

namespace FinancasPessoais.Desktop.Views;

public partial class HistoricoView : UserControl
{
    public HistoricoView()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
    }

    private HistoricoViewModel? _vm;

    // Quando o VM chegar, injeta dialog e (re)constrói colunas; o anterior deixa de ser seguido
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // The old view model is unsubscribed first, so a replaced DataContext stops triggering
        // rebuilds of this grid.
        if (_vm is not null) _vm.PropertyChanged -= OnVmPropertyChanged;
        // A DataContext of any other type gives null, which leaves the view unattached.
        _vm = DataContext as HistoricoViewModel;
        if (_vm is HistoricoViewModel vm)
        {
            vm.PickSaveFileAsync = PickSaveFileAsync; // <- injeção
            vm.PropertyChanged += OnVmPropertyChanged;
            RebuildColumns(vm);
        }
    }

    // Se Contas mudar (ex.: recarregou), reconstitui colunas
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(HistoricoViewModel.Contas))
        {
            if (sender is HistoricoViewModel vm) RebuildColumns(vm);
        }
    }

void RebuildColumns(HistoricoViewModel vm)
{
    // Clearing first stops repeated rebuilds from piling up duplicate columns.
    HistoricoGrid.Columns.Clear();

    HistoricoGrid.Columns.Add(new DataGridTextColumn {
        Header = "Fim do mês",
        Binding = new Avalonia.Data.Binding("FimMes") { StringFormat = "MMM yyyy", Mode = Avalonia.Data.BindingMode.OneWay },
        Width = new DataGridLength(120)
    });

    // Column i binds to SaldosPorConta[i], so values match the headers only while each row keeps
    // Contas order. For example, three accounts give five columns.
    for (int i = 0; i < vm.Contas.Count; i++)
    {
        HistoricoGrid.Columns.Add(new DataGridTextColumn {
            Header = vm.Contas[i].Nome,
            Binding = new Avalonia.Data.Binding($"SaldosPorConta[{i}]") { StringFormat = "N2" },
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });
    }

    HistoricoGrid.Columns.Add(new DataGridTextColumn {
        Header = "Total",
        Binding = new Avalonia.Data.Binding("Total") { StringFormat = "N2" },
        Width = new DataGridLength(120)
    });
}


    private async Task<string?> PickSaveFileAsync(string defaultName)
    {
        var top = TopLevel.GetTopLevel(this);
        // If the view is not inside a TopLevel, it returns null and no dialog opens.
        if (top is null) return null;

        return await ReportFilePicker.PickSaveAsync(top, defaultName, "csv");
    }
}
