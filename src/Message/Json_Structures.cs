/*
 * Defines the message objects exchanged with SAPI. Each SapiMessage subclass carries its
 * CommandType, which is left out of the JSON, and one or more public fields whose names become the
 * JSON keys. Encoder.ToJSON therefore produces {"FieldName":{...}}, and the Decoder reads that
 * first key back as the type before TryGet picks the class. Equality works field by field through
 * reflection: SapiMessage.Equals walks the public fields and hands each pair to FieldEquals, which
 * compares lists item by item and otherwise defers to the values' own Equals. StatusStruct,
 * DataStruct and ModelsStruct override that Equals to compare their own fields the same way, and
 * several ToString overrides print public fields as "Name: value; " pairs.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace SAPI_Lib.Message
{
    /// <summary>
    /// Flag tests over CommandType, treated as a bit set; both SapiClient.SendCommand overloads and
    /// Decoder.TryGet classify types through these.
    /// </summary>
    public static class CommandTypeExt
    {
        /// <summary>
        /// Compares if a given <see cref="CommandType"/> is wanted <see cref="CommandType"/>
        /// </summary>
        /// <param name="commandType"></param>
        /// <param name="otherType"></param>
        /// <returns></returns>
        public static bool Is(this CommandType commandType, CommandType otherType)
        {
            // True only when every bit of otherType is also set in commandType. For example,
            // otherType bits 0110 against 0111 give 0110 == 0110, which is true; against 0101 they
            // give 0100, which is false. An otherType of 0 matches any value.
            return (commandType & otherType) == otherType;
        }
        public static bool IsNot(this CommandType commandType, CommandType otherType)
        {
            // Plain negation of Is, so it is true as soon as any bit of otherType is missing from
            // commandType.
            return !Is(commandType, otherType);
        }
    }

    /// <summary>
    /// Parent class for all messages sent by API, includes the CommandType of that message
    /// </summary>
    public class SapiMessage
    {
        /// <summary>
        /// Kept out of the JSON so the payload holds only the subclass's named fields. For received
        /// JSON the type comes from Enum.TryParse of the top-level key, so a subclass field name
        /// must match a CommandType name to be recognized.
        /// </summary>
        [JsonIgnore]
        public readonly CommandType Type;

        /// <summary>
        /// Each subclass passes its fixed type here; SapiClient.SendCommand&lt;T&gt; checks this
        /// value, not the JSON, when it decides whether the message may be sent.
        /// </summary>
        public SapiMessage(CommandType type) => Type = type;

        public override bool Equals(object? obj)
        {
            // The pattern check also makes null unequal.
            if (obj is not SapiMessage)
                return false;

            // Requires an exact runtime type match, so the FieldInfo list taken from this type can
            // be read from obj as well; messages of two different subclasses are never equal.
            if (obj.GetType() != this.GetType())
                return false;

            // Type is a public field and is compared as well; two null fields are equal, a null
            // field and a set one are not.
            foreach (var field in GetType().GetFields())
            {
                var obj1 = field.GetValue(this);
                var obj2 = field.GetValue(obj);

                // Stops at the first mismatch. A StatusMsg compares its Status field through
                // StatusStruct.Equals, because object.Equals on the boxed values calls that
                // override.
                if (!FieldEquals(obj1, obj2))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Two lists, such as the models, compare item by item with each item's Equals; any other
        /// values with their Equals.
        /// </summary>
        internal static bool FieldEquals(object? obj1, object? obj2)
        {
            // Both sides must be lists to take the element-wise path; a list against null falls
            // through to object.Equals and is unequal. Two DataMsg with separate Models lists,
            // each holding one ModelsStruct with equal fields, match through ModelsStruct.Equals
            // per item even though the lists are different instances.
            if (obj1 is IList list1 && obj2 is IList list2)
                return list1.Cast<object>().SequenceEqual(list2.Cast<object>());

            // Struct values arrive boxed, so this calls the struct's own Equals(object), such as
            // the field-wise version in DataStruct.
            return object.Equals(obj1, obj2);
        }
    }

    /////////////////////////////////////////////////////////////////////
    /// COMMANDS

    /// <summary>
    /// Script filename struct
    /// </summary>
    public class ScriptFileNameMsg : SapiMessage
    {
        /// <summary>
        /// The field name ScriptFileName is the JSON key, giving {"ScriptFileName":{...}}, and
        /// Decoder.TryGet maps that key back to this class.
        /// </summary>
        public ScriptFileNameStruct ScriptFileName;

        public ScriptFileNameMsg(string name) : base(CommandType.ScriptFileName)
        {
            ScriptFileName.Name = name;
        }
    }



    /// <summary>
    /// Script file struct
    /// </summary>
    public class ScriptFileMsg : SapiMessage
    {
        /// <summary>
        /// Serialized under the key ScriptFile. Encoder.RemoteProtocolFile builds its own JSON
        /// under the same key, holding only a Name property, without using this class.
        /// </summary>
        public ScriptFileStruct ScriptFile;

        public ScriptFileMsg(string script) : base(CommandType.ScriptFile)
        {
            ScriptFile.Script = script;
        }
    }

    /// <summary>
    /// Select project struct
    /// </summary>
    public class ProjectNameMsg : SapiMessage
    {
        /// <summary>
        /// The key here is SelectProject, not the class name, and it matches the CommandType passed
        /// to the base. Decoder.TryGet has no SelectProject case.
        /// </summary>
        public ProjectNameStruct SelectProject;

        public ProjectNameMsg(string name) : base(CommandType.SelectProject)
        {
            SelectProject.ProjectName = name;
        }
    }

    public struct TxParametersStruct
    {
        public double HMCurrent;
        public double LMCurrent;


        public override string ToString()
        {
            // With HMCurrent 2.5 and LMCurrent 0.1 this gives "HMCurrent: 2.5, LMCurrent: 0.1;",
            // with the numbers formatted in the current culture.
            return $"HMCurrent: {HMCurrent}, LMCurrent: {LMCurrent};";
        }
    }

    public class TxParametersMsg : SapiMessage
    {
        public TxParametersStruct TxParameters;

        /// <summary>
        /// Both currents default to 0, so new TxParametersMsg() yields a zeroed payload.
        /// </summary>
        public TxParametersMsg(double HMCurrent = default, double LMCurrent = default) : base(CommandType.TxParameters)
        {
            TxParameters.HMCurrent = HMCurrent;
            TxParameters.LMCurrent = LMCurrent;
        }
        public override string ToString()
        {
            return TxParameters.ToString();
        }
    }

    /// <summary>
    /// Start payload. The optional-parameter constructor lets callers set any subset of fields by
    /// name, such as new StartStruct(measurementTime: 2f).
    /// </summary>
    public struct StartStruct
    {
        public ushort Hour;
        public ushort Minute;
        public ushort Second;
        public float MeasurementTime;
        public bool CalibrationSignal;
        public bool RunWithoutGPS;
        public string ControllerVersion;
        public string TerminalId;

        //cons started
        public StartStruct(ushort hour = default, ushort minute = default, ushort second = default, float measurementTime = default, bool calibrationSignal = default, bool runWithoutGPS = default, string controllerVersion = "", string Id = "")
        {
            Hour = hour;
            Minute = minute;
            Second = second;
            MeasurementTime = measurementTime;
            CalibrationSignal = calibrationSignal;
            RunWithoutGPS = runWithoutGPS;
            ControllerVersion = controllerVersion;
            TerminalId = Id;
        }
        //cons finsished

        public override string ToString()
        {
            string str = "";

            // Reflection lists every public field, so a field added to the struct is printed with
            // no other edit. The order is whatever GetFields returns, which the runtime does not
            // promise to be declaration order, and a null string prints as nothing after the
            // colon.
            foreach (var field in GetType().GetFields())
            {
                str += $"{field.Name}: {field.GetValue(this)}; ";
            }

            return str;
        }


    }

    public class StartMsg : SapiMessage
    {
        public StartStruct Start;


        public StartMsg(StartStruct? start = null) : base(CommandType.Start)
        {
            // A null start falls back to new StartStruct(). For a struct with no parameterless
            // constructor this is the zeroed default, not the optional-parameter constructor, so
            // ControllerVersion and TerminalId stay null instead of empty.
            if (start != null)
                Start = start.Value;
            else
                Start = new StartStruct();
        }


        public override string ToString()
        {
            return Start.ToString();
        }
    }

    /// <summary>
    /// Shared payload of InfoMsg and StopMsg. The JSON key comes from the message field, Info or
    /// Stop, so the same struct travels under either key.
    /// </summary>
    public struct InfoStruct
    {
        /// <summary>
        /// Current project
        /// </summary>
        public string Project;
        /// <summary>
        /// Current line number of the survey
        /// </summary>
        public int lineNo;
        /// <summary>
        /// Current station number on the line
        /// </summary>
        public int stationNo;
        /// <summary>
        /// Current Latitude
        /// </summary>
        public double latitude;
        /// <summary>
        /// Current Longitude
        /// </summary>
        public double longitude;
        /// <summary>
        /// Current heading
        /// </summary>
        public double heading;
        /// <summary>
        /// TU "notes"
        /// </summary>
        public string notes;
        public string TerminalId;

        //needed because of stop
        public InfoStruct() : this(0, 0, 0, 0, 0, null, null, null) { }

        /// <summary>
        /// All arguments are optional, and null strings become string.Empty, so Project, notes and
        /// TerminalId are never null afterwards. The parameterless constructor above forwards here,
        /// so new InfoStruct() also gets empty strings, unlike a zeroed default(InfoStruct).
        /// </summary>
        public InfoStruct(int lineNo = default, int stationNo = default, double latitude = default, double longitude = default, double heading = default, string? project = null, string? notes = null, string? Id = null)
        {
            this.lineNo = lineNo;
            this.stationNo = stationNo;
            this.latitude = latitude;
            this.longitude = longitude;
            this.heading = heading;

            if (project != null)
                Project = project;
            else
                Project = string.Empty;

            if (notes != null)
                this.notes = notes;
            else
                this.notes = string.Empty;

            if (Id != null)
                TerminalId = Id;
            else
                TerminalId = string.Empty;
        }

        //https://codingexplained.com/coding/csharp/getting-a-list-of-all-public-fields-using-reflection-in-csharp
        public override string ToString()
        {
            string str = "";

            // Same reflection dump as StartStruct: lineNo 3 and stationNo 12 appear as "lineNo: 3;
            // stationNo: 12; " among the other fields.
            foreach (var field in GetType().GetFields())
            {
                str += $"{field.Name}: {field.GetValue(this)}; ";
            }

            return str;
        }
    }

    public class InfoMsg : SapiMessage
    {

        /// <summary>
        /// Serialized under the key Info, which Decoder.TryGet maps to this class.
        /// </summary>
        public InfoStruct Info;

        public InfoMsg(InfoStruct info) : base(CommandType.Info)
        {
            Info = info;
        }
        public override string ToString()
        {
            return Info.ToString();
        }
    }

    /// <summary>
    /// A class, not a struct, so list entries are references. A list of these is what FieldEquals
    /// compares item by item for DataMsg and ModelsMsg.
    /// </summary>
    public class ModelsStruct
    {
        public List<double> Resistivity;
        public List<double> Thickness;
        public double DataFit;
        public double DOI;
        public List<double> LocationXYZ;
        public double ProfileCoordinate;
        public int StationNumber;
        public int LineNumber;
        public int ColumnWidth;

        /// <summary>
        /// Leaves every list null; ModelsMsg.ToString prints such a list as [null].
        /// </summary>
        public ModelsStruct() { }

        /// <summary>
        /// Equal when each public field is equal, lists item by item, so models decoded from the
        /// same JSON compare equal.
        /// </summary>
        public override bool Equals(object? obj)
        {
            // The type check also makes null unequal. Resistivity [10, 100] on both sides, with
            // equal scalars, compares equal although the lists are separate objects, while [10,
            // 100] against [100, 10] does not, because order counts.
            return obj is ModelsStruct other && typeof(ModelsStruct).GetFields().All(field => SapiMessage.FieldEquals(field.GetValue(this), field.GetValue(other)));
        }
    }

    public class ModelsMsg : SapiMessage
    {
        /// <summary>
        /// Null until it is set or filled from JSON; ToString treats a null list as empty and
        /// returns "".
        /// </summary>
        public List<ModelsStruct> Models;
        public ModelsMsg() : base(CommandType.Models) { }

        public override string ToString()
        {
            string str = "";

            // Each model's fields in turn; lists are written as comma-separated values, and a null
            // list as "[null]".
            foreach (var model in Models ?? new List<ModelsStruct>())
            foreach (var field in typeof(ModelsStruct).GetFields())
            {
                if (field.FieldType == typeof(List<int>))
                {
                    var list = field.GetValue(model) as List<int>;
                    if (list == null)
                    {
                        str += $"{field.Name}: [null]; ";
                        continue;
                    }
                    str += $"{field.Name}: {string.Join(",", list)}; ";
                }
                else if (field.FieldType == typeof(List<double>))
                {
                    var list = field.GetValue(model) as List<double>;
                    if (list == null)
                    {
                        str += $"{field.Name}: [null]; ";
                        continue;
                    }
                    // Thickness [5, 12.5] becomes "Thickness: 5,12.5; " with no spaces between the
                    // items.
                    str += $"{field.Name}: {string.Join(",", list)}; ";
                }
                else
                {
                    // Scalars such as DataFit use their default ToString. The text of consecutive
                    // models runs together with no separator, so the second model starts right
                    // after the first model's last "; ".
                    str += $"{field.Name}: {field.GetValue(model)}; ";
                }
            }

            return str;
        }
    }


    public class StopMsg : SapiMessage
    {
        /// <summary>
        /// Same InfoStruct as InfoMsg, serialized under the key Stop so the Decoder maps it to
        /// StopMsg.
        /// </summary>
        public InfoStruct Stop;

        /// <summary>
        /// Stops struct, no remaining data left - might add Exception in future
        /// </summary>

        public StopMsg(InfoStruct info) : base(CommandType.Stop)
        {
            Stop = info;
        }

        public override string ToString()
        {
            return Stop.ToString();
        }
    }

    public struct ScriptFileListStruct
    {
        public List<string> Filenames;

        public override string ToString()
        {
            // Expects Filenames to be set: ["a.txt", "b.txt"] gives "Filenames: a.txt, b.txt".
            return "Filenames: " + string.Join(", ", Filenames.ToArray());
        }

    }


    public class ScriptFileListMsg : SapiMessage
    {

        /// <summary>
        /// Serialized under the key ScriptFileList; the constructor leaves Filenames null until
        /// JSON fills it.
        /// </summary>
        public ScriptFileListStruct ScriptFileList;

        /// <summary>
        /// Struct which will send a list of script file names, which is stored on the client.
        /// </summary>
        public ScriptFileListMsg() : base(CommandType.ScriptFileList) { }

        public override string ToString()
        {
            return ScriptFileList.ToString();
        }

    }





    /// <summary>
    /// Error payload; SapiResponse moves any ErrorMsg into its Error property and leaves Response
    /// null.
    /// </summary>
    public struct ErrorStruct
    {
        public string Message;
        public int Code;
        public int SubCode;

        public ErrorStruct(string msg, int code, int sub_code)
        {
            this.Message = msg;
            this.Code = code;
            this.SubCode = sub_code;
        }

        public override string ToString()
        {
            // Code 3, sub code 1 and message "busy" give "Error with code: 3, sub code: 1 and
            // message: busy".
            return $"Error with code: {Code}, sub code: {SubCode} and message: {Message}";
        }
    }

    public class ErrorMsg : SapiMessage
    {

        public ErrorStruct Error;

        public ErrorMsg(string msg = "", int code = default, int sub_code = default) : base(CommandType.Error)
        {
            // Defaults to an empty message and zero codes, so a bare ErrorMsg still has a non-null
            // Message.
            Error = new ErrorStruct(msg, code, sub_code);
        }

        public override string ToString()
        {
            return Error.ToString();
        }
    }


    public struct StartProductionStruct
    {
        public int LineNumber;

        public StartProductionStruct(int line_number)
        {
            this.LineNumber = line_number;
        }

        public override string ToString()
        {
            return $"StartProduction with line_number: {LineNumber}";
        }
    }

    public class StartProductionMsg : SapiMessage
    {

        public StartProductionStruct StartProduction;

        /// <summary>
        /// Serialized under the key StartProduction. Decoder.TryGet has no case for this type, so a
        /// received one yields null there.
        /// </summary>
        public StartProductionMsg(int line_number = 0) : base(CommandType.StartProduction)
        {
            StartProduction = new StartProductionStruct(line_number);
        }

        public override string ToString()
        {
            return StartProduction.ToString();
        }
    }



    /// <summary>
    /// A struct to hold data about the current state of the software
    /// </summary>
    public struct StatusStruct
    {
        /// <summary>
        /// Every field is public, so the reflection in ToString and Equals covers it; a field added
        /// to the struct is printed and compared with no other edit.
        /// </summary>
        public ushort BoxID;
        public ushort GPSModeStart;
        public ushort GPSModeStop;
        public ushort GPSNumSat;
        public ushort GPSQuality;
        /// <summary>
        /// Current line number of the survey
        /// </summary>
        public int LineNo;
        /// <summary>
        /// Current station number on the line
        /// </summary>
        public int StationNo;
        public bool GPSLockStart;
        public bool GPSLockStop;
        public bool InversionAllowed;
        public bool InversionEnabled;
        public char TxRx;
        public double RxBatteryVolt;
        public double RxBatteryCharge;
        public double TxBatteryCharge;
        public double GPSSpeedStart;
        public double GPSCOGStart;
        public double GPSLatitudeStart;
        public double GPSLongitudeStart;
        public double GPSAltitudeStart;
        public double GPSSpeedStop;
        public double GPSCOGStop;
        public double GPSLatitudeStop;
        public double GPSLongitudeStop;
        public double GPSAltitudeStop;
        public string LoadedScript;
        /// <summary>
        /// Current project
        /// </summary>
        public string ProjectName;
        public string InstrumentType;
        public string FirmwareVersion;
        public string SAPIVersion;
        /// <summary>
        /// {Low, High}
        /// </summary>
        public List<double> LMCurrLimits;
        /// <summary>
        /// {Low, High}
        /// </summary>
        public List<double> HMCurrLimits;
        /// <summary>
        /// {Low, High}
        /// </summary>
        public List<int> TempLimits;
        /// <summary>
        /// {LM, HM}
        /// </summary>
        public List<double> MeasTimeValues;
        public DateTime GPSTimeStart;
        public DateTime GPSTimeStop;
        public DateTime LicenseExpiration;

        public override string ToString()
        {
            string str = "";

            foreach (var field in GetType().GetFields())
            {
                // Lists are joined by commas, because their own ToString would print only the type
                // name. TempLimits [-20, 60] gives "TempLimits: -20,60; ".
                if (field.FieldType == typeof(List<int>))
                {
                    var list = field.GetValue(this) as List<int>;
                    if (list == null)
                    {
                        str += $"{field.Name}: [null]; ";
                        continue;
                    }
                    str += $"{field.Name}: {string.Join(",", list)}; ";
                }
                else if (field.FieldType == typeof(List<double>))
                {
                    var list = field.GetValue(this) as List<double>;
                    if (list == null)
                    {
                        str += $"{field.Name}: [null]; ";
                        continue;
                    }
                    str += $"{field.Name}: {string.Join(",", list)}; ";
                }
                else
                {
                    // Strings, chars and DateTime values use their default ToString; DateTime
                    // follows the current culture.
                    str += $"{field.Name}: {field.GetValue(this)}; ";
                }
            }

            return str;
        }

        /// <summary>
        /// Resolves to the typed Equals(StatusStruct) below.
        /// </summary>
        public static bool Equals(StatusStruct s1, StatusStruct s2)
        {
            return s1.Equals(s2);
        }

        /// <summary>
        /// Boxed values come in here, such as those SapiMessage.FieldEquals passes for
        /// StatusMsg.Status, and are unboxed to the typed overload. Anything else, null included,
        /// is unequal.
        /// </summary>
        public override bool Equals([NotNullWhen(true)] object? obj)
        {
            if (obj is StatusStruct eleToCompare)
                return this.Equals(eleToCompare);

            return false;
        }

        /// <summary>
        /// Compares every public field; list fields compare element by element in order, two null
        /// lists are equal and a null list never equals a set one.
        /// </summary>
        public bool Equals(StatusStruct other)
        {

            //https://stackoverflow.com/questions/2675125/compare-two-objects-of-the-same-class-in-c
            foreach (var field in typeof(StatusStruct).GetFields())
            {
                if (field.FieldType == typeof(List<int>))
                {
                    var list2 = field.GetValue(this) as List<int>;
                    var list1 = field.GetValue(other) as List<int>;

                    // LMCurrLimits [0.5, 4] against a separate [0.5, 4] passes, while [0.5, 4]
                    // against [0.5] fails on length.
                    if (list1 != list2 && (list1 == null || list2 == null || !list1.SequenceEqual(list2)))
                        return false;
                }
                else if (field.FieldType == typeof(List<double>))
                {
                    var list2 = field.GetValue(this) as List<double>;
                    var list1 = field.GetValue(other) as List<double>;

                    if (list1 != list2 && (list1 == null || list2 == null || !list1.SequenceEqual(list2)))
                        return false;
                }
                else
                {
                    // Boxed scalars compare by value, so GPSTimeStart matches when both DateTime
                    // values hold the same ticks.
                    if (!object.Equals(field.GetValue(this), field.GetValue(other)))
                        return false;
                }
            }

            return true;
        }
    }






    public class StatusMsg : SapiMessage
    {

        public StatusStruct Status;
        public StatusMsg() : base(CommandType.Status) { }

        public override string ToString()
        {
            return Status.ToString();
        }
    }

    /// <summary>
    /// Struct for all data once a measuring has been completed
    /// </summary>
    public struct DataStruct
    {
        /// <summary>
        /// High Moment = False? Low Moment = True?
        /// </summary>
        public bool HIMO;
        public bool NoiseOnly;
        public char Channel;
        public double RxCoilArea;
        public double TxCoilArea;
        public double OnTime;
        public double PeriodTime;
        public double GainSwitchTime;
        public double TxRegOutVolt;
        public double TxHPInVolt;
        public double TxLPInVolt;
        public double TxCur;
        public uint NTransients;
        public uint NGates;
        public uint MsSinceStart;
        /// <summary>
        /// {[0] Terminal, [1-8] Channel 1-8}
        /// </summary>
        public List<ushort> TxTemp;
        public List<double> FGTime;
        /// <summary>
        /// Length = 27
        /// </summary>
        public List<double> TransiententAverage;
        /// <summary>
        /// Standard deviation
        /// </summary>
        public List<double> TransientSTD;
        public List<double> GateCenterTime;
        public List<double> RhoA;

        public override string ToString()
        {
            string str = "";

            foreach (var field in GetType().GetFields())
            {
                // The integer list here is List<ushort> (TxTemp), so it has its own branch; a
                // List<int> field would fall to the else branch and print its type name.
                if (field.FieldType == typeof(List<ushort>))
                {
                    var list = field.GetValue(this) as List<ushort>;
                    if (list == null)
                    {
                        str += $"{field.Name}: [null]; ";
                        continue;
                    }
                    str += $"{field.Name}: {string.Join(",", list)}; ";
                }
                else if (field.FieldType == typeof(List<double>))
                {
                    var list = field.GetValue(this) as List<double>;
                    if (list == null)
                    {
                        str += $"{field.Name}: [null]; ";
                        continue;
                    }
                    str += $"{field.Name}: {string.Join(",", list)}; ";
                }
                else
                {
                    str += $"{field.Name}: {field.GetValue(this)}; ";
                }
            }

            return str;
        }

        public static bool Equals(DataStruct s1, DataStruct s2)
        {
            return s1.Equals(s2);
        }

        public override bool Equals([NotNullWhen(true)] object? obj)
        {
            if (obj is DataStruct eleToCompare)
                return this.Equals(eleToCompare);

            return false;
        }

        public bool Equals(DataStruct other)
        {

            //https://stackoverflow.com/questions/2675125/compare-two-objects-of-the-same-class-in-c
            foreach (var field in typeof(DataStruct).GetFields())
            {
                if (field.FieldType == typeof(List<ushort>))
                {
                    var list2 = field.GetValue(this) as List<ushort>;
                    var list1 = field.GetValue(other) as List<ushort>;

                    // Same reference, or both null, passes. TxTemp null against an empty list is
                    // unequal, because one side is null and the references differ.
                    if (list1 != list2 && (list1 == null || list2 == null || !list1.SequenceEqual(list2)))
                        return false;
                }
                else if (field.FieldType == typeof(List<double>))
                {
                    var list2 = field.GetValue(this) as List<double>;
                    var list1 = field.GetValue(other) as List<double>;

                    if (list1 != list2 && (list1 == null || list2 == null || !list1.SequenceEqual(list2)))
                        return false;
                }
                else
                {
                    if (!object.Equals(field.GetValue(this), field.GetValue(other)))
                        return false;
                }
            }

            return true;
        }

    }

    public class DataMsg : SapiMessage
    {
        /// <summary>
        /// Data, Status and Models each become a top-level key. Decoder.ReadCurrentObjectType stops
        /// at the first property name it meets, so a received object is classed as Data only when
        /// Data is its first key.
        /// </summary>
        public DataStruct Data;
        public StatusStruct Status;
        public List<ModelsStruct> Models;
        public DataMsg() : base(CommandType.Data) { }

        public override string ToString()
        {
            // Models is left out of the text; Status is printed before Data, with one space
            // between them.
            return Status.ToString() + " " + Data.ToString();
        }
    }



    /// <summary>
    /// Holds the project names and the latest project; ToString prints only Projectnames and
    /// expects it to be non-null.
    /// </summary>
    public struct ProjectsListStruct
    {
        public List<string> Projectnames;
        public string LatestProject;

        public ProjectsListStruct(string latest_project, List<string> projects)
        {

            LatestProject = latest_project;
            Projectnames = projects;
        }

        public override string ToString()
        {
            // ["A", "B"] gives "Projects: A, B"; LatestProject does not appear.
            return "Projects: " + string.Join(", ", Projectnames.ToArray());
        }
    }


}
