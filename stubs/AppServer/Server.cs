// Stand-in for the application server that KNmRprem calls, which can't be had here: it speaks
// net.tcp (.NET Message Framing, binary encoding, SecurityMode.None) on 127.0.0.1 only and hands
// each operation of IAppServerWcf to a Session, one for each connection.
using String = System.String;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using KNmRpremBD.ServiceReference;

namespace AppServer
{
    public static class Server
    {
        const String Ns = "http://kactus";
        const String FaultAction = "http://www.w3.org/2005/08/addressing/soap/fault";

        /// <summary>
        /// All sessions share one database, so one operation runs at a time.
        /// </summary>
        static readonly object Busy = new object();

        /// <summary>
        /// Listens on 127.0.0.1 at port (0 takes a free one), serves in the background and returns
        /// the port it bound. A session that sends nothing for idleSeconds is dropped.
        /// </summary>
        public static int Start(int port, int idleSeconds)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    Task.Run(() => Serve(client, idleSeconds));
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        static void Main(String[] args)
        {
            var port = Start(args.Length > 0 ? int.Parse(args[0]) : 8090, args.Length > 1 ? int.Parse(args[1]) : 600);
            Console.WriteLine("Stand-in application server listening on 127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }

        static void Serve(TcpClient client, int idleSeconds)
        {
            using (client)
            {
                var stream = client.GetStream();
                // An idle session ends as the real server aborts it: the connection is reset, with
                // no end record.
                stream.ReadTimeout = idleSeconds * 1000;
                client.LingerState = new LingerOption(true, 0);
                var encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
                var buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
                var session = new Session();
                try
                {
                    while (true)
                    {
                        switch (stream.ReadByte())
                        {
                            // The mode and encoding values are read and not checked, and every
                            // envelope is decoded as binary session encoding, whereas a WCF
                            // framing listener answers a mode or encoding it doesn't support with
                            // a fault record.
                            case 0x00: // version
                                stream.ReadExactly(new byte[2]);
                                break;
                            case 0x01: // mode
                            case 0x03: // known encoding
                                stream.ReadByte();
                                break;
                            // The via's bytes are read and dropped, so any service name in the
                            // address reaches the same operations, whereas a WCF listener refuses
                            // a via whose endpoint it doesn't host.
                            case 0x02: // via
                                stream.ReadExactly(new byte[ReadSize(stream)]);
                                break;
                            case 0x0C: // preamble end
                                stream.WriteByte(0x0B);
                                break;
                            case 0x06: // sized envelope
                                var request = new byte[ReadSize(stream)];
                                stream.ReadExactly(request);
                                var reply = encoder.WriteMessage(Answer(session, encoder.ReadMessage(new ArraySegment<byte>(request), buffers)), int.MaxValue, buffers);
                                stream.WriteByte(0x06);
                                WriteSize(stream, reply.Count);
                                stream.Write(reply.Array, reply.Offset, reply.Count);
                                break;
                            case 0x07: // end
                                stream.WriteByte(0x07);
                                return;
                            // Any other record type closes the connection with no reply, where a
                            // WCF framing receiver first answers an unexpected record with a fault
                            // record.
                            default:
                                return;
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        static int ReadSize(Stream stream)
        {
            int size = 0;
            for (int shift = 0; ; shift += 7)
            {
                int b = stream.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException();
                size |= (b & 0x7F) << shift;
                if (b < 0x80)
                    return size;
            }
        }

        static void WriteSize(Stream stream, int size)
        {
            for (; size >= 0x80; size >>= 7)
                stream.WriteByte((byte)(size | 0x80));
            stream.WriteByte((byte)size);
        }

        /// <summary>
        /// Reads the operation's parameters from the request's body, runs it on the session and
        /// writes its result and its ref and out parameters; any failure goes back as a fault.
        /// </summary>
        static Message Answer(Session session, Message request)
        {
            var name = request.Headers.Action.Substring(request.Headers.Action.LastIndexOf('/') + 1);
            var method = typeof(IAppServerWcf).GetMethod(name);
            var parameters = method.GetParameters();
            var args = new object[parameters.Length];
            Message reply;
            try
            {
                var body = request.GetReaderAtBodyContents();
                body.ReadStartElement(name, Ns);
                foreach (var parameter in parameters.Where(p => !p.IsOut))
                    args[parameter.Position] = Serializer(parameter.ParameterType, parameter.Name).ReadObject(body);
                if (name != "ProgramLogin" && session.User == null)
                    throw new FaultException("No session is logged in");
                object result;
                lock (Busy)
                    result = method.Invoke(session, args);
                reply = Message.CreateMessage(request.Version, method.GetCustomAttribute<OperationContractAttribute>().ReplyAction, new Body(writer =>
                {
                    writer.WriteStartElement(name + "Response", Ns);
                    if (method.ReturnType != typeof(void))
                        Serializer(method.ReturnType, name + "Result").WriteObject(writer, result);
                    foreach (var parameter in parameters.Where(p => p.ParameterType.IsByRef))
                        Serializer(parameter.ParameterType, parameter.Name).WriteObject(writer, args[parameter.Position]);
                    writer.WriteEndElement();
                }));
            }
            catch (Exception ex)
            {
                var error = (ex as TargetInvocationException)?.InnerException ?? ex;
                reply = Message.CreateMessage(request.Version, FaultCode.CreateSenderFaultCode(null), error.Message, FaultAction);
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        static DataContractSerializer Serializer(Type type, String name)
        {
            return new DataContractSerializer(type.IsByRef ? type.GetElementType() : type, name, Ns, new[] { typeof(object[]) });
        }

        class Body : BodyWriter
        {
            readonly Action<XmlDictionaryWriter> write;

            public Body(Action<XmlDictionaryWriter> write) : base(true)
            {
                this.write = write;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                write(writer);
            }
        }
    }
}
