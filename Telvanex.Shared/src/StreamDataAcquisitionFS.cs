/*
 * Keeps the most recent values of a sampled signal in a fixed-size ring buffer and overwrites the
 * oldest once it is full. Add, Count, HasValues and GetLatestValues share one lock, and reads
 * return the values oldest first as a new list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telvanex.Shared;

public class StreamDataAcquisitionFS
{
    private int index;
    private readonly uint size;
    private readonly uint maxIndex;
    /// <summary>
    /// Number of stored values, never more than size.
    /// </summary>
    private uint actualSize;
    private readonly double[] items;
    private readonly object sync;
    public readonly double SamplingRate;

    public StreamDataAcquisitionFS(double samplingRate, uint size)
    {
        this.size = size;
        maxIndex = this.size - 1;
        SamplingRate = samplingRate;
        items = new double[this.size];
        sync = new object { };
    }

    public bool HasValues
    {
        get
        {
            lock (sync)
            {
                return actualSize != 0;
            }
        }
    }

    public int Count
    {
        get
        {
            lock (sync)
            {
                return (int)actualSize;
            }
        }
    }

    public void Add(double value)
    {
        lock (sync)
        {
            // index always points at the newest value, so the pointer moves before the write. The
            // first value lands in slot 1, or in slot 0 when size is 1.
            index = index == maxIndex ? 0 : index + 1;
            items[index] = value;
            actualSize = Math.Min(actualSize + 1, size);
        }
    }

    public double GetLatestValue()
    {
        if (actualSize == 0)
            throw new InvalidOperationException("Buffer is empty");
        return GetLatestValues(1).First();
    }

    public IEnumerable<double> GetLatestValues(int count)
    {
        if (count > size)
            throw new ArgumentOutOfRangeException(nameof(count), "Cannot retrieve more elements than fit into the buffer");

        if (count < 0)
            throw new ArgumentOutOfRangeException(nameof(count), "Cannot retrieve a negative amount of elements");

        lock (sync)
        {
            if (actualSize < count)
            {
                throw new ArgumentOutOfRangeException(nameof(count), "Not enough items in buffer");
            }

            // Example: size 5, index 1 and count 3 give leftBorder −1, which moves to 4, so slots
            // 4, 0 and 1 are returned. A count of 0 gives an empty list.
            var leftBorder = index - count + 1;
            var rightBorder = index;

            if (leftBorder < 0)
            {
                leftBorder += (int)maxIndex + 1;

                var list = new List<double>(count);
                
                for (var i = leftBorder; i < size; i++)
                    list.Add(items[i]);
                for (var i = 0; i <= rightBorder; i++)
                    list.Add(items[i]);

                return list;
            }
            else
                return items.Skip(leftBorder).Take(count).ToList();
        }
    }

    /// <summary>
    /// Returns every stored value, oldest first.
    /// </summary>
    public IEnumerable<double> GetAllValues()
    {
        return GetLatestValues((int)actualSize);
    }
}
