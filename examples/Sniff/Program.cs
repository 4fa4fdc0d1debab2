using System;
using getSession;

namespace Sniff
    {
    // The library's example: prints one line per packet on ADDRESS until Enter or the end of input.
    public class Program
        {
        public static int Main(string[] args)
            {
            if(args.Length < 1)
                {
                Console.WriteLine("usage: Sniff ADDRESS");
                return 1;
                }
            AllReceiver receiver = new AllReceiver();
            if(!receiver.CreateSocket(args[0]))
                {
                Console.WriteLine("receive-all could not be turned on for " + args[0]);
                return 1;
                }
            // With KeepRunning false only the first packet raises the event, as the tests show.
            receiver.KeepRunning = true;
            // Subscribed before capture starts.
            receiver.PacketReceive += delegate(object sender,PacketReceivedEventArgs e)
                {
                Console.WriteLine("{0} {1}:{2} -> {3}:{4} {5} {6}",e.Protocol,e.SourceAddress,e.SourcePort,
                    e.DestinationAddress,e.DestinationPort,e.PacketLength,e.DumpMessage());
                };
            receiver.StartSniff();
            // ReadLine also returns at end of input, so piped input stops capture too.
            Console.ReadLine();
            receiver.CloseSocket();
            return 0;
            }
        }
    }
