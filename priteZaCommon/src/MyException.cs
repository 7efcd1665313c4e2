namespace priteZaCommon
{
    /// <summary>
    /// The detail of the faults some service operations send instead of a result.
    /// </summary>
    public class MyException
    {
        public string Reason { get; set; }
    }
}
