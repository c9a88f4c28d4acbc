/*
 * Declares the contract for a network client that connects to an IP endpoint, sends commands as
 * bare codes or SapiMessage objects, and raises events for connection changes and message traffic.
 */
using System;
using System.Net;
using SAPI_Lib.Message;

namespace SAPI_Lib.Network
{
    /// <summary>
    /// Client delegates for event handling
    /// </summary>
    public delegate void MessageEventHandler(object sender, MessageEventArgs args);

    public interface Client : IDisposable
    {
        event EventHandler Connected;
        event EventHandler Disconnected;
        event MessageEventHandler Received;
        event MessageEventHandler Sent;

        void Connect(IPAddress ip, int port);
        bool IsConnected { get;  }
        void Disconnect();
        /// <summary>
        /// Takes only a command code, with no message body.
        /// </summary>
        void SendCommand(CommandType command);

        void SendCommand<T>(T commandStruct) where T : SapiMessage;
    }
}
