/*
 * Pairs a Movement with its list of split inputs in one positional record.
 */
using System.Collections.Generic;
using FinancasPessoais.Core.Models;
using FinancasPessoais.Core.Repositories;

namespace FinancasPessoais.Desktop.Views;

public record MovementEditorResult(Movement Movement, IReadOnlyList<MovementSplitInput> Splits);
