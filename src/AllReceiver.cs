using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace getSession
    {
    // packet received event handler delegate
    public delegate void PacketReceivedEventHandler(object sender,PacketReceivedEventArgs args);
    public class PacketReceivedEventArgs : EventArgs
        {
        //more or less receiveBuffLen is unnesessary
        private static int receiveBuffLen=4096;
        public string sessionID{get{return session;}set{session=value;}}

        /*Controll each contents.*/
        public string Protocol{get{return protocol;}set{protocol=value;}}
        public string DestinationPort{get{return dstPort;}set{dstPort=value;}}
        public string SourcePort{get{return srcPort;}set{srcPort=value;}}
        public string DestinationAddress{get{return dstAddress;}set{dstAddress=value;}}
        public string SourceAddress{get{return srcAddress;}set{srcAddress=value;}}
        public string IPVersion{get{return ipVersion;}set{ipVersion=value;}}
        public uint PacketLength{get{return totalPacketLen;}set{totalPacketLen=value;}}
        public uint MessageLength{get{return messageLen;}set{messageLen=value;}}
        public uint HeaderLength{get{return headerLen;}set{headerLen=value;}}
        public byte[] ReceiveBuffer{get{return rcvBuf;}set{rcvBuf=value;}}
        public byte[] IPHeaderBuffer{get{return ipHeader;}set{ipHeader=value;}}
        public byte[] MessageBuffer{get{return messageBuf;}set{messageBuf=value;}}
        
        private string session;
        private string protocol;
        private string dstPort;
        private string srcPort;
        private string dstAddress;
        private string srcAddress;
        private string ipVersion;
        
        private uint totalPacketLen;
        private uint messageLen;
        private uint headerLen;
    
        private byte[] rcvBuf;
        private byte[] ipHeader;
        private byte[] messageBuf;
        
        // Class Constructor add none is necessary
        public PacketReceivedEventArgs()
            {
            protocol=null;
            dstPort=null;
            srcPort=null;
            dstAddress=null;
            srcAddress=null;
            ipVersion=null;
            totalPacketLen = 0;
            MessageLength = 0;
            headerLen = 0;
            // Each buffer is 4096 bytes, the same size as AllReceiver's receive buffer, so that
            // the copies in Receive fit.
            rcvBuf = new byte[receiveBuffLen];
            ipHeader = new byte[receiveBuffLen];
            messageBuf = new byte[receiveBuffLen];
            }
            
        //ホントにいらない．
        public string DumpMessage()
            {
            if(messageBuf!=null)
                {
                // Only the first messageLen bytes are decoded. This is zero until Receive sets
                // MessageLength.
                return new UTF8Encoding().GetString(messageBuf,0,(int)messageLen);
                }
            return "Null";
            }
        }
    [StructLayout(  LayoutKind.Explicit )]
    unsafe public struct IPHeader
        {
        // Byte 0
        [FieldOffset(0)]
        public byte  VersionAndLength;

        // Byte 1 の 1100 0000 = 192
        // Byte 1 の 0011 1111
        [FieldOffset(1)]
        public byte  TypeOfService;
        
        // Byte 2 ~ Byte 3
        [FieldOffset(2)]
        public ushort TotalLength;

        // Byte 4 ~ Byte 5
        [FieldOffset(4)]
        public ushort ID;
        
        // Byte 6 の 0001 1111 ~ Byte 7
        [FieldOffset(6)]
        public ushort Offset;

        // Byte 8
        [FieldOffset(8)]
        public byte TTL;

        // Byte 9
        [FieldOffset(9)]
        public byte ProtocolType;

        // Byte 10 ~ Byte 11
        [FieldOffset(10)]
        public ushort Checksum;

        // Byte 12 ~ Byte 15
        [FieldOffset(12)]
        public uint SourceAddress;
        
        // Byte 16 ~ Byte 19
        [FieldOffset(16)]
        public uint DestinationAddress;
        }
    // creating RAW Socket class            
    public class AllReceiver
        {
        private Socket  rawSocket;
        //more or less receiveBuffLen is unnesessary
        private static int   rcvBufLen=4096;
        private byte[]  rcvBuf;
        private bool    keepRunning;
        
        public bool KeepRunning{get{return keepRunning;}set{keepRunning=value;}}
        public event PacketReceivedEventHandler PacketReceive;
        
        // Class constructor
        public AllReceiver()
            {
            rcvBuf = new byte[rcvBufLen];
            }
        // Creating Socket Function
        public bool CreateSocket(string ip)
            {
            // creating AF_INET RAW SOCKET
            rawSocket = new Socket(AddressFamily.InterNetwork,SocketType.Raw,ProtocolType.IP);
            rawSocket.Blocking = false;
            // Port 0 is used because raw IP sockets have no ports. The address picks the interface
            // to capture on, and it must be a local IPv4 address.
            rawSocket.Bind(new IPEndPoint(IPAddress.Parse(ip),0));
            return SetSocketOption();
            }
        unsafe private bool SetSocketOption()
            {
            try
                {
                byte[] bufferIn=new byte[]{1,0,0,0};
                byte[] bufferOut=new byte[4];
                // SIO_RCVALL puts the interface into receive-all mode. An input value of 1 turns
                // it on.
                int SIO_RCVALL=unchecked((int)0x98000001);
                rawSocket.IOControl(SIO_RCVALL,bufferIn,bufferOut);
                fixed(byte* p=bufferOut)
                    {
                    // The four output bytes are read as an int, and a result of zero is taken as
                    // success.
                    return (*(int*)p)==0;
                    }
                }
            catch(SocketException e)
                {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                return false;
                }
            }
        public void CloseSocket()
            {
            if(rawSocket!=null)
                {
                // Close alone stops both directions of this connectionless socket and ends the
                // pending receive.
                rawSocket.Close();
                }
            }
        protected virtual void OnPacketReceive(PacketReceivedEventArgs e)
            {
            // EventHandlerにイベント通知
            if(PacketReceive!=null)
                {
                // The handler runs on the socket's callback thread, and the next receive does not
                // start until it returns.
                PacketReceive(this,e);
                }
            }
        private void CallReceive(IAsyncResult ar)
            {
            try
                {
                // EndReceive must be called before the buffer is read. It throws
                // ObjectDisposedException once CloseSocket has closed the socket, and that ends
                // the loop here.
                int nReadBytes = rawSocket.EndReceive(ar);
                Receive(rcvBuf,nReadBytes);
                }
            catch(System.ObjectDisposedException e)
                {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                return;
                }
            catch(SocketException e)
                {
                // A failed receive loses only that packet; capture goes on below.
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                }
            // Each callback starts the next receive, so capture keeps going as a chain of single
            // receives. Setting KeepRunning to false makes the next completion close the socket
            // instead.
            if(keepRunning)
                StartSniff();
            else
                CloseSocket();
            }
            
            // receiving packet
        unsafe private void Receive(byte[] buf ,int len)
            {
            short srcport=0;
            short dstport=0;
            
                //creating struct from received packet.
            PacketReceivedEventArgs ev = new PacketReceivedEventArgs();
            fixed(byte* p = buf)
                {
                IPHeader* ipHeader = (IPHeader*)p;
                Console.WriteLine(ipHeader->VersionAndLength);
                // The low nibble of byte 0 counts 32-bit words, so it is shifted left by 2 to get
                // bytes; e.g. 0x45 gives 5 words, 20 bytes. The range is 20 to 60.
                ev.HeaderLength = (ipHeader->VersionAndLength & 0x0fu) << 2;
                // ヘッダ長が受信サイズに収まらないパケットは扱わない
                if(len < 20 || len > buf.Length || ev.HeaderLength < 20 || ev.HeaderLength > (uint)len)
                    {
                    return;
                    }
                // NOTIFY
                //
                // best if we filtering packet processing ip.ProtocolType
                // easy indentify of the weather Packet sender is server.
                //
                // 1 == ICMP
                // 2 == IGMP
                // 6 == TCP
                // 17 == UDP
                switch(ipHeader->ProtocolType)
                    {
                    case 1:
                        ev.Protocol = "ICMP";
                        break;
                    case 2:
                        ev.Protocol = "IGMP";
                        break;
                    case 6:
                        ev.Protocol = "TCP";
                        break;
                    case 17:
                        ev.Protocol = "UDP";
                        break;
                    default:
                        ev.Protocol = "UNKNOWN";
                        break;
                    }
                // IPヘッダの先頭4ビットはIPのバージョン
                ev.IPVersion = ((ipHeader->VersionAndLength & 0xf0) >> 4).ToString();
                // The address field is read as a raw uint in network byte order, and
                // IPAddress(long) takes that layout as-is, so no byte swap is needed here.
                ev.SourceAddress= new IPAddress(ipHeader->SourceAddress).ToString();
                ev.DestinationAddress= new IPAddress(ipHeader->DestinationAddress).ToString();
                // TCP, UDPの場合
                if(ev.HeaderLength + 4 <= (uint)len)
                    {
                    // Ports are read from the first four bytes after the IP header, which is where
                    // TCP and UDP place them. For ICMP, IGMP and other protocols these bytes are
                    // not ports, but they are still reported as ports.
                    srcport =  *((short*)&p[ev.HeaderLength]); // ソースポート
                    dstport =  *((short*)&p[ev.HeaderLength + 2]); // ディストネーションポート
                    // Raw bytes arrive in network (big-endian) order. NetworkToHostOrder swaps
                    // them back, and the result is read as ushort so that a port is 0 to 65535.
                    ev.SourcePort = ((ushort)IPAddress.NetworkToHostOrder(srcport)).ToString();
                    ev.DestinationPort = ((ushort)IPAddress.NetworkToHostOrder(dstport)).ToString();
                    }
                //全データサイズ
                ev.PacketLength = (uint)len;
                //データ部分のサイズ
                ev.MessageLength = (uint)len - ev.HeaderLength;
                // 受信バッファ全体
                ev.ReceiveBuffer = buf;
                // ヘッダ部分
                Array.Copy(buf,0,ev.IPHeaderBuffer,0,(int)ev.HeaderLength);
                // データ部分（ヘッダを除いたパケットの実データ）
                Array.Copy(buf,(int)ev.HeaderLength,ev.MessageBuffer,0,(int)ev.MessageLength);
                }
            // イベントの呼び出し
            OnPacketReceive(ev);
            }
        //receiving from all device.
        public void StartSniff()
            {
            // Only one receive is ever pending, because the next one starts only from CallReceive
            // after this one completes. This keeps the shared rcvBuf from being written twice at
            // once.
            rawSocket.BeginReceive(rcvBuf,0,rcvBufLen,SocketFlags.None,new AsyncCallback(CallReceive),this);
            }
        }
    }
