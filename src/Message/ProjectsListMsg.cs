using System;

namespace SAPI_Lib.Message
{
    /// <summary>
    ///     Reply of project list
    /// </summary>
    public class ProjectsListMsg : SapiMessage
    {
        /// <summary>
        /// Value-type payload; a new message carries the default ProjectsListStruct until this
        /// field is assigned.
        /// </summary>
        public ProjectsListStruct ProjectsList;

        public ProjectsListMsg() : base(CommandType.ProjectsList)
        {
        }

        public override string ToString()
        {
            // Text comes from ProjectsListStruct's own ToString, so an unassigned list prints
            // whatever its default value formats to.
            return ProjectsList.ToString();
        }
    }


    /// <summary>
    ///     Type of commands codes for registration
    /// </summary>
    public enum CommandType
    {
        Unknown = 0x00,
        /// <summary>
        /// Command (0x100), Reply (0x80) and Empty (0x40) are separate bits, so codes are built by
        /// adding a small index to one or more of them.
        /// </summary>
        Command = 0x100,
        Reply = 0x80,
        Empty = 0x40,         // No data present

        /// <summary>
        /// Equals 0x140; the request codes 0x141 to 0x147 sit just above it, so they are commands
        /// that carry no data.
        /// </summary>
        EmptyCommand = Empty + Command,
        StatusRequest = EmptyCommand + 0x01,
        // Request the sapi status
        ScriptFileRequest = EmptyCommand + 0x02,
        // Request the current script file name
        Shutdown = EmptyCommand + 0x03,
        // Request shutdown
        StopProduction = EmptyCommand + 0x05,    // Stop production and return to ProductionStopped state
        ModelRequest = EmptyCommand + 0x06,
        // Request the name of the projects and the models belonging to the project
        ProjectRequest = EmptyCommand + 0x07,
        // Request a list of the projects

        ScriptFile = Command + 0x01,
        // Download a PCT to the SAPI
        ScriptFileName = Command + 0x02,
        // Send the file name of the PCT that needs to be downloaded
        Start = Command + 0x03,
        // Start playlist if script file has been installed
        Stop = Command + 0x04,
        // Stop playlist and goto script file idle state
        Info = Command + 0x05,         // Get the status of the software

        TxParameters = Command + 0x06,    // Set Tx parameters

        StartProduction = Command + 0x07,
        // Start production mode of the epp: using the playlist and accept soft triggers
        SelectProject = Command + 0x08,
        // Select a project and/or model

        //Description replies
        Status = Reply + 0x01,
        // Combined status of the modules
        Data = Reply + 0x02,       // Transmit data to the ETX
        /// <summary>
        /// Reply codes run from 0x81 (Status) to 0x86 (ProjectsList); a new reply must take a free
        /// index below 0x40 to stay clear of EmptyReply.
        /// </summary>
        ScriptFileList = Reply + 0x03,       // List of values
        Error = Reply + 0x04,      // Error from the SAPI PCT compiler       
        Models = Reply + 0x05,   // List of the models of the current project
        ProjectsList = Reply + 0x06,  // List of the projects

        EmptyReply = Reply + Empty,
        /// <summary>
        /// Equals 0xC1, an acknowledgement with no data; ShutdownAck is 0xC2.
        /// </summary>
        ScriptAck = EmptyReply + 0x01,
        ShutdownAck = EmptyReply + 0x02,
    }

    public struct ProjectNameStruct
    {
        public string ProjectName;
    }

    public struct ScriptFileNameStruct
    {
        public string Name;
    }

    public struct ScriptFileStruct
    {
        public string Script;
    }
}
