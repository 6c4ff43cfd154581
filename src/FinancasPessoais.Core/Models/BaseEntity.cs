using CommunityToolkit.Mvvm.ComponentModel;

namespace FinancasPessoais.Core.Models;

/// <summary>
/// Classe base para entidades editáveis com INotifyPropertyChanged via CommunityToolkit ObservableObject.
/// </summary>
public abstract partial class BaseEntity : ObservableObject
{
    [ObservableProperty]
    private int _id;

    [ObservableProperty]
    private DateTime _updatedAt = DateTime.UtcNow;
}
