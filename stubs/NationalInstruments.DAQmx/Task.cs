// Stand-in for NI-DAQmx's .NET API (NationalInstruments.DAQmx, NI's vendor SDK, not served by NuGet):
// a task with its AI, AO and DO channels and its stream, on the stand-in's simulated devices.
using System;
using System.Collections.Generic;

namespace NationalInstruments.DAQmx
{
    public class Task : IDisposable
    {
        public Task()
        {
            AIChannels = new AIChannelCollection();
            AOChannels = new AOChannelCollection();
            DOChannels = new DOChannelCollection();
            Stream = new DaqStream(this);
        }

        public AIChannelCollection AIChannels { get; private set; }

        public AOChannelCollection AOChannels { get; private set; }

        public DOChannelCollection DOChannels { get; private set; }

        public DaqStream Stream { get; private set; }

        /// <summary>Releases the task; the simulated devices reserve nothing for it.</summary>
        public void Dispose()
        {
        }
    }

    public class DaqStream
    {
        internal DaqStream(Task task)
        {
            Task = task;
        }

        internal Task Task { get; private set; }

        /// <summary>The task's only channel of a kind, as a single-channel writer needs.</summary>
        internal T Writable<T>(bool autoStart, List<T> channels)
        {
            CheckRunnable(autoStart);
            if (channels.Count != 1)
                throw new InvalidOperationException("The task must hold exactly one " + typeof(T).Name + ", it holds " + channels.Count + ".");
            return channels[0];
        }

        internal void CheckRunnable(bool autoStart)
        {
            if (!autoStart)
                throw new InvalidOperationException("The task is not running and autoStart is false.");
        }
    }

    /// <summary>A physical channel "DeviceID/kindN" resolved to its device and index.</summary>
    public abstract class Channel
    {
        internal Channel()
        {
        }

        internal Channel(string physicalChannel, PhysicalChannelTypes type, string kind)
        {
            var slash = physicalChannel.LastIndexOf('/');
            if (slash < 0)
                throw new ArgumentException("Physical channel name is invalid: " + physicalChannel, "physicalChannel");
            Device = DaqSystem.Local.LoadDevice(physicalChannel.Substring(0, slash));
            if (!Array.Exists(Device.GetPhysicalChannels(type, PhysicalChannelAccess.External),
                    c => string.Equals(c, physicalChannel, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("Physical channel does not exist on " + Device.DeviceID + ": " + physicalChannel, "physicalChannel");
            Index = int.Parse(physicalChannel.Substring(slash + 1 + kind.Length));
        }

        internal Device Device { get; private set; }

        internal int Index { get; private set; }
    }

    /// <summary>An analog channel with the voltage range its task gave it.</summary>
    public abstract class AnalogChannel : Channel
    {
        internal AnalogChannel(string physicalChannel, PhysicalChannelTypes type, string kind, double minimum, double maximum)
            : base(physicalChannel, type, kind)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        internal double Minimum { get; private set; }

        internal double Maximum { get; private set; }
    }

    public class AIChannel : AnalogChannel
    {
        internal AIChannel(string physicalChannel, double minimum, double maximum)
            : base(physicalChannel, PhysicalChannelTypes.AI, "ai", minimum, maximum)
        {
        }
    }

    public class AOChannel : AnalogChannel
    {
        internal AOChannel(string physicalChannel, double minimum, double maximum)
            : base(physicalChannel, PhysicalChannelTypes.AO, "ao", minimum, maximum)
        {
        }
    }

    public class DOChannel : Channel
    {
        private readonly List<DOChannel> all;
        private DOOutputDriveType outputDriveType;

        internal DOChannel(string lines)
            : base(lines, PhysicalChannelTypes.DOPort, "port")
        {
        }

        /// <summary>The collection's All: a setting made on it goes to every channel.</summary>
        internal DOChannel(List<DOChannel> all)
        {
            this.all = all;
        }

        public DOOutputDriveType OutputDriveType
        {
            set
            {
                if (all == null)
                    outputDriveType = value;
                else
                    foreach (var channel in all)
                        channel.outputDriveType = value;
            }
        }
    }

    /// <summary>What the channel collections share: the task's channels of one kind.</summary>
    public abstract class ChannelCollection<T>
    {
        internal readonly List<T> Channels = new List<T>();

        internal T Add(T channel)
        {
            Channels.Add(channel);
            return channel;
        }
    }

    public class AIChannelCollection : ChannelCollection<AIChannel>
    {
        internal AIChannelCollection()
        {
        }

        /// <summary>Terminal configuration and units are taken as given: the monitors are single-ended voltages.</summary>
        public AIChannel CreateVoltageChannel(string physicalChannelName, string nameToAssignChannel, AITerminalConfiguration terminalConfiguration,
            double minimumValue, double maximumValue, AIVoltageUnits units)
        {
            return Add(new AIChannel(physicalChannelName, minimumValue, maximumValue));
        }
    }

    public class AOChannelCollection : ChannelCollection<AOChannel>
    {
        internal AOChannelCollection()
        {
        }

        public AOChannel CreateVoltageChannel(string physicalChannelName, string nameToAssignChannel,
            double minimumValue, double maximumValue, AOVoltageUnits units)
        {
            return Add(new AOChannel(physicalChannelName, minimumValue, maximumValue));
        }
    }

    public class DOChannelCollection : ChannelCollection<DOChannel>
    {
        internal DOChannelCollection()
        {
            All = new DOChannel(Channels);
        }

        public DOChannel All { get; private set; }

        /// <summary>Takes a whole port ("Dev1/port1") as one channel for all its lines.</summary>
        public DOChannel CreateChannel(string lines, string nameToAssignChannel, ChannelLineGrouping lineGrouping)
        {
            return Add(new DOChannel(lines));
        }
    }
}
