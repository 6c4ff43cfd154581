/*
 * Optional movement query criteria: date bounds, account, type, search text and subcategory, all
 * null by default.
 */
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;

namespace FinancasPessoais.Core.Repositories;

public record MovementFilter(
    DateOnly? DesdeData = null,
    DateOnly? AteData = null,
    int? AccountId = null,
    TipoMovimento? Tipo = null,
    string? Pesquisa = null,
    int? SubcategoryId = null);
