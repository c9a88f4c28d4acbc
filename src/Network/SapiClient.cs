using SAPI_Lib.Message;
using System;
using System.Net;
using System.Net.Sockets;

using System.Text;


namespace SAPI_Lib.Network
{
    public class CommandTypeException : Exception
    {
        public CommandTypeException(string msg) : base(msg) { }
    }

    /// <summary>
    /// Holds exactly one of Response or Error; the constructor routes an ErrorMsg into Error and
    /// leaves Response null, so callers can test the struct directly in an if.
    /// </summary>
    public struct SapiResponse
    {
        #region Vars

        /// <summary>
        /// Recieved <see cref="SapiMessage"/> or <see cref="ErrorMsg"/> if response not valid
        /// </summary>
        public SapiMessage? Response { get; set; }
        /// <summary>
        /// <see cref="ErrorMsg"/> contains the eror
        /// </summary>
        public ErrorMsg? Error { get; set; }

        #endregion

        #region Ctor

        /// <summary>
        /// Constructor can't be implicit, since changing outcome from respose to error, and vice versa. 
        /// </summary>
        /// 
        /// <param name="response">Response from a command to API</param>
        public SapiResponse(SapiMessage response)
        {
            // An ErrorMsg is still a SapiMessage, so without this check a server error would be
            // reported through Response and the true operator would treat it as success.
            if (response is ErrorMsg)
            {
                Error = response as ErrorMsg;
                Response = null;
                return;
            }
            else
            {
                Error = null;
                Response = response;
            }
        }

        #endregion

        /// <summary>
        /// True if not an erro
        /// </summary>
        public static bool operator true(SapiResponse x) => x.Response != null;
        /// <summary>
        /// False if an error
        /// </summary>
        public static bool operator false(SapiResponse x) => x.Response == null;
    }

    /// <summary>
    /// Payload of the Received and Sent events; MsgObject may be null when decoding failed or the
    /// command carries no attributes, while JsonString keeps the raw text.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        #region Vars
        /// <summary>
        /// Type of command recieved
        /// </summary>
        public CommandType MsgType { get; set; }
        /// <summary>
        /// Command is spesific program version, only very null if <see cref="CommandType"/> is <see cref="CommandType.EmptyCommand"/>
        /// </summary>
        public SapiMessage? MsgObject { get; set; }
        public string? JsonString { get; set; }

        #endregion
        /// <summary>
        /// <inheritdoc cref="MessageEventArgs"/>
        /// </summary>
        /// <param name="msgType"><inheritdoc cref="MsgType"/></param>
        /// <param name="msgObject"><inheritdoc cref="MsgObject"/></param>
        /// <param name="jsonString"><inheritdoc cref="JsonString"/></param>
        public MessageEventArgs(CommandType msgType, SapiMessage? msgObject, string? jsonString = "")
        {
            MsgType = msgType;
            MsgObject = msgObject;
            JsonString = jsonString;

        }

