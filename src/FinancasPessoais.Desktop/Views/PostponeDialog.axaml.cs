/*
 * Dialog that asks for a new date for a planned item. The picker starts seven days after the
 * planned date. Confirm closes with the chosen DateOnly, while Cancel, or Confirm with no date
 * picked, closes without a result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;


namespace FinancasPessoais.Desktop.Views;

public partial class PostponeDialog : Window
{
    /// <summary>
    /// Set only by the parameterised constructor. It is read in OnOpened, which runs after
    /// construction.
    /// </summary>
    private DateOnly _dataPrevista;

    public PostponeDialog()
    {
        InitializeComponent();
    }

    public PostponeDialog(string descricao, DateOnly dataPrevista) : this()
    {
        _dataPrevista = dataPrevista;
        DescriptionText.Text = $"Adiar \"{descricao}\" de {dataPrevista:dd/MM/yyyy} para:";
    }

    /// <summary>
    /// The default is set here rather than in the constructor because the date is known only after
    /// the parameterised constructor runs.
    /// </summary>
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Default: 7 days from planned date
        NovaDataPicker.SelectedDate = _dataPrevista.AddDays(7).ToDateTime(TimeOnly.MinValue);
    }

    private void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        // The picker returns a DateTime, so only its date part is returned; if the picker was
        // cleared, the dialog closes with no result, the same as Cancel.
        if (NovaDataPicker.SelectedDate is { } date)
            Close(DateOnly.FromDateTime(date));
        else
            Close();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close();
}
