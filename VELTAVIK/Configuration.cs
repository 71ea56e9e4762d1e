/*
 * Default values for the active configuration that API reads: whether events are collected and
 * sent, the queued-event count that triggers sending, and the transmission Join timeout in
 * milliseconds.
 */
namespace VELTAVIK
{
    class Configuration
    {
        public bool send_events                         = true;
        public bool collect_events                      = true;
        public int message_batch_size                   = 1;
        public int event_storage_limit                  = 100;          
        public int wait_for_completion_timeout_ms       = 2000;
        public float min_retry_time_s                   = 2.0f; 
        public float max_retry_time_s                   = 120.0f;
        public float session_window_s                   = 300.0f;
    }
}
