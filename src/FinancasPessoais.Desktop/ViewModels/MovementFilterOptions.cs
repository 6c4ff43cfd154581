using System;
using System.Collections.Generic;
using System.Globalization;
using FinancasPessoais.Core.Enums;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;

namespace FinancasPessoais.Desktop.ViewModels;

/// <summary>
/// Descritores simples para os 3 combo boxes do filtro de
/// transacções (conta / subcategoria / tipo), que permitem ter um item sentinela
/// ("Todas as contas") alinhado com a opção por omissão. <c>Display</c> é o texto mostrado.
///
/// As opções são imutáveis; <c>From(...)</c> factory methods produzem instâncias
/// novas a partir do modelo de domínio.
/// </summary>
public record ContaOption(int? Id, string Display, TipoConta? Tipo = null)
{
    public static ContaOption From(Account a) => new(a.Id, a.Nome, a.Tipo);
    public bool EhCartao => Tipo == TipoConta.CartaoCredito;

    public static ContaOption Todas { get; } = new(null, "Todas as contas");
}

public record SubcategoriaFilterOption(int? Id, string Display)
{
    public static SubcategoriaFilterOption From(SubcategoryOption opt) => new(opt.Id, opt.Display);

    public static SubcategoriaFilterOption Todas { get; } = new(null, "Todas as categorias");
}

public record TipoOption(TipoMovimento? Tipo, string Display)
{
    public static TipoOption Todos { get; } = new(null, "Todos os tipos");
    public static TipoOption Entrada { get; } = new(TipoMovimento.Entrada, "Entrada");
    public static TipoOption Saida { get; } = new(TipoMovimento.Saida, "Saída");

    public static IReadOnlyList<TipoOption> All { get; } = new[] { Todos, Entrada, Saida };
}

/// <summary>
/// Filtro mensal — um ComboBox com os últimos meses mais a opção "Todos".
/// Guarda os limites como DateOnly (inclusive).
/// </summary>
public record MesOption(DateOnly? Desde, DateOnly? Ate, string Display)
{
    public static MesOption Tudo { get; } = new(null, null, "Todos os meses");

    public static MesOption ForMonth(int year, int month)
    {
        var inicio = new DateOnly(year, month, 1);
        var fim = inicio.AddMonths(1).AddDays(-1);
        // Display com o nome do mês em português (ex.: "Abril 2026").
        var nomeMes = CultureInfo.GetCultureInfo("pt-PT").DateTimeFormat.GetMonthName(month);
        var display = $"{char.ToUpperInvariant(nomeMes[0])}{nomeMes[1..]} {year}";
        return new MesOption(inicio, fim, display);
    }

    public static IReadOnlyList<MesOption> Recent(int count)
    {
        var list = new List<MesOption> { Tudo };
        var today = DateTime.Today;
        for (var i = 0; i < count; i++)
        {
            var m = today.AddMonths(-i);
            list.Add(ForMonth(m.Year, m.Month));
        }
        return list;
    }
}
