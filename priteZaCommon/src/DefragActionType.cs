namespace priteZaCommon
{
    /// <summary>
    /// How an index is defragmented.
    /// </summary>
    public enum DefragActionType
    {
        Reorganize,
        Rebuild
    }
}
