/*
 * Opens the real main window headlessly and selects each tab in turn while a temporary sink
 * collects Avalonia binding warnings and errors, which must stay empty. It then checks that a
 * repository write reaches the backup status line while the selected tab stays where it is.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.Threading;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;
using FinancasPessoais.Desktop.Views;

namespace FinancasPessoais.Tests;

public class MainWindowTests
{
    /// <summary>Recolhe os erros e avisos de bindings que o Avalonia regista.</summary>
    private sealed class BindingErrors : ILogSink
    {
        public List<string> Messages { get; } = new();

        /// <summary>
        /// Only warnings and above from the binding area are collected, so ordinary log traffic
        /// never fails the test.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) =>
            level >= LogEventLevel.Warning && area == LogArea.Binding;

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
            Messages.Add(messageTemplate);

        /// <summary>
        /// The template has named placeholders that string.Format would reject, so every brace is
        /// doubled and Format gives back the template text unchanged; the values follow it, e.g.
        /// "Bad {Path}" with ["X"] becomes "Bad {Path} X".
        /// </summary>
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues) =>
            Messages.Add(string.Format(messageTemplate.Replace("{", "{{").Replace("}", "}}"), propertyValues) + " " +
                         string.Join(" | ", propertyValues));
    }

    [AvaloniaFact]
    public async Task EveryTabOpensAndLoadsWithoutBindingErrors()
    {
        TestHost.NewDatabase();
        var erros = new BindingErrors();
        Logger.Sink = erros;

        var window = new MainWindow();
        window.Show();
        var tabs = window.FindControl<TabControl>("Tabs")!;
        Assert.Equal(17, tabs.ItemCount);

        for (int i = 0; i < tabs.ItemCount; i++)
        {
            tabs.SelectedIndex = i;
            // Twenty rounds of running queued UI jobs with a 10 ms pause give each tab's
            // asynchronous load about 200 ms before its content is checked.
            for (int n = 0; n < 20; n++)
            {
                Dispatcher.UIThread.RunJobs();
                await Task.Delay(10);
            }
            Assert.NotNull(((TabItem)tabs.Items[i]!).Content);
        }

        // The sink is static, so it is detached before asserting and stops collecting from here
        // on.
        Logger.Sink = null;
        Assert.Empty(erros.Messages);
        var estado = window.FindControl<TextBlock>("BackupStatusText")!;
        Assert.Equal("Backup: nunca", estado.Text);

        // Uma gravação de dados chega à linha de estado sem mudar de separador.
        await TestHost.Get<IAccountRepository>().AddAsync(new Account { Nome = "Banco" });
        await TestHost.Until(() => estado.Text == "Backup: nunca · alterações por gravar");
        Assert.Equal("Backup: nunca · alterações por gravar", estado.Text);
    }
}
