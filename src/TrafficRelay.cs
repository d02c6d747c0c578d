/*
 * Counts the bytes going to and from a local MC server by putting a loopback TCP relay in front of
 * it. Start stops any earlier relay, zeroes the counters, listens on a port the OS picks and runs
 * an accept thread. Each accepted client gets a thread that connects to the upstream port and runs
 * two pumps, one per direction, which add to shared Interlocked counters. The UI polls Snapshot
 * for totals, connection count and rates measured between polls. Stop closes the listener and the
 * tracked clients, which ends the pumps.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace McRoomLauncher
{
    // UI 轮询用的流量视图（会话 + 上下行 + 连接数）
    public class TrafficView
    {
        public long SessionIn;
        public long SessionOut;
        public long TotalIn;
        public long TotalOut;
        public double RateIn;      // B/s
        public double RateOut;     // B/s
        public int Conns;
        /// <summary>
        /// Copied from running at the moment Snapshot runs.
        /// </summary>
        public bool Active;
    }

    // 在 127.0.0.1 上开一个 TCP 中继：
    //   接入方连中继 → 中继数字节 → 原样转给 MC 真实监听端口 → 双向透传。
    // 中继只转发字节，不解析/篡改报文。
    public static class TrafficRelay
    {
        // ---- 生命周期 ----
        private static TcpListener listener;
        /// <summary>
        /// Set to 0 by Stop; LocalPort exposes this value.
        /// </summary>
        private static int listenPort;
        private static int upstreamPort;
        /// <summary>
        /// Declared volatile so the pump and accept threads see Stop clearing this without taking a
        /// lock.
        /// </summary>
        private static volatile bool running;
        private static Thread acceptThread;

        // 累计字节（按会话；ResetSession/Start 清零），跨连接累加
        private static long inBytes;    // 接入方 → MC
        private static long outBytes;   // MC → 接入方

        // 速度采样游标（仅 Snapshot 内推进）
        private static long   lastIn;
        /// <summary>
        /// Moved forward only inside Snapshot while gate is held, and zeroed by Start and
        /// ResetSession.
        /// </summary>
        private static long   lastOut;
        private static double rateIn;
        private static double rateOut;
        private static DateTime lastSample = DateTime.MinValue;

        private static int conns;   // 当前在线连接数
        /// <summary>
        /// Tracked so that Stop can close every session socket, which unblocks the threads serving
        /// them.
        /// </summary>
        private static readonly List<TcpClient> clients = new List<TcpClient>();
        private static readonly object gate = new object();

        // 中继监听的本地端口（0 表示未开）
        public static int LocalPort { get { return listenPort; } }
        public static bool IsRunning { get { return running; } }

        // 会话字节快照（跨连接累加）
        public static long SessionIn  { get { return Interlocked.Read(ref inBytes); } }
        public static long SessionOut { get { return Interlocked.Read(ref outBytes); } }

        // 起中继：临时端口 listen → 转发至 127.0.0.1:mcPort。
        // 返回中继监听的本地端口；失败返 0。
        public static int Start(int mcPort)
        {
            // Calling Stop first means a second Start replaces the earlier listener instead of
            // leaving it open.
            Stop();
            upstreamPort = mcPort;
            Interlocked.Exchange(ref inBytes, 0);
            Interlocked.Exchange(ref outBytes, 0);
            Interlocked.Exchange(ref lastIn, 0);
            Interlocked.Exchange(ref lastOut, 0);
            lock (gate)
            {
                rateIn = 0; rateOut = 0;
                lastSample = DateTime.MinValue;
            }
            conns = 0;
            try
            {
                // Port 0 lets the OS choose a free loopback port, which is read back below.
                TcpListener l = new TcpListener(IPAddress.Loopback, 0);
                l.Start(16);
                listener = l;
                listenPort = ((IPEndPoint)l.LocalEndpoint).Port;
                // Set before the thread starts, or AcceptLoop would exit at once.
                running = true;
                Thread th = new Thread(AcceptLoop);
                th.IsBackground = true;
                th.Name = "mc-traffic-accept";
                acceptThread = th;
                th.Start();
                return listenPort;
            }
            catch
            {
                // Stop resets the half-built state, and 0 tells the caller no relay is running.
                Stop();
                return 0;
            }
        }

        // 停中继：关监听 + 断所有会话。可重复调用；Start 会先调它。
        public static void Stop()
        {
            // Cleared first so the pumps stop after their current read. Closing the listener makes
            // the blocked AcceptTcpClient throw, which ends AcceptLoop.
            running = false;
            TcpListener l = listener;
            listener = null;
            if (l != null)
            {
                try { l.Stop(); } catch { }
            }
            TcpClient[] snapshot;
            lock (gate)
            {
                // The list is copied while gate is held, and the sockets are closed after the lock
                // is released.
                snapshot = clients.ToArray();
                clients.Clear();
                // The sessions dropped here are no longer counted; their Serve does not decrement.
                conns = 0;
            }
            for (int i = 0; i < snapshot.Length; i++)
            {
                try { snapshot[i].Close(); } catch { }
            }
            Thread th = acceptThread;
            acceptThread = null;
            if (th != null)
            {
                // The wait is capped at 1.5 s, so a stuck accept thread cannot block the caller
                // for long.
                try { th.Join(1500); } catch { }
            }
            listenPort = 0;
        }

        // 新会话：清零累计与速度游标
        public static void ResetSession()
        {
            // Unlike Start, this keeps the listener and open sessions. The cleared lastSample
            // makes the next Snapshot take a fresh baseline.
            Interlocked.Exchange(ref inBytes, 0);
            Interlocked.Exchange(ref outBytes, 0);
            Interlocked.Exchange(ref lastIn, 0);
            Interlocked.Exchange(ref lastOut, 0);
            lock (gate)
            {
                rateIn = 0; rateOut = 0;
                lastSample = DateTime.MinValue;
            }
        }

        // 速度显示：按量级换单位，后缀 /s
        public static string FormatRate(double bytesPerSec)
        {
            if (bytesPerSec < 0) bytesPerSec = 0;
            // The fraction is dropped, so 1536.7 becomes 1536 and is shown as "1.5 KB/s".
            return Format((long)bytesPerSec) + "/s";
        }

        public static string Format(long bytes)
        {
            if (bytes < 0) bytes = 0;
            // For example, 1536 shows as "1.5 KB" and 5,000,000 shows as "4.8 MB".
            if (bytes < 1024) return bytes.ToString() + " B";
            double kb = bytes / 1024.0;
            if (kb < 1024) return kb.ToString("0.0") + " KB";
            double mb = kb / 1024.0;
            if (mb < 1024) return mb.ToString("0.0") + " MB";
            return (mb / 1024.0).ToString("0.00") + " GB";
        }

        // 按 UI 刷新节拍给出采样：
        //   速度 = 距上次采样的字节差 / 间隔秒数（间隔不足 0.25 秒沿用上次速度）。
        public static TrafficView Snapshot()
        {
            TrafficView v = new TrafficView();
            v.Active = running;
            v.SessionIn = SessionIn;
            v.SessionOut = SessionOut;
            v.Conns = conns;
            long nowIn = v.SessionIn;
            long nowOut = v.SessionOut;
            DateTime now = DateTime.UtcNow;
            lock (gate)
            {
                // The first sample after a start or reset only records a baseline and leaves the
                // rates as they were, which is 0.
                if (lastSample != DateTime.MinValue)
                {
                    double secs = (now - lastSample).TotalSeconds;
                    // For example, 2,048,000 new bytes over 2 s gives 1,024,000 B/s. Polls less
                    // than 0.25 s apart keep the old rate and baseline, so their bytes count
                    // toward the next sample.
                    if (secs > 0.25)
                    {
                        rateIn = (nowIn - lastIn) / secs;
                        rateOut = (nowOut - lastOut) / secs;
                        lastIn = nowIn;
                        lastOut = nowOut;
                        lastSample = now;
                    }
                }
                else
                {
                    lastIn = nowIn;
                    lastOut = nowOut;
                    lastSample = now;
                }
                // The rates are clamped at zero before they are copied out.
                if (rateIn < 0) rateIn = 0;
                if (rateOut < 0) rateOut = 0;
                v.RateIn = rateIn;
                v.RateOut = rateOut;
            }
            return v;
        }

        // ---------------- 中继核心 ----------------

        private static void AcceptLoop()
        {
            while (running)
            {
                TcpClient c;
                try
                {
                    // This call blocks until a client connects. An exception means the listener
                    // was closed or failed, and the thread ends.
                    c = listener.AcceptTcpClient();
                }
                catch
                {
                    return;  // Stop 已关监听
                }
                // The count and the list entry change together under gate, so Stop's copy sees
                // both or neither.
                lock (gate)
                {
                    Interlocked.Increment(ref conns);
                    clients.Add(c);
                }
                // NoDelay turns off Nagle coalescing, so small packets are forwarded without
                // delay.
                try { c.NoDelay = true; } catch { }
                // Each connection gets its own background thread that captures this client.
                Thread th = new Thread(delegate() { Serve(c); });
                th.IsBackground = true;
                th.Name = "mc-traffic-conn";
                th.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            TcpClient up = null;
            try
            {
                up = new TcpClient();
                up.NoDelay = true;
                // If the upstream refuses, the finally block closes the client socket.
                up.Connect(IPAddress.Loopback, upstreamPort);   // 失败 → MC 未开 → 干净关会话
                NetworkStream cs = client.GetStream();
                NetworkStream us = up.GetStream();
                // This thread carries MC-to-client traffic while the current thread carries
                // client-to-MC traffic.
                Thread pump = new Thread(delegate() { Pump(us, cs, false); });
                pump.IsBackground = true;
                pump.Name = "mc-traffic-up";
                pump.Start();
                Pump(cs, us, true);
                // When the inbound pump ends it has closed both streams, so the other pump should
                // finish. The wait is capped at 500 ms.
                try { pump.Join(500); } catch { }
            }
            catch
            {
                // 连接阶段失败（上游没起来等）：干净关会话
            }
            finally
            {
                try { client.Close(); } catch { }
                if (up != null)
                {
                    try { up.Close(); } catch { }
                }
                // Only a session still in the list is uncounted here, matching the Increment in
                // AcceptLoop; Stop already uncounted the ones it dropped, before any new Start.
                lock (gate)
                {
                    if (clients.Remove(client)) Interlocked.Decrement(ref conns);
                }
            }
        }

        // 方向泵：inbound=true 是 接入方→MC（计 inBytes）；inbound=false 是 MC→接入方（计 outBytes）
        private static void Pump(NetworkStream from, NetworkStream to, bool inbound)
        {
            byte[] buf = new byte[16384];
            try
            {
                // The running flag is checked only between reads, so a blocked Read ends only when
                // a socket closes.
                while (running)
                {
                    // A result of 0 means the sender closed the connection normally.
                    int n = from.Read(buf, 0, buf.Length);
                    if (n <= 0) break;
                    // Bytes are counted before the write, so data that was read but failed to send
                    // is still counted.
                    if (inbound) Interlocked.Add(ref inBytes, n);
                    else Interlocked.Add(ref outBytes, n);
                    to.Write(buf, 0, n);
                }
            }
            catch
            {
                // 一端断开 → 关掉两端，另一方向的泵也随之结束
            }
            finally
            {
                // Closing both streams makes the opposite pump's Read fail, which ends the pair of
                // pumps together.
                try { from.Close(); } catch { }
                try { to.Close(); } catch { }
            }
        }
    }
}
