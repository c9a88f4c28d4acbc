/*
 * Tests SAPI_Lib's Encoder and Decoder without a socket, along with SapiResponse, message equality
 * and ModelsMsg text. Encoder output is compared as text that includes the "[EOJO]" end tag. The
 * decoder is fed with AddString or AddBytes, both filling one buffer. NextObject steps to the next
 * complete message and returns false when none is complete. After that step, Type, CurrentObject,
 * TryGet and GetAs read the current message. Equals is checked for absent (null) fields against
 * present ones in both directions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using SAPI_Lib.Message;
using SAPI_Lib.Network;
using Xunit;
using Decoder = SAPI_Lib.Message.Decoder;
using Encoder = SAPI_Lib.Message.Encoder;

namespace SAPI_Lib.Tests
{
    /// <summary>
    /// Encoding, decoding, sorting and comparing messages, without a connection.
    /// </summary>
    public class MessageTests
    {
        [Fact]
        public void EncoderWritesEmptyCommandsMessagesAndFileRequests()
        {
            Assert.Equal("{\"StatusRequest\":{}}[EOJO]", Encoder.EmptyObjectString(CommandType.StatusRequest));

            // A StartMsg is expected to encode its fields, starting with Hour set to 0, but to
            // leave out Type, ControllerVersion and TerminalId.
            string start = Encoder.ToJSON(new StartMsg());
            Assert.StartsWith("{\"Start\":{\"Hour\":0,", start);
            Assert.EndsWith("}}[EOJO]", start);
            Assert.DoesNotContain("Type", start);
            Assert.DoesNotContain("ControllerVersion", start);
            Assert.DoesNotContain("TerminalId", start);

            Assert.Equal("{\"ScriptFile\":{\"Name\":\"a.pct\"}}[EOJO]", Encoder.RemoteProtocolFile("a.pct"));
        }

        [Fact]
        public void DecoderReadsRepliesAddedInUnevenPieces()
        {
            string stream = "{\"Status\":{\"BoxID\":7}}[EOJO]{\"ProjectsList\":{\"Projectnames\":[\"a\",\"b\"],\"LatestProject\":\"b\"}}[EOJO]";
            var decoder = new Decoder();

            // The first message, with its end tag, is 28 characters, and all characters are ASCII.
            // The first 5 characters are not a whole message, so NextObject gives false. The 40
            // bytes that follow finish the first message and begin the second, and the rest of the
            // second is added from index 45.
            decoder.AddString(stream.Substring(0, 5));
            Assert.False(decoder.NextObject());
            byte[] middle = Encoding.UTF8.GetBytes(stream.Substring(5, 40));
            decoder.AddBytes(middle, middle.Length);
            decoder.AddString(stream.Substring(45));

            Assert.True(decoder.NextObject());
            Assert.Equal(CommandType.Status, decoder.Type);
            Assert.Equal(7, Assert.IsType<StatusMsg>(decoder.TryGet()).Status.BoxID);

            Assert.True(decoder.NextObject());
            Assert.Equal(CommandType.ProjectsList, decoder.Type);
            var projects = Assert.IsType<ProjectsListMsg>(decoder.TryGet()).ProjectsList;
            Assert.Equal(new List<string> { "a", "b" }, projects.Projectnames);
            Assert.Equal("b", projects.LatestProject);

            // Both messages have been taken and nothing remains, so the result is false.
            Assert.False(decoder.NextObject());
        }

        [Fact]
        public void DecoderHandlesAcksMissingObjectsOtherEndTagsAndReset()
        {
            var decoder = new Decoder();
            // Asking for a message before any NextObject throws NoObjectRead.
            Assert.Throws<NoObjectRead>(() => decoder.GetAs<StatusMsg>());

            decoder.AddString("{\"ScriptAck\":{}}[EOJO]");
            Assert.True(decoder.NextObject());
            Assert.Equal(CommandType.ScriptAck, decoder.Type);
            // An ack carries no object, so TryGet gives null.
            Assert.Null(decoder.TryGet());

            decoder.AddString("{\"Status\":{\"Bo");
            // Reset drops the unfinished Status. Otherwise the next text would be joined to it and
            // would not decode as ShutdownAck.
            decoder.Reset();
            decoder.AddString("{\"ShutdownAck\":{}}[EOJO]");
            Assert.True(decoder.NextObject());
            // CurrentObject holds the message text without its end tag.
            Assert.Equal("{\"ShutdownAck\":{}}", decoder.CurrentObject);

            // With "#END#" as the end tag, the trailing Status has no tag and is not returned.
            var tagged = new Decoder("#END#");
            tagged.AddString("{\"Error\":{\"Message\":\"x\"}}#END#{\"Status\":{}}");
            Assert.True(tagged.NextObject());
            Assert.Equal("x", tagged.GetAs<ErrorMsg>().Error.Message);
            Assert.False(tagged.NextObject());
        }

        [Fact]
        public void EncodedDataMsgDecodesAsData()
        {
            var decoder = new Decoder();
            // This is a round trip: encoder output must decode back to the same type and value.
            decoder.AddString(Encoder.ToJSON(new DataMsg { Data = new DataStruct { TxCur = 2.5 } }));

            Assert.True(decoder.NextObject());
            Assert.Equal(CommandType.Data, decoder.Type);
            Assert.Equal(2.5, Assert.IsType<DataMsg>(decoder.TryGet()).Data.TxCur);
        }

        [Fact]
        public void DecoderKeepsACharacterSplitBetweenReads()
        {
            byte[] bytes = Encoding.UTF8.GetBytes("{\"ProjectsList\":{\"Projectnames\":[\"Søby\"]}}[EOJO]");
            // "ø" takes two bytes in UTF-8, the first of which is 0xC3, and every other character
            // here is one byte. Splitting right after the 0xC3 cuts the character between the two
            // AddBytes calls, so the decoder must keep the lone byte until the rest arrives.
            int split = Array.IndexOf(bytes, (byte)0xC3) + 1;
            var decoder = new Decoder();

            decoder.AddBytes(bytes[..split], split);
            decoder.AddBytes(bytes[split..], bytes.Length - split);

            Assert.True(decoder.NextObject());
            Assert.Equal("Søby", decoder.GetAs<ProjectsListMsg>().ProjectsList.Projectnames[0]);
        }

        [Fact]
        public void DecoderTypeIsUnknownWithoutACurrentObject()
        {
            var decoder = new Decoder();
            decoder.AddString("{\"Data\":{}}[EOJO]");
            Assert.True(decoder.NextObject());
            Assert.Equal(CommandType.Data, decoder.Type);

            // After a NextObject that finds nothing, there is no current message and Type falls
            // back to Unknown.
            Assert.False(decoder.NextObject());
            Assert.Equal(CommandType.Unknown, decoder.Type);
        }

        [Fact]
        public void SapiResponseSortsErrorsFromReplies()
        {
            var error = new SapiResponse(new ErrorMsg("bad", 1, 2));
            // SapiResponse is used directly as a condition. It is expected to be false for an
            // error and true for a reply, and only the matching one of Error and Response is set.
            Assert.False(error ? true : false);
            Assert.Null(error.Response);
            Assert.Equal("bad", error.Error!.Error.Message);

            var status = new SapiResponse(new StatusMsg());
            Assert.True(status ? true : false);
            Assert.Null(status.Error);
            Assert.IsType<StatusMsg>(status.Response);
        }

        [Fact]
        public void EqualsTreatsAbsentFieldsAsValues()
        {
            var models = new ModelsMsg { Models = new List<ModelsStruct>() };
            // A null list and an empty list must differ in both directions, while two nulls are
            // equal.
            Assert.True(new ModelsMsg().Equals(new ModelsMsg()));
            Assert.False(new ModelsMsg().Equals(models));
            Assert.False(models.Equals(new ModelsMsg()));
            string json = "{\"Models\":[{\"Resistivity\":[1.5],\"StationNumber\":3}]}";
            // Two messages deserialized separately from the same JSON must be equal, so lists are
            // compared by content. Changing 1.5 to 2.5 must make them differ.
            Assert.True(JsonConvert.DeserializeObject<ModelsMsg>(json).Equals(JsonConvert.DeserializeObject<ModelsMsg>(json)));
            Assert.False(JsonConvert.DeserializeObject<ModelsMsg>(json).Equals(JsonConvert.DeserializeObject<ModelsMsg>(json.Replace("1.5", "2.5"))));

            var limits = new StatusStruct { LMCurrLimits = new List<double> { 1, 2 } };
            Assert.True(new StatusMsg().Equals(new StatusMsg()));
            Assert.True(limits.Equals(new StatusStruct { LMCurrLimits = new List<double> { 1, 2 } }));
            Assert.False(new StatusStruct().Equals(limits));
            Assert.False(limits.Equals(new StatusStruct()));
            // A null string and "a" must differ.
            Assert.False(new StatusStruct().Equals(new StatusStruct { LoadedScript = "a" }));

            var data = new DataStruct { TxTemp = new List<ushort> { 3 } };
            Assert.True(new DataStruct().Equals(new DataStruct()));
            Assert.False(new DataStruct().Equals(data));
            Assert.False(data.Equals(new DataStruct()));
        }

        [Fact]
        public void MessageEventArgsEqualOnlyForTheSameType()
        {
            var status = new MessageEventArgs(CommandType.Status, null);
            // The two args differ only in their third argument yet are equal, so Equals does not
            // compare it. In the next case both objects are null and only the type differs.
            Assert.True(status.Equals(new MessageEventArgs(CommandType.Status, null, "other")));
            Assert.False(status.Equals(new MessageEventArgs(CommandType.ScriptAck, null)));
        }

        [Fact]
        public void ModelsMsgPrintsEachModelsFields()
        {
            var models = new ModelsMsg { Models = new List<ModelsStruct> { new ModelsStruct { Resistivity = new List<double> { 1, 2 }, StationNumber = 3 } } };

            string text = models.ToString();

            // Each field is expected as "Name: value; ", with list items joined by commas without
            // spaces and an absent list printed as "[null]".
            Assert.StartsWith("Resistivity: 1,2; Thickness: [null]; ", text);
            Assert.Contains("StationNumber: 3; ", text);
        }
    }
}
