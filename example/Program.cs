// Example host: does the control program's part. It configures the components and the driver,
// prints every callback, and turns each line typed into a call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using WelmeLin;
using WelmeLin.Components;

class Program
{
    /// <summary>
    /// The first five arguments are fixed, and every argument after them describes one component.
    /// </summary>
    const string USAGE = "usage: <telnet|serial> <address> <user> <password> <pollMinutes> <component>...  (target:<node> or group:<node>:<group>)";
    const string HELP = "commands: connect, disconnect, init 0|1, poll 0|1, pollnow, debug 0|1, quit,\n"
        + "  <n> ping|info|pos|up|down|stop|next|prev|refresh|reinit|getinit, <n> to <pct>, <n> rup|rdown <pulses>, <n> ip <num>";
    /// <summary>
    /// These commands must be followed by exactly one number that fits in a ushort. Every other
    /// command must stand alone.
    /// </summary>
    static readonly string[] WITH_VALUE = { "init", "poll", "debug", "to", "rup", "rdown", "ip" };

    /// <summary>
    /// This is the stream of the serial line that is open now, set by SerialLine. It is null while
    /// no line is open, and Write then drops its text.
    /// </summary>
    static NetworkStream line;

    static void Main(string[] args)
    {
        // Six arguments is the minimum: mode, address, user, password, poll minutes and at least
        // one component.
        if (args.Length < 6 || (args[0] != "telnet" && args[0] != "serial"))
        {
            Console.WriteLine(USAGE);
            return;
        }
        bool serial = args[0] == "serial";

        // Components first: the driver attaches only those already registered.
        List<EndpointComponent> components = new List<EndpointComponent>();
        foreach (string spec in args.Skip(5))
        {
            string[] part = spec.Split(':');
            EndpointComponent component = new EndpointComponent();
            // name is a new local on each pass, so each pair of callbacks prints its own number;
            // the second spec prints "component 2".
            string name = "component " + (components.Count + 1);
            component.OnInitializeChange = x => Console.WriteLine("{0} OnInitializeChange {1}", name, x);
            component.OnPositionChange = x => Console.WriteLine("{0} OnPositionChange {1}", name, x);
            // For "group:3:7" the split gives ["group","3","7"], which is passed as 1, "3", "7".
            // For "target:5" it is passed as 0, "5" and an empty string.
            component.Configure(1, (ushort)(part[0] == "group" ? 1 : 0), part[1], (part.Length > 2) ? part[2] : string.Empty);
            components.Add(component);
        }

        DradeTraSIFI driver = new DradeTraSIFI();
        driver.ClientSocketStatus = x => Console.WriteLine("ClientSocketStatus {0}", x);
        driver.OnCommunicatingChange = x => Console.WriteLine("OnCommunicatingChange {0}", x);
        driver.OnInitializeChange = x => Console.WriteLine("OnInitializeChange {0}", x);
        driver.OnError = x => Console.WriteLine("OnError {0}", x);
        driver.SendDebug = x => Console.WriteLine("SendDebug {0}", x);
        // ushort.Parse throws on poll minutes that are not a number or are above 65535.
        driver.Configure((ushort)(serial ? 1 : 0), 1, args[1], args[2], args[3], ushort.Parse(args[4]));
        if (serial)
        {
            driver.OnRS232Transmit = x => Write(x.ToString());
            // In serial mode the address is read as host:port. The thread is a background thread,
            // so it does not keep the process alive after quit.
            new Thread(() => SerialLine(driver, args[1])) { IsBackground = true }.Start();
        }
        driver.Connect();

        // Commands that take no number are still called with value, which stays 0.
        Dictionary<string, Action<ushort>> driverCommands = new Dictionary<string, Action<ushort>>
        {
            ["connect"] = x => driver.Connect(),
            ["disconnect"] = x => driver.Disconnect(),
            ["init"] = x => driver.Initialize(x),
            ["poll"] = x => driver.EnablePoll(x),
            ["pollnow"] = x => driver.Poll(),
            ["debug"] = x => driver.EnableDebug(x),
        };
        Dictionary<string, Action<EndpointComponent, ushort>> componentCommands = new Dictionary<string, Action<EndpointComponent, ushort>>
        {
            ["ping"] = (c, x) => c.StatusPing(),
            ["info"] = (c, x) => c.StatusInfo(),
            ["pos"] = (c, x) => c.StatusPosition(),
            ["up"] = (c, x) => c.MoveUp(),
            ["down"] = (c, x) => c.MoveDown(),
            ["stop"] = (c, x) => c.MoveStop(),
            ["next"] = (c, x) => c.MoveIPNext(),
            ["prev"] = (c, x) => c.MoveIPPrev(),
            ["refresh"] = (c, x) => c.Refresh(),
            ["reinit"] = (c, x) => c.Reinitialize(),
            ["getinit"] = (c, x) => c.GetInitialized(),
            ["to"] = (c, x) => c.MoveTo(x),
            ["rup"] = (c, x) => c.MoveRelativeUp(x),
            ["rdown"] = (c, x) => c.MoveRelativeDown(x),
            ["ip"] = (c, x) => c.MoveIP(x),
        };

        string input;
        // The loop ends at end of input or at "quit", with surrounding spaces allowed.
        while ((input = Console.ReadLine()) != null && input.Trim() != "quit")
        {
            string[] words = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int n = 0;
            // Only a leading number from 1 to the component count picks a component. With two
            // components, "3 up" keeps "3" as the command word, which fails the check below and
            // prints the help.
            bool isComponent = words.Length > 0 && int.TryParse(words[0], out n) && n >= 1 && n <= components.Count;
            string[] command = isComponent ? words.Skip(1).ToArray() : words;
            ushort value = 0;
            // "2 to 50" gives command ["to","50"] and value 50. "2 to 70000" fails TryParse, and
            // "poll" alone lacks its number, so both print the help.
            bool valid = command.Length > 0 && command.Length == (WITH_VALUE.Contains(command[0]) ? 2 : 1)
                && (command.Length == 1 || ushort.TryParse(command[1], out value));
            // A component command without a number, or a driver command after one, finds no entry
            // and prints the help.
            if (valid && isComponent && componentCommands.ContainsKey(command[0]))
                componentCommands[command[0]](components[n - 1], value);
            else if (valid && !isComponent && driverCommands.ContainsKey(command[0]))
                driverCommands[command[0]](value);
            else
                Console.WriteLine(HELP);
        }
        driver.Disconnect();
    }

