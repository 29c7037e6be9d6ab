namespace LORVOTIA
{
    /// <summary>One piece of feedback.</summary>
    public class Insight
    {
        public double Impact;
        /// <summary>
        /// Any other value is treated like info when the card is painted.
        /// </summary>
        public string Level = "info";        // good, warn, bad, info
        public string Title = "";
        public string Detail = "";
        public string Area = "";

        public override string ToString() { return Title + " - " + Detail; }
    }
}
