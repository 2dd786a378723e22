/*
 * Defines the request and reply shapes exchanged with a runtime service. The DataMember names fix
 * each serialized key, so the C# field names do not appear on the wire. A decode request carries a
 * schema id, an encoded byte string and a nested source description. A decode reply nests process,
 * player and position objects under readable. Two plain classes without contract attributes hold
 * the same information in simpler form: one joins the health fields with the schema list, and the
 * other flattens a decode reply into a single record.
 */
using System.Runtime.Serialization;

namespace Versus.Companion
{
    /// <summary>
    /// Renaming a C# field here is harmless, but changing a Name value changes the key that is read
    /// or written.
    /// </summary>
    [DataContract]
    internal sealed class RuntimeHealthResponse
    {
        [DataMember(Name = "ok")] public bool Ok;
        [DataMember(Name = "service")] public string Service;
        [DataMember(Name = "apiVersion")] public int ApiVersion;
        [DataMember(Name = "schemaCount")] public int SchemaCount;
        [DataMember(Name = "authenticationRequired")] public bool AuthenticationRequired;
    }

    /// <summary>
    /// This is the element type of both RuntimeSchemasResponse.Schemas and
    /// RuntimeServerCheck.Schemas.
    /// </summary>
    [DataContract]
    internal sealed class RuntimeSchemaInfo
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "gameId")] public string GameId;
        [DataMember(Name = "version")] public int Version;
        [DataMember(Name = "byteOrder")] public string ByteOrder;
        [DataMember(Name = "size")] public int Size;
        [DataMember(Name = "fieldCount")] public int FieldCount;
    }

    [DataContract]
    internal sealed class RuntimeSchemasResponse
    {
        [DataMember(Name = "ok")] public bool Ok;
        [DataMember(Name = "schemas")] public RuntimeSchemaInfo[] Schemas;
    }

    /// <summary>
    /// Sent nested inside RuntimeDecodeRequest as its source member.
    /// </summary>
    [DataContract]
    internal sealed class RuntimeSourceRequest
    {
        [DataMember(Name = "mode")] public string Mode;
        [DataMember(Name = "gameId")] public string GameId;
        [DataMember(Name = "buildId")] public string BuildId;
        [DataMember(Name = "adapterId")] public string AdapterId;
    }

    /// <summary>
    /// Bytes is text whose format is named by the Encoding member rather than raw binary.
    /// </summary>
    [DataContract]
    internal sealed class RuntimeDecodeRequest
    {
        [DataMember(Name = "schemaId")] public string SchemaId;
        [DataMember(Name = "encoding")] public string Encoding;
        [DataMember(Name = "bytes")] public string Bytes;
        [DataMember(Name = "source")] public RuntimeSourceRequest Source;
    }

    [DataContract]
    internal sealed class RuntimePositionResponse
    {
        [DataMember(Name = "x")] public float X;
        [DataMember(Name = "y")] public float Y;
        [DataMember(Name = "z")] public float Z;
    }

    [DataContract]
    internal sealed class RuntimePlayerResponse
    {
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "speed")] public float Speed;
        [DataMember(Name = "position")] public RuntimePositionResponse Position;
    }

    [DataContract]
    internal sealed class RuntimeProcessResponse
    {
        [DataMember(Name = "pid")] public int Pid;
        [DataMember(Name = "session")] public string Session;
    }

    /// <summary>
    /// Groups the nested process and player data with the heartbeat and the sequence number.
    /// </summary>
    [DataContract]
    internal sealed class RuntimeReadableResponse
    {
        [DataMember(Name = "process")] public RuntimeProcessResponse Process;
        [DataMember(Name = "player")] public RuntimePlayerResponse Player;
        [DataMember(Name = "heartbeat")] public string Heartbeat;
        [DataMember(Name = "sequence")] public int Sequence;
    }

    [DataContract]
    internal sealed class RuntimeDecodeResponse
    {
        [DataMember(Name = "ok")] public bool Ok;
        [DataMember(Name = "schemaId")] public string SchemaId;
        [DataMember(Name = "observedUtc")] public string ObservedUtc;
        [DataMember(Name = "readable")] public RuntimeReadableResponse Readable;
    }

    /// <summary>
    /// Pairs an error code with a message.
    /// </summary>
    [DataContract]
    internal sealed class RuntimeErrorResponse
    {
        [DataMember(Name = "code")] public string Code;
        [DataMember(Name = "message")] public string Message;
    }

    /// <summary>
    /// Has no DataContract, so its field names are not tied to serialized keys; it combines health
    /// reply fields with the schema list.
    /// </summary>
    internal sealed class RuntimeServerCheck
    {
        public string Service;
        public int ApiVersion;
        public bool AuthenticationRequired;
        public RuntimeSchemaInfo[] Schemas;
    }

    /// <summary>
    /// Holds one decode reply in flat form: process pid and session, player name and speed,
    /// position x, y and z, and the heartbeat and sequence.
    /// </summary>
    internal sealed class RuntimeRemoteSnapshot
    {
        public string SchemaId;
        public string ObservedUtc;
        public int Pid;
        public string Session;
        public string Name;
        public float Speed;
        public float X;
        public float Y;
        public float Z;
        public string Heartbeat;
        public int Sequence;
    }
}
