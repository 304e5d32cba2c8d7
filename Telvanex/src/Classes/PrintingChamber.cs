namespace Telvanex.Classes
{
    /// <summary>
    /// A printing chamber, as listed by the production database.
    /// </summary>
    public class PrintingChamber
    {
        public PrintingChamber(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; }

        public string Name { get; }

        public override string ToString() => Name;
    }
}
