/*
 * Maps PostgreSQL's system column xmin as a shadow uint property of type xid and marks it as the
 * optimistic concurrency token, so EF Core checks it on update. The builder is returned so calls
 * can chain.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ElbeDor.Data
{
    public static class PostgresConcurrencyExtensions
    {
        public static EntityTypeBuilder<TEntity> UseXminConcurrency<TEntity>(this EntityTypeBuilder<TEntity> builder)
            where TEntity : class
        {
            // Cтворюємо або мапимо системну колонку xmin як конкурентний токен
            builder.Property<uint>("xmin")
                   .HasColumnType("xid")
                   .ValueGeneratedOnAddOrUpdate()
                   .IsConcurrencyToken();

            return builder;
        }
    }
}
