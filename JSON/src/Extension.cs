/*
 * Reads exactly one char from a StreamReader, throwing InvalidOperationException when the stream
 * has ended or a read returns nothing, rather than returning a sentinel value.
 */
using System;
using System.IO;

namespace JSON
{
    public static class Extension
    {
        public static char GetChar(this StreamReader reader)
        {
            if (!reader.EndOfStream)
            {
                var buff = new char[1];
                var read = reader.Read(buff, 0, 1);
                if (read > 0)
                {
                    return buff[0];
                }

                throw new InvalidOperationException("No data");
            }

            throw new InvalidOperationException("Reached the end of stream");
        }
    }
}
