namespace priteZaCommon.Model
{
    /// <summary>
    /// The hourly average of one counter of a server; NaN until it has samples.
    /// </summary>
    public class CounterBaseline
    {
        public double Avg { get; set; }

        public CounterBaseline()
        {
            Avg = double.NaN;
        }
    }
}
