/*
 * Entity that stores one observable name under the shared BaseEntity identity.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace FinancasPessoais.Core.Models;

public partial class Designacao : BaseEntity
{
    [ObservableProperty]
    private string _nome = string.Empty;
}
