/*
 * Value-type version pair with equality on Major and Minor; for example, Major 2 and Minor 5
 * format as "2.5".
 */
namespace RalmeDor.ManagedSdk
{
  public readonly record struct ManagedApiVersion
  {
    /// <summary>
    /// Parameters share the property names, so the this-qualified tuple assignment keeps the two
    /// apart.
    /// </summary>
    public ManagedApiVersion(uint Major, uint Minor) => (this.Major, this.Minor) = (
      Major, Minor);
    public uint Major { get; init; }
    public uint Minor { get; init; }

    public override string ToString() => $"{this.Major}.{this.Minor}";

    public void Deconstruct(out uint Major, out uint Minor) =>
      (Major, Minor) = (this.Major, this.Minor);
  }
}
