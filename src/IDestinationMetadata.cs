/*
 * Streaming writer for nested named objects, arrays and typed values; the modules pair each start
 * call with its end call and dispose the writer when done.
 */
using System;

namespace ClientInformationTool
{
    internal interface IDestinationMetadata : IDisposable
    {
        void WriteStartObject();
        void WriteStartObject(ReadOnlySpan<char> name);
        void WriteEndObject();
        void WriteStartArray(ReadOnlySpan<char> name);
        void WriteEndArray();
        void WriteValue(ReadOnlySpan<char> name, ReadOnlySpan<char> value);
        void WriteValue(ReadOnlySpan<char> name, long value);
        void WriteValue(ReadOnlySpan<char> name, bool value);
        void WriteArrayValue(ReadOnlySpan<char> value);
    }
}
