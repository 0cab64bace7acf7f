// Stand-in for the motor controller that the driver talks to: a device, not had here. It answers
// the "sdn" JSON-RPC requests the driver writes, moves its nodes and reports them, on a telnet
// face and on a raw TCP line that plays the serial cable.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SdnDevice
{
    public class Device
    {
        public const int TELNET_PORT = 23;
        public const int SERIAL_PORT = 2323;
        const int NODE_UNKNOWN = -33001, COMMAND_FAILED = -33000, NO_METHOD = -32601, BAD_PARAMS = -32602, PARSE_ERROR = -32700;
        static readonly int[] IP_TABLE = { 0, 25, 50, 75 };   // ip 1 to 3

        class Motion
        {
            public int target;
            public JToken seq;
            public Action<string> send;
        }

        public readonly string user, password;
        /// <summary>Device position of each node: 0 up limit, 100 down limit.</summary>
        public readonly Dictionary<string, int> positions = new Dictionary<string, int>();
        readonly Dictionary<string, List<string>> groups;
        readonly Dictionary<string, Motion> motions = new Dictionary<string, Motion>();
        readonly List<TcpListener> listeners = new List<TcpListener>();
        readonly List<TcpClient> clients = new List<TcpClient>();
        public readonly List<Session> sessions = new List<Session>();
        readonly Timer ticker;

        public Device(string user, string password, IEnumerable<string> nodes, Dictionary<string, List<string>> groups)
        {
            this.user = user;
            this.password = password;
            foreach (string node in nodes) positions[node] = 0;
            this.groups = groups;
            ticker = new Timer(x => Tick(), null, 100, 100);
        }

        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: <user> <password> <node>... [<group>=<node>,<node>...]");
                return;
            }
            Device device = new Device(args[0], args[1], args.Skip(2).Where(x => !x.Contains('=')),
                args.Skip(2).Where(x => x.Contains('=')).ToDictionary(x => x.Split('=')[0], x => x.Split('=')[1].Split(',').ToList()));
            device.Listen(TELNET_PORT, true);
            device.Listen(SERIAL_PORT, false);
            Console.WriteLine("Listening on 127.0.0.1 port {0} (telnet) and {1} (serial line)", TELNET_PORT, SERIAL_PORT);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// A new link: send gets each message the device writes, Feed takes what it receives.
        /// </summary>
        public Session Open(bool telnet, Action<string> send)
        {
            Session session = new Session(this, telnet, text =>
            {
                Console.WriteLine("-> " + text.TrimEnd());
                send(text);
            });
            lock (sessions) sessions.Add(session);
            return session;
        }

        public void Listen(int port, bool telnet)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            lock (listeners) listeners.Add(listener);
            Task.Run(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    client.NoDelay = true;
                    lock (listeners) clients.Add(client);
                    Serve(client, telnet);
                }
            });
        }

        /// <summary>
        /// Closes the listeners and every link.
        /// </summary>
        public void Stop()
        {
            lock (listeners)
            {
                foreach (TcpListener listener in listeners) listener.Stop();
                foreach (TcpClient client in clients) client.Close();
                listeners.Clear();
                clients.Clear();
            }
        }

        void Serve(TcpClient client, bool telnet)
        {
            NetworkStream stream = client.GetStream();
            Session session = Open(telnet, text =>
            {
                byte[] data = Encoding.Latin1.GetBytes(text);
                try { lock (stream) stream.Write(data, 0, data.Length); }
                catch (Exception) { }
            });
            Task.Run(() =>
            {
                byte[] buffer = new byte[1024];
                int count;
                try
                {
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                        session.Feed(Encoding.Latin1.GetString(buffer, 0, count));
                }
                catch (Exception) { }
                client.Close();
            });
        }

        /// <summary>
        /// Answers one request line; send writes a message to the link it came on.
        /// </summary>
        public void Request(string line, Action<string> send)
        {
            Console.WriteLine("<- " + line);
            JObject request;
            try { request = JObject.Parse(line); }
            catch (JsonException) { send(Message(new JObject { ["id"] = null, ["error"] = PARSE_ERROR })); return; }

            JToken id = request["id"];
            lock (positions)
            {
                object result;
                try { result = Answer((string)request["method"], request["params"] as JArray, send); }
                catch (Exception) { result = BAD_PARAMS; }   // a value of the wrong type
                JObject reply = new JObject { ["id"] = id };
                if (result is int) reply["error"] = (int)result;
                else reply["result"] = (JToken)result;
                send(Message(reply));
            }
        }

        /// <summary>
        /// The result of a request, or its error code as an int.
        /// </summary>
        object Answer(string method, JArray @params, Action<string> send)
        {
            if (@params == null || @params.Count == 0 || !(@params[0] is JObject))
                return BAD_PARAMS;
            JObject destination = (JObject)@params[0];
            string target = (string)destination["targetID"];
            string group = (string)destination["groupID"];
            List<string> nodes;
            if (target == "*") nodes = positions.Keys.ToList();
            else if (target != null && positions.ContainsKey(target)) nodes = new List<string> { target };
            else if (group != null && groups.ContainsKey(group)) nodes = groups[group];
            else if (target == null && group == null) return BAD_PARAMS;
            else return NODE_UNKNOWN;
            string first = nodes[0];
            int position = positions[first];

            Func<int, int?> to;
            switch (method)
            {
                case "sdn.status.ping":
                    return (target == "*") ? (JToken)new JArray(nodes) : first;
                case "sdn.status.info":
                    return (JToken)string.Format("Motor {0}, position {1}", first, position);
                case "sdn.status.position":
                    return (JToken)position;
                case "sdn.move.up": to = p => 0; break;
                case "sdn.move.down": to = p => 100; break;
                case "sdn.move.stop": to = p => p; break;
                case "sdn.move.to":
                    int? percent = (int?)Param(@params, "position");
                    if (percent == null || percent > 100 || (string)Param(@params, "type") != "percent") return BAD_PARAMS;
                    to = p => percent;
                    break;
                case "sdn.move.relative":
                    int? pulses = (int?)Param(@params, "value");
                    string direction = (string)Param(@params, "direction");
                    if (pulses == null || (string)Param(@params, "type") != "pulses" || (direction != "up" && direction != "down")) return BAD_PARAMS;
                    int change = (direction == "up") ? -pulses.Value / 10 : pulses.Value / 10;
                    to = p => Math.Clamp(p + change, 0, 100);
                    break;
                case "sdn.move.ip":
                    int? num = (int?)Param(@params, "num");
                    if (num == null) return BAD_PARAMS;
                    if (num < 1 || num >= IP_TABLE.Length) return COMMAND_FAILED;
                    to = p => IP_TABLE[num.Value];
                    break;
                case "sdn.move.ip.next":
                    to = p => IP_TABLE.Skip(1).Where(x => x > p).Cast<int?>().FirstOrDefault();
                    break;
                case "sdn.move.ip.prev":
                    to = p => IP_TABLE.Skip(1).Where(x => x < p).Cast<int?>().LastOrDefault();
                    break;
                default:
                    return NO_METHOD;
            }
            if (to(position) == null) return COMMAND_FAILED;

            // Only the first node reports the move, and only when the request carried a seq.
            JToken seq = Param(@params, "seq");
            foreach (string node in nodes)
                motions[node] = new Motion { target = to(positions[node]) ?? positions[node], seq = (node == first) ? seq : null, send = send };
            return (JToken)"ok";
        }

        static JToken Param(JArray @params, string key)
        {
            JObject param = @params.OfType<JObject>().FirstOrDefault(x => x[key] != null);
            return (param != null) ? param[key] : null;
        }

        static string Message(JObject message)
        {
            return message.ToString(Formatting.None) + "\r\n";
        }

        /// <summary>
        /// Every 100 ms each moving node goes 10 % nearer its target.
        /// </summary>
        void Tick()
        {
            lock (positions)
            {
                foreach (string node in motions.Keys.ToList())
                {
                    Motion motion = motions[node];
                    int position = positions[node] + Math.Clamp(motion.target - positions[node], -10, 10);
                    positions[node] = position;
                    bool eot = position == motion.target;
                    if (eot) motions.Remove(node);
                    if (motion.seq != null)
                        motion.send(Message(new JObject { ["method"] = "sdn.move.seq", ["params"] = new JObject { ["seq"] = motion.seq, ["position"] = position, ["eot"] = eot } }));
                }
            }
        }
    }
}
