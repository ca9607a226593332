/*
 * Holds one session's running figures as plain settable properties: frames sent and dropped, bytes
 * sent, the last frame size, and average and recent timings for capture, queue wait and send.
 * Nothing here computes, updates or synchronizes these values.
 */
using Microsoft.Extensions.Hosting;
using ScreenViewer.Shared.Models;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Channels;

namespace ScreenViewer.Agent.Services
{
    public class SessionRuntimeStats
    {
        public long FramesSent { get; set; }
        public long BytesSent { get; set; }
        public long FramesDropped { get; set; }
        public int LastWidth { get; set; }
        public int LastHeight { get; set; }
        public double AverageCaptureMilliseconds { get; set; }
        public double AverageQueueWaitMilliseconds { get; set; }
        public double AverageSendMilliseconds { get; set; }
        public double RecentSendMilliseconds { get; set; }
        public double RecentQueueWaitMilliseconds { get; set; }
    }
}
