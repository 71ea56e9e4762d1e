/*
 * Accumulates per-event-name statistics on parameter size and encode time. EventManager feeds it
 * on each send and logs it through ToString.
 */
using System;

namespace VELTAVIK
{
	/// <summary>
	/// Metric tracker holds some metadata about events
	/// Min, Max, Avg, Total of both bytes and time to encode
	/// </summary>
	public class MetricTracker
	{
		private int timesCalled;

		uint bytesSent;
		uint maxBytesSent;
		uint minBytesSent;

		long minEncodeTime;
		long maxEncodeTime;
		long totalEncodeTime;

		public float AvgBytes {get { return (float)bytesSent / timesCalled;}}
		
		public Int64 TotalTime {get{return totalEncodeTime;}}
		public Int64 MinTime {get{return minEncodeTime;}}
		public Int64 MaxTime {get{return maxEncodeTime;}}
		public float AvgTime {get{return (float)totalEncodeTime/timesCalled;}}

		public UInt32 MinBytes{get{return minBytesSent;}}
		public UInt32 MaxBytes{get{return maxBytesSent;}}

		public int Count{get{return timesCalled;}}
		public UInt32 TotalBytes { get { return bytesSent; } }

		/// <summary>
		/// The timesCalled check lets the first call set both minimums even though the fields start
		/// at zero. After Track(10, 3) and Track(4, 7), bytes show total 14, min 4, max 10 and
		/// average 7, and time shows total 10, min 3, max 7 and average 5.
		/// </summary>
		public void Track(int bytes, long encodeTime)
		{
			if (timesCalled == 0 || bytes < minBytesSent) minBytesSent = (uint)bytes;
			if (bytes > maxBytesSent) maxBytesSent = (uint)bytes;
			if (timesCalled == 0 || encodeTime < minEncodeTime) minEncodeTime = encodeTime;
			if (encodeTime > maxEncodeTime) maxEncodeTime = encodeTime;
			bytesSent += (uint)bytes;
			totalEncodeTime += encodeTime;
			timesCalled++;
		}

		public override string ToString ()
		{
			return "c: " + Count 
				+ " Bytes: (" + TotalBytes 
				+ " / " + MinBytes
				+ " / " + MaxBytes
				+ " / " + AvgBytes
				+ " )   Time : ( " + TotalTime
				+ " / " + MinTime
				+ " / " + MaxTime
				+ " / " + AvgTime
				+ " )";
		}
	}
}
