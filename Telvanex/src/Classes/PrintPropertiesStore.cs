namespace Telvanex.Classes
{
    /// <summary>
    /// Ion-ink dates of the mounted probe, written into the properties log of every print.
    /// </summary>
    public class PrintPropertiesStore
    {
        public string IoninkPreparationDate { get; set; }

        public string IoninkFillDate { get; set; }
    }
}
