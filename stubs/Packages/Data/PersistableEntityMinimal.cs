// Stand-in for TELTATRO.Data.Core: the base of every stored record, which gives it its key.
namespace TELTATRO.Data.Core;

/// <summary>A stored record, keyed by <see cref="_id"/>.</summary>
public abstract class PersistableEntityMinimal
{
    /// <summary>The record's key, made when the record is made.</summary>
    public Guid _id { get; set; } = Guid.NewGuid();
}
