/*
 * Maps the finance entities onto one EF Core context and configures the relationships whose delete
 * behaviour differs from the default. Both SaveChanges overrides run MarcarAlteracoes before the
 * base save, so the UpdatedAt stamps and the sync row's DirtyFlag are written in the same save as
 * the data. After a successful save that touched anything other than SyncMetadata, the static
 * DadosAlterados event is raised. Because the event is static, one subscription hears saves from
 * every context instance the factory creates.
 */
using FinancasPessoais.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace FinancasPessoais.Core.Data;

/// <summary>
/// Contexto EF Core sobre o ficheiro SQLite. Cada SaveChanges que altera dados carimba
/// <see cref="BaseEntity.UpdatedAt"/> e marca o ficheiro como alterado (<see cref="SyncMetadata.DirtyFlag"/>).
/// </summary>
public class FinancasDbContext : DbContext
{
    public FinancasDbContext(DbContextOptions<FinancasDbContext> options) : base(options)
    {
    }

    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Subcategory> Subcategories => Set<Subcategory>();
    public DbSet<Movement> Movements => Set<Movement>();
    public DbSet<MovementSplit> MovementSplits => Set<MovementSplit>();
    public DbSet<Transfer> Transfers => Set<Transfer>();
    public DbSet<RecurringMovement> RecurringMovements => Set<RecurringMovement>();
    public DbSet<RecurringOccurrence> RecurringOccurrences => Set<RecurringOccurrence>();
    public DbSet<Designacao> Designacoes => Set<Designacao>();
    public DbSet<CreditFacility> CreditFacilities => Set<CreditFacility>();
    public DbSet<CreditCard> CreditCards => Set<CreditCard>();
    public DbSet<CreditPayment> CreditPayments => Set<CreditPayment>();
    public DbSet<SyncMetadata> SyncMetadatas => Set<SyncMetadata>();

    /// <summary>
    /// Cascade and SetNull here decide what survives a delete. Removing a category removes its
    /// subcategories. Splits and recurring movements that pointed at a removed subcategory or
    /// category keep existing with a null reference. Credit payments go with their credit facility,
    /// and a recurring movement goes with its destination account.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<CreditFacility>().HasOne(c => c.Account).WithOne(a => a.CreditFacility)
            .HasForeignKey<CreditFacility>(c => c.AccountId);
        b.Entity<CreditCard>().HasOne(c => c.Account).WithOne(a => a.CreditCard)
            .HasForeignKey<CreditCard>(c => c.AccountId);
        b.Entity<CreditPayment>().HasOne(p => p.CreditFacility).WithMany()
            .HasForeignKey(p => p.CreditFacilityId).OnDelete(DeleteBehavior.Cascade);

        b.Entity<Movement>().HasOne(m => m.Account).WithMany(a => a.Movements).HasForeignKey(m => m.AccountId);
        b.Entity<MovementSplit>().HasOne(s => s.Movement).WithMany(m => m.Splits).HasForeignKey(s => s.MovementId);
        b.Entity<MovementSplit>().HasOne(s => s.Subcategory).WithMany()
            .HasForeignKey(s => s.SubcategoryId).OnDelete(DeleteBehavior.SetNull);
        b.Entity<Transfer>().HasOne(t => t.MovementOut).WithMany().HasForeignKey(t => t.MovementOutId);
        b.Entity<Transfer>().HasOne(t => t.MovementIn).WithMany().HasForeignKey(t => t.MovementInId);

        b.Entity<Subcategory>().HasOne(s => s.Category).WithMany(c => c.Subcategories)
            .HasForeignKey(s => s.CategoryId).OnDelete(DeleteBehavior.Cascade);

        b.Entity<RecurringMovement>().HasOne(r => r.Account).WithMany().HasForeignKey(r => r.AccountId);
        b.Entity<RecurringMovement>().HasOne(r => r.ContaDestino).WithMany()
            .HasForeignKey(r => r.ContaDestinoId).OnDelete(DeleteBehavior.Cascade);
        b.Entity<RecurringMovement>().HasOne(r => r.Category).WithMany()
            .HasForeignKey(r => r.CategoryId).OnDelete(DeleteBehavior.SetNull);
        b.Entity<RecurringMovement>().HasOne(r => r.Subcategory).WithMany()
            .HasForeignKey(r => r.SubcategoryId).OnDelete(DeleteBehavior.SetNull);
        b.Entity<RecurringOccurrence>().HasOne(o => o.RecurringMovement).WithMany(r => r.Occurrences)
            .HasForeignKey(o => o.RecurringMovementId);
        b.Entity<RecurringOccurrence>().HasOne(o => o.Movement).WithMany()
            .HasForeignKey(o => o.MovementId).OnDelete(DeleteBehavior.SetNull);

        // The metadata row is addressed by the fixed Id 1, so the database never generates the key
        // and the Id set by the caller is kept.
        b.Entity<SyncMetadata>().Property(s => s.Id).ValueGeneratedNever();
    }

    /// <summary>Gravaram-se alterações de dados (o ficheiro ficou com alterações por gravar num backup).</summary>
    public static event Action? DadosAlterados;

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // Must run before the base save: the stamps and the flag it sets are persisted only
        // because they are already tracked when the base save detects changes.
        var alterou = MarcarAlteracoes();
        var n = base.SaveChanges(acceptAllChangesOnSuccess);
        // Raised only after the base save has returned, so a save that throws never signals a
        // change.
        if (alterou) DadosAlterados?.Invoke();
        return n;
    }

    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        var alterou = MarcarAlteracoes();
        var n = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        if (alterou) DadosAlterados?.Invoke();
        return n;
    }

    /// <summary>Carimba as entidades alteradas e marca o ficheiro como tendo alterações por gravar.</summary>
    private bool MarcarAlteracoes()
    {
        // SyncMetadata entries are left out, so a save that only writes the metadata row, such as
        // creating it, returns false and raises no event.
        var alteradas = ChangeTracker.Entries()
            .Where(e => e.Entity is not SyncMetadata
                        && e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            .ToList();
        if (alteradas.Count == 0) return false;

        foreach (var entry in alteradas)
        {
            // Deleted entries still count as a change but get no stamp.
            if (entry.Entity is BaseEntity entity && entry.State != EntityState.Deleted)
                entity.UpdatedAt = DateTime.UtcNow;
        }

        // Sem a linha de metadados (ficheiro acabado de criar e semeado) não há nada a marcar.
        var sync = SyncMetadatas.Local.FirstOrDefault() ?? SyncMetadatas.Find(1);
        // The row comes from Local when this context already tracks it, otherwise Find loads and
        // attaches it, so the flag set here is saved together with the data.
        if (sync is not null) sync.DirtyFlag = true;
        return true;
    }
}
