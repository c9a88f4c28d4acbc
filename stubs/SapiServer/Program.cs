// Stand-in for the SAPI instrument server, for running the library here. It is no instrument:
// it keeps its state in memory and answers each message with one reply built from that message
// and the state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SAPI_Lib.Message;
using Decoder = SAPI_Lib.Message.Decoder;
using Encoder = SAPI_Lib.Message.Encoder;

namespace SapiServer
{
    /// <summary>
    /// Listens on 127.0.0.1 at the port given as the first argument (5000 when none) and serves one
    /// connection after another until a Shutdown arrives.
    /// </summary>
    public class Program
    {
        private readonly Dictionary<string, string> Scripts = new();
        private readonly List<string> Projects = new();
        /// <summary>
        /// The models that the Starts made, by project.
        /// </summary>
        private readonly Dictionary<string, List<ModelsStruct>> Models = new();
        private string ScriptName = "";
        private string LoadedScript = "";
        private string ProjectName = "";
        private int LineNo;
        private int StationNo;
        private double HMCurrent;
        private double LMCurrent;

        public static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 5000);
            listener.Start();
            Console.WriteLine($"SapiServer listening on {listener.LocalEndpoint}");

            var server = new Program();
            bool running = true;
            while (running)
            {
                using var client = listener.AcceptTcpClient();
                try
                {
                    running = server.Serve(client.GetStream());
                }
                catch (IOException e)
                {
                    Console.WriteLine($"Connection lost: {e.Message}");
                }
            }
            listener.Stop();
        }

        /// <summary>
        /// Answers the messages of one connection; false once a Shutdown has been answered.
        /// </summary>
        private bool Serve(NetworkStream stream)
        {
            var decoder = new Decoder();
            byte[] bytes = new byte[1024];
            int count;

            while ((count = stream.Read(bytes, 0, bytes.Length)) > 0)
            {
                decoder.AddBytes(bytes, count);
                while (true)
                {
                    string reply;
                    try
                    {
                        if (!decoder.NextObject())
                            break;
                        reply = Answer(decoder);
                    }
                    catch (JsonException e)
                    {
                        // Text that is no JSON, or doesn't fit its message, is still one message.
                        reply = Error($"Can't read {decoder.CurrentObject}: {e.Message}");
                    }

                    stream.Write(Encoding.UTF8.GetBytes(reply));
                    if (decoder.Type == CommandType.Shutdown)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The reply to the decoder's current message, as encoded text.
        /// </summary>
        private string Answer(Decoder decoder)
        {
            switch (decoder.Type)
            {
                case CommandType.StatusRequest:
                case CommandType.Stop:
                case CommandType.StopProduction:
                    return Encoder.ToJSON(Status());

                case CommandType.ScriptFileRequest:
                    return Encoder.ToJSON(new ScriptFileListMsg { ScriptFileList = new ScriptFileListStruct { Filenames = Scripts.Keys.ToList() } });

                case CommandType.ScriptFileName:
                    ScriptName = decoder.GetAs<ScriptFileNameMsg>().ScriptFileName.Name;
                    return Encoder.EmptyObjectString(CommandType.ScriptAck);

                case CommandType.ScriptFile:
                    string? script = decoder.GetAs<ScriptFileMsg>().ScriptFile.Script;
                    if (script == null)
                    {
                        // Encoder.RemoteProtocolFile asks for a file by its Name.
                        string name = (string?)JObject.Parse(decoder.CurrentObject)["ScriptFile"]?["Name"] ?? "";
                        if (!Scripts.ContainsKey(name))
                            return Error($"No script file named {name}");
                        return Encoder.ToJSON(new ScriptFileMsg(Scripts[name]));
                    }
                    if (script == "")
                        return Error("The script file is empty");
                    Scripts[ScriptName] = script;
                    LoadedScript = ScriptName;
                    return Encoder.EmptyObjectString(CommandType.ScriptAck);

                case CommandType.TxParameters:
                    var parameters = decoder.GetAs<TxParametersMsg>().TxParameters;
                    HMCurrent = parameters.HMCurrent;
                    LMCurrent = parameters.LMCurrent;
                    return Encoder.ToJSON(Status());

                case CommandType.SelectProject:
                    ProjectName = decoder.GetAs<ProjectNameMsg>().SelectProject.ProjectName;
                    if (!Projects.Contains(ProjectName))
                        Projects.Add(ProjectName);
                    return Encoder.ToJSON(ProjectsList());

                case CommandType.ProjectRequest:
                    return Encoder.ToJSON(ProjectsList());

                case CommandType.StartProduction:
                    LineNo = decoder.GetAs<StartProductionMsg>().StartProduction.LineNumber;
                    return Encoder.ToJSON(Status());

                case CommandType.Info:
                    var info = decoder.GetAs<InfoMsg>().Info;
                    ProjectName = info.Project;
                    LineNo = info.lineNo;
                    StationNo = info.stationNo;
                    return Encoder.ToJSON(Status());

                case CommandType.Start:
                    if (LoadedScript == "")
                        return Error("No script file is loaded");
                    StationNo++;
                    var model = new ModelsStruct { LineNumber = LineNo, StationNumber = StationNo };
                    ModelsOfProject().Add(model);
                    return Encoder.ToJSON(new DataMsg { Data = new DataStruct { TxCur = HMCurrent }, Status = Status().Status, Models = new List<ModelsStruct> { model } });

                case CommandType.ModelRequest:
                    return Encoder.ToJSON(new ModelsMsg { Models = ModelsOfProject() });

                case CommandType.Shutdown:
                    return Encoder.EmptyObjectString(CommandType.ShutdownAck);

                default:
                    return Error($"Can't handle {decoder.CurrentObject}");
            }
        }

        private StatusMsg Status()
        {
            return new StatusMsg { Status = new StatusStruct { LoadedScript = LoadedScript, ProjectName = ProjectName, LineNo = LineNo, StationNo = StationNo, SAPIVersion = "SapiServer stand-in" } };
        }

        private ProjectsListMsg ProjectsList()
        {
            return new ProjectsListMsg { ProjectsList = new ProjectsListStruct(ProjectName, Projects.ToList()) };
        }

        private List<ModelsStruct> ModelsOfProject()
        {
            if (!Models.ContainsKey(ProjectName))
                Models[ProjectName] = new List<ModelsStruct>();
            return Models[ProjectName];
        }

        private static string Error(string message)
        {
            return Encoder.ToJSON(new ErrorMsg(message));
        }
    }
}
