using System.Collections.ObjectModel;

namespace priteZaCommon
{
    /// <summary>
    /// An observable collection that background refreshes fill while a client reads it; callers
    /// lock it around changes.
    /// </summary>
    public class AsyncObservableCollection<T> : ObservableCollection<T>
    {
    }
}
