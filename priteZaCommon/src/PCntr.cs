namespace priteZaCommon
{
    /// <summary>
    /// One performance counter value: object, counter, instance and value, all as text.
    /// </summary>
    public class PCntr
    {
        public string Obj { get; set; }
        public string Cntr { get; set; }
        public string Inst { get; set; }
        public string Val { get; set; }
    }
}
