/*
 * Declares four read-write members that a server response carries: a name, a display name, a
 * connection flag and a server group name.
 */
namespace priteZaCommon.DTO
{
    public interface IServerResponse
    {
        string Name
        {
            get;
            set;
        }
        string DisplayName
        {
            get;
            set;
        }
        bool IsConnected
        {
            get;
            set;
        }
        string ServerGroupName
        {
            get;
            set;
        }
    }
}