        /// <summary>
        /// Two args are equal when their types match and their message objects are both null or
        /// compare equal; JsonString is not part of the comparison.
        /// </summary>
        public override bool Equals(object? obj)
        {
            var other = obj as MessageEventArgs;

            if (other == null)
                return false;

            if (other.MsgType != MsgType)
                return false;

            if (other.MsgObject == null && MsgObject == null)
                return true;

            if (MsgObject != null && MsgObject.Equals(other.MsgObject))
                return true;

            return false;
        }


    }

    /// <summary>
    /// TCP client that keeps one receive loop running on a single SocketAsyncEventArgs and raises
    /// events for connect, disconnect, receive and send.
    /// </summary>
    public class SapiClient : Client, IDisposable
    {

        #region Vars
        public bool IsConnected => _Socket.Connected;

        /// <summary>
        /// Assigned in the constructor; one instance is reused for connect and every receive, so
        /// only one socket operation may be pending at a time.
        /// </summary>
        private SocketAsyncEventArgs _SocketEventArg = null!;
        /// <summary>
        /// Guards against a second ConnectAsync while the first is still pending on the shared
        /// event args.
        /// </summary>
        private bool _Connecting = false;

        private Socket _Socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        /// <summary>
        /// Passing null selects the decoder's default end tag, which matches the "[EOJO]" suffix
        /// the encoder appends.
        /// </summary>
        private SAPI_Lib.Message.Decoder _Decoder = new SAPI_Lib.Message.Decoder(null);
        /// <summary>
        /// Receive buffer of 1024 bytes; larger messages arrive in several reads and are joined by
        /// the decoder until the end tag appears.
        /// </summary>
        private byte[] _Bytes = new byte[1024];

        private NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        #endregion

        #region Events
        /// <summary>
        /// triggers if successfully connected
        /// </summary>
        public event EventHandler? Connected;

        /// <summary>
        /// triggers if the socket gots disconnected
        /// </summary>
        public event EventHandler? Disconnected;

        /// <summary>
        /// triggers if anything has been recieved
        /// </summary>
        public event MessageEventHandler? Received;

        /// <summary>
        /// triggered when a command is sent
        /// </summary>
        public event MessageEventHandler? Sent;

        #endregion


        /// <summary>
        /// Constructor
        /// </summary>
        public SapiClient()
        {
            _SocketEventArg = new SocketAsyncEventArgs();
            _SocketEventArg.SetBuffer(_Bytes);
            // Lets a disconnect through these args leave the socket reusable rather than forcing
            // it closed.
            _SocketEventArg.DisconnectReuseSocket = true;
            _SocketEventArg.Completed += OnCompleted;
        }

        /// <summary>
        /// Closes down the socket
        /// </summary>
        public void Dispose()
        {
            // Shutdown throws if the socket was never connected, so only a connected socket is
            // shut down before it is closed.
            if (_Socket.Connected)
                _Socket.Shutdown(SocketShutdown.Send);
            _Socket.Close();
        }


        /// <summary>
        /// Connects to the give network.
        /// </summary>
        /// <param name="ip">ip adress to connect to.</param>
        /// <param name="port">port to connect to.</param>
        public void Connect(IPAddress ip, int port)
        {
            // Returns silently while a connect is in progress or already established, so repeated
            // calls neither queue nor restart a connection.
            if (_Connecting)
                return;

            if (_Socket.Connected)
                return;

            _Connecting = true;
            _SocketEventArg.RemoteEndPoint = new IPEndPoint(ip, port);
            // ConnectAsync sends any buffer it is given, so it gets an empty one; OnConnect hands
            // the receive buffer back.
            _SocketEventArg.SetBuffer(_Bytes, 0, 0);

            // ConnectAsync returns false when it finished synchronously; Completed is then not
            // raised, so the handler is called directly to start receiving.
            if (!_Socket.ConnectAsync(_SocketEventArg))
                OnCompleted(this, _SocketEventArg);
        }

        /// <summary>
        /// Disconnect 
        /// </summary>
        public void Disconnect()
        {
            if (_Socket.Connected)
            {
                _Socket.Shutdown(SocketShutdown.Send);
                _Socket.Close();
            }
        }

        #region Private Methods



        /// <summary>
        /// Single completion handler for all operations on the shared args: it dispatches the
        /// finished operation, then re-arms the receive while the socket is connected.
        /// </summary>
        private void OnCompleted(object? sender, SocketAsyncEventArgs args)
        {
            var socket = _Socket;
            switch (args.LastOperation)
            {
                case SocketAsyncOperation.Connect:
                    OnConnect(args);
                    break;

                case SocketAsyncOperation.Receive:
                    OnRecieve(args);
                    break;

                case SocketAsyncOperation.Disconnect:
                    OnDisconnect(args);
                    break;
            }

            // After a failed connect or a disconnect the socket has been replaced, so the receive
            // loop stops here; a socket that Disconnect closed meanwhile throws below and is
            // handled as a disconnect.
            if (_Socket == socket)
            {
                try
                {
                    // ReceiveAsync returning false means data was already available and Completed
                    // will not fire, so it is handled in this loop until a receive goes pending or
                    // the socket is replaced.
                    while (_Socket == socket && !_Socket.ReceiveAsync(args))
                    {
                        // Operation completed synchronously, handle it right away
                        switch (args.LastOperation)
                        {
                            case SocketAsyncOperation.Connect:
                                OnConnect(args);
                                break;

                            case SocketAsyncOperation.Receive:
                                OnRecieve(args);
                                break;

                            case SocketAsyncOperation.Disconnect:
                                OnDisconnect(args);
                                break;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception while re-arming the receive, for example after the socket was
                    // closed, is treated as a disconnect.
                    Log.Error(e);
                    OnDisconnect(args);
                }
            }

        }

        private void OnConnect(SocketAsyncEventArgs args)
        {
            // Cleared on both success and failure so that Connect can be retried.
            _Connecting = false;
            if (args.SocketError == SocketError.Success)
            {
                args.SetBuffer(_Bytes, 0, _Bytes.Length);
                Connected?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                try
                {
                    // A socket whose connect failed is replaced with a new one so the next Connect
                    // starts from a fresh socket.
                    _Socket.Close();
                    _Socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                }
                catch { };

                Disconnected?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Disconnected is raised only for normal close, abort or reset; other socket errors
        /// replace the socket silently.
        /// </summary>
        private void OnDisconnect(SocketAsyncEventArgs args)
        {
            // A new socket is always created, before Disconnected is raised, so IsConnected is
            // false and a later Connect starts with an unconnected socket.
            _Socket = new Socket(SocketType.Stream, ProtocolType.Tcp);

            switch (args.SocketError)
            {
                case SocketError.Success:
                case SocketError.OperationAborted:
                case SocketError.ConnectionReset:
                    Disconnected?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }

        private void OnRecieve(SocketAsyncEventArgs args)
        {
            // Zero bytes with success means the peer closed the connection, so it is handled as a
            // disconnect like any socket error.
            if (args.SocketError == SocketError.Success && args.BytesTransferred > 0)
            {
                if (!args.MemoryBuffer.IsEmpty)
                    _Decoder.AddBytes(args.MemoryBuffer.ToArray(), args.BytesTransferred);

                // One read may complete several messages, so all of them are raised before the
                // next receive starts.
                while (_Decoder.NextObject())
                {
                    Received?.Invoke(this, new MessageEventArgs(_Decoder.Type, _Decoder.TryGet(), _Decoder.CurrentObject));
                }
            }
            else
            {
                OnDisconnect(args);
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Sends commands which only sends strings not any attributes
        /// </summary>
        /// <param name="command"></param>
        /// <exception cref="CommandTypeException"></exception>
        public void SendCommand(CommandType command)
        {
            // Only types whose bits include EmptyCommand are accepted here; the encoder produces
            // an empty body such as {"GetStatus":{}}.
            if (!command.Is(CommandType.EmptyCommand))
                throw new CommandTypeException($"Can't send {command} as the commandType is not an empty command");

            string str = SAPI_Lib.Message.Encoder.EmptyObjectString(command);

            // Send is blocking and runs outside the receive loop; on an unconnected socket it
            // throws before Sent is raised.
            _Socket.Send(Encoding.UTF8.GetBytes(str));

            //invokes the event 
            Sent?.Invoke(this, new MessageEventArgs(command, null, str));
        }

        /// <summary>
        /// Command which have attributes
        /// </summary>
        /// <param name="commandStruct">only accepts SapiCommands as input struct</param>
        /// <exception cref="CommandTypeException"></exception>
        public void SendCommand<T>(T commandStruct) where T : SapiMessage
        {
            // Throws when the type is not a Command or includes Empty, so only commands with data
            // pass.
            if (commandStruct.Type.IsNot(CommandType.Command) || commandStruct.Type.Is(CommandType.Empty))
                throw new CommandTypeException($"Can't send {commandStruct.Type} as it is not a command");

            string str = SAPI_Lib.Message.Encoder.ToJSON<T>(commandStruct);

            _Socket.Send(Encoding.UTF8.GetBytes(str));

            //invokes the event 
            Sent?.Invoke(this, new MessageEventArgs(commandStruct.Type, commandStruct, str));
        }

        /// <summary>
        /// Send with only strings
        /// </summary>
        /// <param name="raw">the string to send</param>
        /// <param name="withEOJO">if the string should be appended with EOJO</param>
        public void SendRaw(string raw, bool withEOJO)
        {
            // No end tag is added unless withEOJO is true, so the receiver keeps buffering until a
            // later message brings one.
            _Socket.Send(Encoding.UTF8.GetBytes(raw + (withEOJO ? "[EOJO]" : "")));
        }
        #endregion
    }
}
