namespace priteZaCommon
{
    /// <summary>
    /// Base of the objects that read one database.
    /// </summary>
    public class DbObject
    {
        public DataAccess DataAccess { get; } = new DataAccess();
    }
}
