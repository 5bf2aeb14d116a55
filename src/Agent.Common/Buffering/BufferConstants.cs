/*
 * Names of the buffer types and record formats that AgentDataBuffer accepts and AgentBufferInput
 * compares against settings.
 */
namespace Agent.Common.Buffering;

public class BufferConstants
{
    public class BufferTypes
    {
        public const string Memory = "memory";
        public const string FileSystem = "filesystem";
    }

    public class Formats
    {
        public const string Json = "json";
        public const string None = "none";
    }
}
