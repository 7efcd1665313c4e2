/*
 * Mirrors one scheduler row with every column held as a string, so values pass through exactly as
 * read.
 */
namespace priteZaCommon
{
    /// <summary>
    /// One row of sys.dm_os_schedulers, every column kept as text.
    /// </summary>
    public class Scheduler
    {
        /// <summary>
        /// Callers parse these before comparing them as numbers, because as text "10" sorts before
        /// "9".
        /// </summary>
        public string scheduler_id { get; set; }
        public string cpu_id { get; set; }
        public string status { get; set; }
        public string is_online { get; set; }
        public string current_workers_count { get; set; }
        public string active_workers_count { get; set; }
        public string current_tasks_count { get; set; }
        public string work_queue_count { get; set; }
        public string runnable_tasks_count { get; set; }
        public string pending_disk_io_count { get; set; }
    }
}