    /// <summary>
    /// The serial cable, played by a TCP line at host:port as a serial-to-network adapter would:
    /// each chunk read goes to the driver, and a dropped line is opened again.
    /// </summary>
    static void SerialLine(DradeTraSIFI driver, string address)
    {
        string[] hostPort = address.Split(':');
        while (true)
        {
            try
            {
                using (TcpClient client = new TcpClient(hostPort[0], int.Parse(hostPort[1])))
                {
                    // The stream is published for Write, so data the driver transmits goes to this
                    // connection.
                    line = client.GetStream();
                    byte[] buffer = new byte[1024];
                    int count;
                    // Read returns 0 when the peer closes, which ends the loop. A chunk may hold
                    // part of a reply, or several replies.
                    while ((count = line.Read(buffer, 0, buffer.Length)) > 0)
                        driver.RS232Response(Encoding.Latin1.GetString(buffer, 0, count));
                }
            }
            catch (Exception)
            {
            }
            // Connect failures and read errors both land here, and the line is opened again after
            // a one-second pause.
            line = null;
            Thread.Sleep(1000);
        }
    }

    static void Write(string text)
    {
        try
        {
            // Latin-1 turns each char into one byte, matching how SerialLine decodes.
            byte[] data = Encoding.Latin1.GetBytes(text);
            // While line is null or closed this throws, and the catch drops the text.
            line.Write(data, 0, data.Length);
        }
        catch (Exception)
        {
        }
    }
}
