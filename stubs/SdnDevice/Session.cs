// Part of the motor controller stand-in (see Device.cs): one link's login and line handling.
using System;
using System.Collections.Generic;

namespace SdnDevice
{
    public class Session
    {
        const char IAC = (char)255;

        readonly Device device;
        readonly bool telnet;
        readonly Action<string> send;
        /// <summary>Telnet options received, as "verb option", e.g. "252 24" for WONT 24.</summary>
        public readonly List<string> Options = new List<string>();
        string pending = string.Empty;
        string user;
        int state;   // 0 asks the user, 1 the password, 2 logged in

        public Session(Device device, bool telnet, Action<string> send)
        {
            this.device = device;
            this.telnet = telnet;
            this.send = send;
            // IAC DO 24 (terminal type), IAC WILL 3 (suppress go-ahead)
            send(telnet ? "\xFF\xFD\x18\xFF\xFB\x03" + Prompt() : Prompt());
        }

        string Prompt()
        {
            if (state == 1) return "Password:";
            return telnet ? "User:" : "Username:";
        }

        /// <summary>
        /// Takes received text: telnet commands are dropped, CR ends a line.
        /// </summary>
        public void Feed(string text)
        {
            lock (Options)
            {
                pending += text;
                int index;
                while ((index = pending.IndexOf(IAC)) >= 0 && pending.Length >= index + 3)
                {
                    Options.Add(string.Format("{0} {1}", (int)pending[index + 1], (int)pending[index + 2]));
                    pending = pending.Remove(index, 3);
                }
                while ((index = pending.IndexOf('\r')) >= 0 && pending.IndexOf(IAC) < 0)
                {
                    string line = pending.Substring(0, index).Replace("\n", "").Replace("\0", "");
                    pending = pending.Substring(index + 1);
                    if (line.Length > 0) Line(line);
                }
            }
        }

        void Line(string line)
        {
            if (state == 2)
                device.Request(line, send);
            else if (state == 0)
            {
                user = line;
                state = 1;
                send(Prompt());
            }
            else if (user == device.user && line == device.password)
            {
                state = 2;
                send("Welcome " + user + "\r\n");
            }
            else
            {
                state = 0;
                send("Login incorrect\r\n" + Prompt());
            }
        }
    }
}
