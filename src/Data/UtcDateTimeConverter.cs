/*
 * Forces DateTime values to DateTimeKind.Utc in both directions without shifting the clock value.
 * For example, 10:00 Local is relabelled as 10:00 UTC, not converted. The nullable variant passes
 * null through unchanged.
 */
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace ElbeDor.Data
{
    public class UtcDateTimeConverter : ValueConverter<DateTime, DateTime>
    {
        public UtcDateTimeConverter() : base(
            v => v.Kind == DateTimeKind.Utc ? v : DateTime.SpecifyKind(v, DateTimeKind.Utc),
            v => DateTime.SpecifyKind(v, DateTimeKind.Utc))
        { }
    }

    public class NullableUtcDateTimeConverter : ValueConverter<DateTime?, DateTime?>
    {
        public NullableUtcDateTimeConverter() : base(
            v => !v.HasValue ? v : (v.Value.Kind == DateTimeKind.Utc ? v : (DateTime?)DateTime.SpecifyKind(v.Value, DateTimeKind.Utc)),
            v => !v.HasValue ? v : (DateTime?)DateTime.SpecifyKind(v.Value, DateTimeKind.Utc))
        { }
    }
}
