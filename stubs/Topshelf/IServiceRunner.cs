// Stand-in for Topshelf: a configured service that the host starts and stops.
namespace Topshelf
{
    internal interface IServiceRunner
    {
        void Start();
        void Stop();
    }
}
