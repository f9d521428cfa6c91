using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Threading;
using Lannoto.Common.Core;
using Lannoto.Store.Bus;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Intervals;
using Lannoto.Store.Kernel;
using Xunit;

namespace Store.Tests
{
    public class KernelAndContractsTests
    {
        private sealed class SessionContext : IAbortableSessionContext
        {
            public CancellationTokenSource SessionAbortCancellationSource { get; } = new CancellationTokenSource();
            public CancellationToken AnyCancellation => SessionAbortCancellationSource.Token;
        }

        [Fact]
        public void SerialPrioritySchedulerRunsQueuedTasksOneAtATimeInKeyOrder()
        {
            var order = new List<int>();
            var gate = new ManualResetEventSlim();
            using (var scheduler = new SerialPriorityScheduler<int>(10, new SessionContext()))
            {
                scheduler.CreateTask(0, () => gate.Wait());
                foreach (int key in new[] { 5, 1, 3 })
                {
                    scheduler.CreateTask(key, () => { lock (order) order.Add(key); });
                }
                gate.Set();

                Assert.True(scheduler.CompleteAndWaitForTasks());
                Assert.False(scheduler.CompleteAndWaitForTasks());
            }
            Assert.Equal(new[] { 1, 3, 5 }, order);
        }

        [Fact]
        public void BlockingSortedCollectionEnumeratesASnapshotWhileItemsAreAdded()
        {
            var collection = new BlockingSortedCollection<int, string>(10);
            collection.ForceAdd(1, "a");
            collection.ForceAdd(2, "b");

            var seen = new List<string>();
            foreach (var (key, item) in collection)
            {
                seen.Add(item);
                if (key == 1) collection.ForceAdd(3, "c");
            }

            Assert.Equal(new[] { "a", "b" }, seen);
            Assert.Equal(3, collection.Count);
        }

        [Fact]
        public void EntityIdentifierRoundTripsThroughEscapedProperties()
        {
            var id = new VirtualMachineIdentifier("m;1=x", "c\\2", "cust");
            string encoded = PropertyEncoder.Encode(id);

            Assert.Equal("ClusterId=c\\\\2;CustomerId=cust;EntityType=VirtualMachine;MachineId=m\\;1\\=x", encoded);
            Assert.Equal(id, EntityIdentifier.DecodeFromProperties<VirtualMachineIdentifier>(encoded));
            Assert.NotEqual(id, new VirtualMachineIdentifier("m;1=x", "c\\2", "other"));
        }

        [Fact]
        public void PartitionWithANullDedupSetDecodesTheComponentsAfterIt()
        {
            var partition = new Partition { CustomerId = "cust" };
            partition.AddOrReplaceComponent(Partition.Component.DedupSet, (string)null);

            var decoded = Partition.Decode(partition.Encode());

            Assert.Null(decoded.DedupSet);
            Assert.Equal("cust", decoded.CustomerId);
        }

        [Fact]
        public void IntervalSetEnumerationEndsAtTheLastUInt32()
        {
            var set = new UInt32IntervalSet(new UInt32ClosedInterval(uint.MaxValue - 1, uint.MaxValue));
            var seen = new List<uint>();
            using (var enumerator = set.GetMutableEnumerator())
            {
                while (seen.Count < 3 && enumerator.MoveNext())
                {
                    seen.Add(enumerator.Current);
                }
            }

            Assert.Equal(new[] { uint.MaxValue - 1, uint.MaxValue }, seen);
        }

        [Fact]
        public void ClosedIntervalRoundTripsThroughTheDataContractSerializer()
        {
            var serializer = new DataContractSerializer(typeof(UInt32ClosedInterval));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, new UInt32ClosedInterval(5, 10));
            stream.Position = 0;

            var read = (UInt32ClosedInterval)serializer.ReadObject(stream);

            Assert.Equal(5u, read.Left);
            Assert.Equal(10u, read.Right);
        }

        [Fact]
        public void OffsiteBusCarriesControlMessagesAndConfigStreamsOverOneConnection()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using (var server = listener.AcceptTcpClient())
                using (var a = new OffsiteBus(client.GetStream(), 4, null, () => throw new IOException(), 1024))
                using (var b = new OffsiteBus(server.GetStream(), 4, null, () => throw new IOException(), 1024))
                {
                    a.ControlWriter.Write("hello");
                    a.ControlWriter.Flush();
                    Assert.Equal("hello", b.ControlReader.ReadString());

                    var payload = new byte[5000];
                    new Random(3).NextBytes(payload);
                    new MemoryStream(payload).CopyTo(a.ConfigStream);
                    a.ConfigStream.Flush();
                    a.ConfigStream.SignalEndOfStream();

                    var received = new MemoryStream();
                    b.ConfigStream.CopyTo(received);
                    Assert.Equal(payload, received.ToArray());

                    // The connection ends first, so each pull thread leaves on its own before the
                    // buses are disposed.
                    client.Client.Shutdown(SocketShutdown.Both);
                    // The server's bus may already have closed its end on seeing the client's.
                    try { server.Client.Shutdown(SocketShutdown.Both); } catch (ObjectDisposedException) { }
                    Thread.Sleep(500);
                }
            }
            listener.Stop();
        }
    }
}
