/*
 * Runs one session against a SAPI. It connects, waits up to 5 seconds for Connected or
 * Disconnected, sends a fixed series of commands and then waits up to 10 seconds for the
 * disconnect that follows Shutdown. The three event handlers feed two ManualResetEventSlim objects
 * that Main waits on. The exit code is 0 when the session ends in a disconnect and 1 otherwise.
 */
using System;
using System.Net;
using System.Threading;
using SAPI_Lib.Message;
using SAPI_Lib.Network;

namespace SapiExample
{
    /// <summary>
    /// Connects a SapiClient to a SAPI at the address and port given as arguments (127.0.0.1 and
    /// 5000 when none), prints each reply and sends one round of commands, ending with Shutdown.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            // A bad address or a port that is not a number throws here, so the program ends with
            // an unhandled exception rather than a return code.
            var ip = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
            int port = args.Length > 1 ? int.Parse(args[1]) : 5000;
            var connected = new ManualResetEventSlim();
            var disconnected = new ManualResetEventSlim();

            using var client = new SapiClient();
            client.Connected += (s, e) => connected.Set();
            client.Disconnected += (s, e) => disconnected.Set();
            // Prints the decoded object when there is one and the raw JSON otherwise. For example,
            // a ShutdownAck has a null MsgObject, so its JSON text is printed.
            client.Received += (s, e) => Console.WriteLine($"{e.MsgType}: {e.MsgObject?.ToString() ?? e.JsonString}");

            client.Connect(ip, port);
            // WaitAny returns 0 for connected, 1 for disconnected and WaitHandle.WaitTimeout after
            // 5000 ms, so any result but 0 is a failed connect. The handlers are attached before
            // Connect so that an early event is not missed.
            if (WaitHandle.WaitAny(new[] { connected.WaitHandle, disconnected.WaitHandle }, 5000) != 0)
            {
                Console.WriteLine($"Could not connect to {ip}:{port}");
                return 1;
            }

            client.SendCommand(CommandType.StatusRequest);
            client.SendCommand(new ProjectNameMsg("Example"));
            client.SendCommand(new ScriptFileNameMsg("example.pct"));
            client.SendCommand(new ScriptFileMsg("example script"));
            client.SendCommand(new TxParametersMsg(10.5, 1.5));
            client.SendCommand(new StartMsg());
            client.SendCommand(CommandType.ModelRequest);
            client.SendCommand(CommandType.ProjectRequest);
            client.SendCommand(CommandType.Shutdown);

            if (!disconnected.Wait(10000))
            {
                Console.WriteLine("No disconnect within 10 seconds");
                return 1;
            }
            Console.WriteLine("Disconnected");
            return 0;
        }
    }
}
