/*
 * Buffers a sampled signal and hands it to subscribers at their own lower rates. AddData writes
 * each sample into a ring buffer that holds five seconds of data, then checks every client. Once
 * enough samples have passed since a client's ChunkIndex, PopInfo sends it either the newest
 * sample or the mean and variance of the samples since its last update, and moves its ChunkIndex
 * to the current write position. A client whose callback throws is logged and removed. The clients
 * list also serves as the lock for the buffer state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telvanex.Shared.Logging;

namespace Telvanex.Shared;

public enum ChoppingMode
{
        Average,
        NthElement
}

public class SignalStream<T> where T : struct
    {
        private const double TotalBufferTime = 5; //in s
        private const double MinUpdateFreq = 0.2;

        private readonly int bufferSize;
        private int bufferIndex;
        private readonly List<T> ringBuffer;
        private bool anyElementAdded;
        private readonly List<StreamClient<T>> streamClients;

        public double StreamFreq { get; }

        public SignalStream(double streamfreq)
        {
            StreamFreq = streamfreq;

            // Example: a 100 Hz stream gets ceil(5 × 100) = 500 slots.
            bufferSize = (int)Math.Ceiling(TotalBufferTime * streamfreq);
            ringBuffer = new List<T>(new T[bufferSize]);
            streamClients = new List<StreamClient<T>>();
        }

        public void AddClient(double freq, Action<ChoppedInfo<T>> callback)
        {
            AddClientInternal(freq, callback, ChoppingMode.NthElement);
        }

        /// <summary>
        /// Averaging needs T to be double, because samples are unboxed to double. A callback
        /// reference may be registered only once, and the new client starts counting from the
        /// current write position.
        /// </summary>
        protected void AddClientInternal(double freq, Action<ChoppedInfo<T>> callback, ChoppingMode mode)
        {
            if ((typeof(T) != typeof(double)) && (mode == ChoppingMode.Average))
                throw new ArgumentException($"Averaging with {typeof(T)} is not supported");

            if (freq < MinUpdateFreq)
                throw new ArgumentException("Failed addition of client: the requested update frequency is too small");

            lock (streamClients)
            {
                if (streamClients.Any(x => x.StreamCallback.Equals(callback)))
                    throw new InvalidOperationException("Failed addition of client: there is already a registred client with the same callback function reference");

                var newStreamClient = new StreamClient<T>(freq, callback, mode) { ChunkIndex = bufferIndex };
                streamClients.Add(newStreamClient);
            }
        }

        /// <summary>
        /// Single throws unless exactly one client has this callback.
        /// </summary>
        public void DeleteClient(Action<ChoppedInfo<T>> callback)
        {
            lock (streamClients)
                if (!streamClients.Remove(streamClients.Single(x => x.StreamCallback == callback)))
                    throw new ArgumentException("Failed deletion of client: no client with matching callback function reference found.");
        }

        public void DeleteAllClients()
        {
            lock (streamClients)
                streamClients.Clear();
        }
        public void AddData(T entry)
        {
            List<StreamClient<T>> clients;
            lock (streamClients)
            {
                // With no clients the sample is not buffered at all, so GetLatest stays null until
                // a client exists.
                if (!streamClients.Any())
                    return;
                UpdateBuffer(entry);
                // A copy, so the loop below runs outside the lock while clients are added or
                // deleted.
                clients = streamClients.ToList();
            }

            for (int i = clients.Count - 1; i >= 0; i--)
            {
                int bufferDelta = bufferIndex - clients[i].ChunkIndex;

                // Distance from the client's last update to the write position, wrapped into
                // 0..bufferSize-1. With 500 slots, bufferIndex 3 and ChunkIndex 495 give (−492 +
                // 500) % 500 = 8.
                int samplesSinceLastUpdate = bufferDelta > 0 ? bufferDelta % bufferSize : (bufferDelta + bufferSize) % bufferSize;

                // Samples per update: a 100 Hz stream and a 10 Hz client give ceil(100 / 10) = 10.
                int threshhold = (int)Math.Ceiling(StreamFreq / clients[i].UpdateFreq);
                if (samplesSinceLastUpdate >= threshhold)
                    PopInfo(clients[i]);
            }
        }

        /// <summary>
        /// bufferIndex points at the next slot to write, so the newest sample sits one slot before
        /// it, wrapping to the last slot when bufferIndex is 0.
        /// </summary>
        public T? GetLatest()
        {
            lock (streamClients)
            {
                if (!anyElementAdded)
                    return null;
                else
                    return ringBuffer[bufferIndex == 0 ? ringBuffer.Count - 1 : bufferIndex - 1];
            }
        }

        private void UpdateBuffer(T entry)
        {
            anyElementAdded = true;
            ringBuffer[bufferIndex] = entry;
            bufferIndex = bufferIndex == bufferSize - 1 ? 0 : bufferIndex + 1;
        }

        private void PopInfo(StreamClient<T> client)
        {
            bool mustBeRemoved = false;

            try
            {
                switch (client.ChoppingMode)
                {
                    case ChoppingMode.Average:
                        List<double> chunk = new List<double>();
                        // Walks from the client's last position up to the write position, wrapping
                        // with modulo, so the chunk holds exactly the samples added since the
                        // previous update.
                        for (int j = client.ChunkIndex; j % bufferSize != bufferIndex; j++)
                            chunk.Add((double)(object)ringBuffer[j % bufferSize]);
                        client.StreamCallback(ChunkAveraging(chunk));
                        break;

                    case ChoppingMode.NthElement:
                        int prevIndex = bufferIndex == 0 ? ringBuffer.Count - 1 : bufferIndex - 1;
                        client.StreamCallback(ChunkNth(ringBuffer[prevIndex]));
                        break;
                }
            }
            catch (Exception e)
            {
                LogFactory.GetLogger(typeof(SignalStream<>)).Debug("Error in client callback: " + e.Message);
                mustBeRemoved = true;
            }
            finally
            {
                // A failing client is removed through DeleteClient on the live list. The others
                // restart their count at the current write position.
                if (mustBeRemoved)
                    DeleteClient(client.StreamCallback);
                else
                    client.ChunkIndex = bufferIndex;
            }
        }

        /// <summary>
        /// NthElement sends just the newest sample, with NaN meaning no variance applies.
        /// </summary>
        private ChoppedInfo<T> ChunkNth(T value)
        {
            return new ChoppedInfo<T>(value, double.NaN);
        }

        /// <summary>
        /// Example: a chunk of 1, 2 and 3 gives mean 2 and variance (1 + 0 + 1) / 3 ≈ 0.667.
        /// </summary>
        private ChoppedInfo<T> ChunkAveraging(List<double> chunk)
        {
            var avg = chunk.Average();
            double variance = 0;

            // Population variance (divided by N), with no square root.
            foreach (var point in chunk)
                variance += Math.Pow(point - avg, 2) / chunk.Count;

            return new ChoppedInfo<T>((T)(object)avg, variance);
        }
    }

    /// <summary>
    /// One subscriber: its requested update rate, its callback, its mode and the buffer position of
    /// its last delivery.
    /// </summary>
    public class StreamClient<T> where T : struct
    {
        public readonly Action<ChoppedInfo<T>> StreamCallback;
        public int ChunkIndex { get; internal set; }
        public double UpdateFreq { get; }
        public ChoppingMode ChoppingMode { get; }

        public StreamClient(double updateFreq, Action<ChoppedInfo<T>> action, ChoppingMode choppingMode)
        {
            UpdateFreq = updateFreq;
            StreamCallback = action;
            ChoppingMode = choppingMode;
        }
    }

    /// <summary>
    /// A double stream that offers the averaging mode, which the generic AddClient does not.
    /// </summary>
    public class SignalStreamD : SignalStream<double>
    {
        public SignalStreamD(double streamfreq) : base(streamfreq) { }

        public void AddClient(double freq, Action<ChoppedInfo<double>> callback, ChoppingMode mode)
        {
            AddClientInternal(freq, callback, mode);
        }
    }
