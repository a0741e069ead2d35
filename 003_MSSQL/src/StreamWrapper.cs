using System.IO;

// Stand-in for the reader that unwraps this assembly's resource streams. Unwrapping the hidden tables
// is not part of this project (see README), so the stream is handed on exactly as it is given.
internal static class StreamWrapper
{
    public static Stream ex(Stream stream) => stream;
}
