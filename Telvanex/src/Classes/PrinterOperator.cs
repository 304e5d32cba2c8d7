namespace Telvanex.Classes
{
    /// <summary>
    /// A person running the printer, as listed by the production database.
    /// </summary>
    public class PrinterOperator
    {
        public PrinterOperator(string name, string shortName)
        {
            Name = name;
            ShortName = shortName;
        }

        public string Name { get; }

        public string ShortName { get; }

        public override string ToString() => Name;
    }
}
