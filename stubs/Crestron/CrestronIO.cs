// Stand-in for the Crestron host SDK (Crestron.SimplSharp.CrestronIO): real files and folders.
using System.Text;

namespace Crestron.SimplSharp.CrestronIO
{
    /// <summary>
    /// Passes each file, folder and stream call straight on to System.IO with the same arguments.
    /// </summary>
    public static class File
    {
        public static bool Exists(string path) { return System.IO.File.Exists(path); }
        public static void Copy(string source, string destination) { System.IO.File.Copy(source, destination, false); }
        public static void Move(string source, string destination) { System.IO.File.Move(source, destination); }
        public static void Delete(string path) { System.IO.File.Delete(path); }
        public static byte[] ReadAllBytes(string path) { return System.IO.File.ReadAllBytes(path); }
    }

    public static class Directory
    {
        public static bool Exists(string path) { return System.IO.Directory.Exists(path); }
        public static string[] GetFiles(string path, string pattern) { return System.IO.Directory.GetFiles(path, pattern); }
        public static void CreateDirectory(string path) { System.IO.Directory.CreateDirectory(path); }
    }

    public class StreamReader : System.IO.StreamReader
    {
        public StreamReader(string path, Encoding encoding, bool detectEncodingFromByteOrderMarks)
            : base(path, encoding, detectEncodingFromByteOrderMarks) { }
    }

    public class StreamWriter : System.IO.StreamWriter
    {
        public StreamWriter(string path, bool append, Encoding encoding) : base(path, append, encoding) { }
    }

    public class StringReader : System.IO.StringReader
    {
        public StringReader(string text) : base(text) { }
    }
}
