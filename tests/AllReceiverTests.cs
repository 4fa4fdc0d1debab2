using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using getSession;
using Xunit;

namespace getSession.Tests
    {
    // Each test captures on 127.0.0.1 through stubs/rcvall.so and waits for packets it sends itself.
    public class AllReceiverTests : IDisposable
        {
        private AllReceiver receiver = new AllReceiver();

        /// <summary>
        /// xUnit builds a new instance for each test, so each test closes its own receiver.
        /// </summary>
        public void Dispose()
            {
            receiver.CloseSocket();
            }
        private static int SendUdp(string text)
            {
            using(UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback,0)))
                {
                byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
                client.Send(data,data.Length,new IPEndPoint(IPAddress.Loopback,40000));
                return ((IPEndPoint)client.Client.LocalEndPoint).Port;
                }
            }
        // Returns the first packet that matches, or fails after five seconds.
        private PacketReceivedEventArgs WaitFor(Func<PacketReceivedEventArgs,bool> match,Action send)
            {
            TaskCompletionSource<PacketReceivedEventArgs> found = new TaskCompletionSource<PacketReceivedEventArgs>();
            PacketReceivedEventHandler handler = delegate(object sender,PacketReceivedEventArgs e)
                {
                if(match(e))
                    found.TrySetResult(e);
                };
            receiver.PacketReceive += handler;
            send();
            Assert.True(found.Task.Wait(5000),"no matching packet");
            receiver.PacketReceive -= handler;
            return found.Task.Result;
            }
        private void Start(bool keepRunning)
            {
            Assert.True(receiver.CreateSocket("127.0.0.1"));
            receiver.KeepRunning = keepRunning;
            receiver.StartSniff();
            }
        [Fact]
        public void CapturesAndReportsUdpDatagram()
            {
            Start(true);
            int clientPort = 0;
            // clientPort is read each time a packet is matched, not when the lambda is built.
            PacketReceivedEventArgs e = WaitFor(p => p.Protocol == "UDP" && p.DestinationPort == "40000" && p.SourcePort == clientPort.ToString(),
                () => clientPort = SendUdp("hello"));
            Assert.Equal("4",e.IPVersion);
            Assert.Equal("127.0.0.1",e.SourceAddress);
            Assert.Equal("127.0.0.1",e.DestinationAddress);
            Assert.Equal(20u,e.HeaderLength);
            // 33 bytes is the 20-byte IP header, the 8-byte UDP header and the 5 bytes of hello;
            // the message length of 13 leaves out only the IP header.
            Assert.Equal(33u,e.PacketLength);
            Assert.Equal(13u,e.MessageLength);
            // 0x45 is version 4 with a header of five 32-bit words, matching the 20 bytes.
            Assert.Equal(0x45,e.IPHeaderBuffer[0]);
            Assert.EndsWith("hello",e.DumpMessage());
            Assert.Equal("Null",new PacketReceivedEventArgs{MessageBuffer = null}.DumpMessage());
            }
        [Fact]
        public void NamesIcmpAndTcp()
            {
            Start(true);
            // Type 3, code 3 (port unreachable) stand where a port would be: 0x0303.
            WaitFor(p => p.Protocol == "ICMP" && p.SourcePort == "771",() => SendUdp("x"));
            TcpListener listener = new TcpListener(IPAddress.Loopback,0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using(TcpClient client = new TcpClient())
                {
                PacketReceivedEventArgs e = WaitFor(p => p.DestinationPort == port.ToString(),
                    () => client.Connect(IPAddress.Loopback,port));
                Assert.Equal("TCP",e.Protocol);
                }
            listener.Stop();
            }
        [Fact]
        public void StopsOnKeepRunningFalseAndOnCloseSocket()
            {
            int events = 0;
            // Counts every event, including the one WaitFor receives.
            receiver.PacketReceive += delegate{ Interlocked.Increment(ref events); };
            Start(false);
            WaitFor(p => true,() => SendUdp("first"));
            SendUdp("second");
            // The pause gives a still-running capture time to report the second datagram.
            Thread.Sleep(1000);
            Assert.Equal(1,events);
            // Capture is restarted so that CloseSocket is shown to stop a running receiver.
            Start(true);
            receiver.CloseSocket();
            SendUdp("third");
            Thread.Sleep(1000);
            Assert.Equal(1,events);
            }
        }
    }
