// Stand-in for NI-DAQmx's .NET API (NationalInstruments.DAQmx, NI's vendor SDK, not served by NuGet):
// the single-sample readers and writers, acting on the stand-in's simulated devices.
using System;

namespace NationalInstruments.DAQmx
{
    /// <summary>What the readers and writers share: the task stream they act on.</summary>
    public abstract class StreamClient
    {
        internal readonly DaqStream stream;

        internal StreamClient(DaqStream stream)
        {
            this.stream = stream;
        }
    }

    public class AnalogMultiChannelReader : StreamClient
    {
        public AnalogMultiChannelReader(DaqStream stream)
            : base(stream)
        {
        }

        /// <summary>One sample in volts per AI channel of the task, clipped to each channel's range.</summary>
        public double[] ReadSingleSample()
        {
            var channels = stream.Task.AIChannels.Channels;
            if (channels.Count == 0)
                throw new InvalidOperationException("The task holds no AI channel.");
            var data = new double[channels.Count];
            for (var i = 0; i < data.Length; i++)
            {
                var volts = channels[i].Device.ReadAnalog(channels[i].Index);
                data[i] = Math.Max(channels[i].Minimum, Math.Min(channels[i].Maximum, volts));
            }
            return data;
        }
    }

    public class AnalogSingleChannelWriter : StreamClient
    {
        public AnalogSingleChannelWriter(DaqStream stream)
            : base(stream)
        {
        }

        /// <summary>Drives the task's AO channel; a value outside the channel's range is refused.</summary>
        public void WriteSingleSample(bool autoStart, double data)
        {
            var channel = stream.Writable(autoStart, stream.Task.AOChannels.Channels);
            if (data < channel.Minimum || data > channel.Maximum)
                throw new ArgumentOutOfRangeException("data", data, "Requested value is not within the channel's range " + channel.Minimum + " to " + channel.Maximum + " V.");
            channel.Device.WriteAnalog(channel.Index, data);
        }
    }

    public class DigitalSingleChannelWriter : StreamClient
    {
        public DigitalSingleChannelWriter(DaqStream stream)
            : base(stream)
        {
        }

        /// <summary>Sets the lines of the task's DO port to the bits of data (extra bits are dropped).</summary>
        public void WriteSingleSamplePort(bool autoStart, int data)
        {
            var channel = stream.Writable(autoStart, stream.Task.DOChannels.Channels);
            channel.Device.WritePort(channel.Index, data);
        }
    }
}
