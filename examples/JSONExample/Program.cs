using System;
using System.IO;
using JSON;

namespace JSONExample
{
    /// <summary>
    /// JSONExample FILE [ANSI|UTF8|UTF32] [OFFSET] parses a file; JSONExample --text JSON parses the
    /// text. Either prints the item and its type, or the reason and chunk of a malformed input.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var isText = args.Length == 2 && args[0] == "--text";
            var encoding = JSONParser.StreamEncoding.UTF8;
            long offset = 0;
            var fileArgumentsValid = args.Length >= 1 && args.Length <= 3
                && (args.Length < 2 || Enum.TryParse(args[1], out encoding))
                && (args.Length < 3 || long.TryParse(args[2], out offset));
            if (!isText && !fileArgumentsValid)
            {
                Console.Error.WriteLine("Usage: JSONExample FILE [ANSI|UTF8|UTF32] [OFFSET] | JSONExample --text JSON");
                return 2;
            }

            try
            {
                var item = isText
                    ? JSONParser.ParseJSONString(args[1])
                    : JSONParser.ParseJSONStream(File.OpenRead(args[0]), encoding, offset);
                Console.WriteLine(item);
                Console.WriteLine("ObjectType: {0}", item.ObjectType);
                return 0;
            }
            catch (MalformedJSONException exception)
            {
                Console.WriteLine("Malformed JSON: {0}", exception.Message);
                Console.WriteLine("Chunk: {0}", exception.JSONChunk);
                return 1;
            }
        }
    }
}
