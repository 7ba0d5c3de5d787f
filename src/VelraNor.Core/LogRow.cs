/*
 * Row shape for a stored log entry: flow, file, time, numeric code and message.
 */
using System;

namespace VelraNor
{
    public class LogRow
    {
        public string FlowName { get; set; }
        public string FileName { get; set; }
        public DateTime ProcessedTime { get; set; }
        public int ErrorCode { get; set; }
        public string Message { get; set; }
    }
}
