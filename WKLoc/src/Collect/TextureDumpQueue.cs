/*
 * Writes texture dumps as PNG files on a single background thread fed by a bounded queue of raw
 * RGBA jobs. Enqueue starts the worker on first use and drops a job when 256 are waiting or
 * shutdown has begun. The worker encodes each job, creates the folder and writes the file, logging
 * any failure. Shutdown closes the queue and waits up to two seconds for the worker.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using UnityEngine;
using WKLoc.Core;

namespace WKLoc.Collect
{
    /// <summary>
    /// Background PNG write queue for texture dumps. Encoding runs on a worker thread so a batch
    /// dump of many large textures cannot hitch the frame. Shutdown() waits briefly for pending writes.
    /// </summary>
    public static class TextureDumpQueue
    {
        private static readonly BlockingCollection<Job> _queue = new BlockingCollection<Job>(Capacity);
        /// <summary>
        /// Serializes Enqueue against Shutdown, so no job is added after CompleteAdding, which
        /// would throw.
        /// </summary>
        private static readonly object _lifecycleGate = new object();

        private const int Capacity = 256;
        private static Thread _worker;
        private static volatile bool _started;
        private static bool _shuttingDown;

        private readonly struct Job
        {
            public readonly byte[] Rgba;
            public readonly int W;
            public readonly int H;
            public readonly string Path;
            public Job(byte[] rgba, int w, int h, string path)
            {
                Rgba = rgba; W = w; H = h; Path = path;
            }
        }

        public static void Enqueue(byte[] rgba, int w, int h, string path)
        {
            lock (_lifecycleGate)
            {
                if (_shuttingDown)
                {
                    Debug.LogWarning("[WKLoc] Dump queue is shutting down, dropping a texture.");
                    return;
                }
                // Called only under the lock, so at most one worker thread is ever created.
                EnsureWorker();
                // Bounded: if the worker ever stalls the game must not leak encode buffers unbounded.
                if (!_queue.TryAdd(new Job(rgba, w, h, path)))
                    Debug.LogWarning("[WKLoc] Dump queue full, dropping a texture.");
            }
        }

        private static void EnsureWorker()
        {
            if (_started) return;
            _started = true;
            _worker = new Thread(WorkerLoop)
            {
                IsBackground = true,
                Name = "WKLoc-DumpWorker",
            };
            _worker.Start();
        }

        private static void WorkerLoop()
        {
            // The loop blocks while the queue is empty and ends once adding is completed and the
            // remaining jobs have drained.
            foreach (Job job in _queue.GetConsumingEnumerable())
            {
                try
                {
                    byte[] png = PngWriter.EncodeRgba32(job.Rgba, job.W, job.H, true);
                    string dir = System.IO.Path.GetDirectoryName(job.Path);
                    // A bare filename has no directory part, so no folder is created for it.
                    if (!string.IsNullOrEmpty(dir))
                        Directory.CreateDirectory(dir);
                    File.WriteAllBytes(job.Path, png);
                }
                catch (Exception e)
                {
                    Debug.LogError("[WKLoc] Dump write " + job.Path + ": " + e.Message);
                }
            }
        }

        /// <summary>Stops accepting dumps and waits briefly for pending writes.</summary>
        public static void Shutdown()
        {
            Thread worker;
            lock (_lifecycleGate)
            {
                if (_shuttingDown)
                    return;
                _shuttingDown = true;
                // With no worker started there is nothing to wait for, but the flag still rejects
                // later Enqueue calls.
                if (!_started)
                    return;
                _queue.CompleteAdding();
                worker = _worker;
            }
            try
            {
                // Waits at most 2000 ms; jobs still pending after that are not awaited, and as a
                // background thread the worker does not keep the process open.
                worker?.Join(2000);
            }
            catch { }
        }
    }
}
