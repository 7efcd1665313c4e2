using priteZaCommon.Vm;

namespace priteZaCommon
{
    /// <summary>
    /// A monitored server or database that the service connects, samples, stops, starts and
    /// removes.
    /// </summary>
    public interface IControllableServerObjectVm
    {
        string Name { get; }
        InstanceType InstanceType { get; }
        bool IsLicensed { get; }
        bool IsInBackgroundSleepingMode { get; set; }

        /// <summary>
        /// A client is looking at this server: sample it at full rate for a while.
        /// </summary>
        void SetUserInterest();

        void UserRequestStartRefreshing();
        void UserRequestStopRefreshing();
        void Disconnect();
        void Dispose();
        AlerterVM GetAlerterVm();
    }
}
