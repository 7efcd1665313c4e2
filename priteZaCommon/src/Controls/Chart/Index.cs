namespace priteZaCommon.Controls.Chart
{
    /// <summary>
    /// One bar of the index chart: an index of a table with its fragmentation and size.
    /// </summary>
    public class Index
    {
        public string Name { get; set; }
        public string Table { get; set; }
        public float Fragmentation { get; set; }
        public float Size { get; set; }

        public Index(string name, string table, float fragmentation, float size)
        {
            Name = name;
            Table = table;
            Fragmentation = fragmentation;
            Size = size;
        }
    }
}
