namespace DraroNia.Portable.ADT
{
    /// <summary>
    /// The type with a single value, for results that carry no data.
    /// </summary>
    public sealed class Unit
    {
        public static readonly Unit Instance = new Unit();

        private Unit()
        {
        }

        public override string ToString() => "()";
    }
}
