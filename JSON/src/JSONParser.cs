using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// A Namespace for JSON parsing
/// </summary>
namespace JSON
{
    /// <summary>
    /// A class for JSON parsing
    /// </summary>
    public static class JSONParser
    {
        /// <summary>
        /// Parses the JSON data to JSONItem
        /// </summary>
        /// <param name="data">JSON data formatted according with the standart</param>
        /// <returns>Parsed JSON data</returns>
        /// <exception cref="System.ArgumentNullException">data</exception>
        /// <exception cref="MalformedJSONException">Thrown if was an error during the parsing</exception>
        public static JSONItem ParseJSONString(string data)
        {
            // Null and empty input are both reported as a missing argument rather than as
            // malformed JSON.
            if (string.IsNullOrEmpty(data))
            {
                throw new ArgumentNullException("data");
            }

            //nested items are parsed recursively, so stop before the stack runs out
            try
            {
                // This runs on every recursive call, so deep nesting fails here with a
                // MalformedJSONException carrying the whole chunk instead of overflowing the
                // stack.
                RuntimeHelpers.EnsureSufficientExecutionStack();
            }
            catch (InsufficientExecutionStackException ex)
            {
                throw new MalformedJSONException(data, ex);
            }

            //if the first and the last chars are white spaces, we can remove them
            data = data.Trim();

            //if the string contains only white spaces, we got an error
            if (string.IsNullOrEmpty(data))
            {
                throw new ArgumentNullException("data");
            }

            // Only the first char decides the kind of item; anything else falls through to the
            // string or number/bool/null parsers at the end.
            if (data.StartsWith("{") || data.StartsWith("["))
            {
                //object or array
                var resultDictionary = new Dictionary<string, JSONItem>();
                var resultArray = new List<JSONItem>();
                // The same loop serves both kinds; this flag decides whether each chunk is a
                // key-value pair or a bare element.
                var objectType = data.StartsWith("{") ? JSONObjectType.Object : JSONObjectType.Array;
                StringBuilder line = new StringBuilder();

                //the stack to track when we should stop the cutting of the internal chunks
                Stack<char> tracker = new Stack<char>();
                //the list of string chunks to parse
                var internalParts = new List<string>();

                //if the open chars don't match the close ones, we got an error
                if (data.StartsWith("{") && !data.EndsWith("}"))
                {
                    throw new MalformedJSONException("The closing object delimiter (}) is missing", data);
                }
                if (data.StartsWith("[") && !data.EndsWith("]"))
                {
                    throw new MalformedJSONException("The closing array delimiter (]) is missing", data);
                }

                //remove the wrapping [] or {}
                data = data.Substring(1, data.Length - 2).Trim();

                // Splits the body into top-level chunks at commas that sit outside any bracket or
                // string, e.g. a:1,"b":[1,2] gives two chunks.
                foreach (var ch in data)
                {
                    //when we encounter the complex object, we should handle all the internal stuff as a whole
                    //until it is resolved
                    switch (ch)
                    {
                        // Brackets inside a string are part of its text and are not pushed.
                        case '[':
                        case '{':
                        case '"':
                            var inString = (tracker.Count > 0) && (tracker.Peek() == '"');
                            if ((ch == '[') && !inString)
                            {
                                tracker.Push(']');
                            }

                            if ((ch == '{') && !inString)
                            {
                                tracker.Push('}');
                            }

                            if (ch == '"')
                            {
                                // A quote at the start of a chunk always opens a string.
                                if (line.Length == 0)
                                {
                                    tracker.Push('"');
                                }
                                else if (!IsEscaped(line, line.Length))
                                {
                                    // The top entry being a quote means we are inside a string and
                                    // this unescaped quote closes it; otherwise it opens a new
                                    // one.
                                    if (inString)
                                    {
                                        tracker.Pop();
                                    }
                                    else
                                    {
                                        tracker.Push('"');
                                    }
                                }
                            }
                            line.Append(ch);
                            break;

                        // Commas inside brackets or strings belong to the nested item and are kept
                        // in the chunk.
                        case ',':
                            //if we don't have any brackets opened, we got the whole object
                            if (tracker.Count == 0)
                            {
                                internalParts.Add(line.ToString());

                                //start of the new chunk
                                line = new StringBuilder();
                            }
                            else
                            {
                                line.Append(ch);
                            }
                            break;

                        default:
                            // A closing char is popped only when it matches the top entry, so a
                            // stray closing char leaves the stack as is.
                            if ((ch == ']') || (ch == '}'))
                            {
                                //close all the opened brackets
                                if ((tracker.Count > 0) && (tracker.Peek() == ch))
                                {
                                    tracker.Pop();
                                }
                            }
                            if (tracker.Count == 0)
                            {
                                // Whitespace between top-level tokens is dropped; inside nested
                                // items it is kept for the recursive parse.
                                if (!Char.IsWhiteSpace(ch))
                                {
                                    line.Append(ch);
                                }
                            }
                            else
                            {
                                line.Append(ch);
                            }
                            break;
                    }
                }

                //if the last char isn't delimiter, we got an error
                if (tracker.Count > 0)
                {
                    // Any bracket or quote still open here means the input ended inside a nested
                    // item.
                    throw new MalformedJSONException("Unexpected end of data", data);
                }

                //the only char left is the last one and it shouldn't be delimiter
                if (line.Length > 0)
                {
                    // The last chunk has no trailing comma, so it is flushed here; an empty body
                    // such as {} or [] adds no chunk.
                    internalParts.Add(line.ToString().Trim());
                }

                //fill the resulting structure
                foreach (var part in internalParts)
                {
                    // Each chunk is parsed recursively, so nesting depth equals recursion depth.
                    switch (objectType)
                    {
                        case JSONObjectType.Object:
                            CreateResultObject(resultDictionary, part);
                            break;
                        default:
                            resultArray.Add(ParseJSONString(part));
                            break;
                    }
                }

                return objectType == JSONObjectType.Array
                    ? new JSONItem(resultArray.ToArray())
                    : new JSONItem(resultDictionary.ToArray());
            }

            // A leading quote marks a string; anything else must be null, a bool or a number.
            return data.StartsWith("\"") ? ParseString(data) : ParseOther(data);
        }

        /// <summary>
        /// Parses the number or bool/null
        /// </summary>
        /// <param name="data">String chunk to parse</param>
        /// <returns>Parsed JSON object</returns>
        /// <exception cref="MalformedJSONException">Thrown if was an error during the expression parsing</exception>
        private static JSONItem ParseOther(string data)
        {
            try
            {
                // The literals are matched case-insensitively, so "NULL" and "True" are accepted.
                switch (data.ToLower())
                {
                    case "null":
                        return new JSONItem();

                    case "true":
                    case "false":
                        return new JSONItem(Boolean.Parse(data));
                }

                // Double.Parse uses the current culture, so the JSON dot is swapped for the local
                // separator; e.g. "1.5" becomes "1,5" on a comma culture.
                data = data.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                return new JSONItem(Double.Parse(data));
            }
            catch (Exception ex)
            {
                throw new MalformedJSONException(data, ex);
            }
        }

        /// <summary>
        /// Parses the string primitive
        /// </summary>
        /// <param name="data">String chunk to parse</param>
        /// <returns>Parsed JSON object</returns>
        /// <exception cref="MalformedJSONException">Thrown if was an error during the expression parsing</exception>
        private static JSONItem ParseString(string data)
        {
            // Guards direct calls; the chunk must be wrapped in double quotes on both ends.
            if (!data.StartsWith("\"") || !data.EndsWith("\""))
            {
                throw new MalformedJSONException("Closing string delimiter (\") is missing", data);
            }

            var result = data.Substring(1, data.Length - 2);
            result = UnescapeJson(result);
            return new JSONItem(result);
        }

        internal static string UnescapeJson(string stringValue)
        {
            const RegexOptions options = RegexOptions.Compiled;
            var unicodeMatches = Regex.Matches(stringValue, @"\\u[a-fA-F0-9]{4}", options);
            var hexRegex = new Regex("[a-fA-F0-9]{4}$", options);
            foreach (Match unicodeMatch in unicodeMatches)
            {
                var hex = hexRegex.Match(unicodeMatch.Value).Value;
                // Replace swaps every occurrence of the same sequence at once, so repeated matches
                // of it just find nothing left to change.
                stringValue = stringValue.Replace(unicodeMatch.Value, Convert.ToChar(int.Parse(hex, NumberStyles.HexNumber)).ToString(CultureInfo.InvariantCulture));
            }

            // Each escape is replaced where it stands, in one pass from the left, so the backslash
            // that an escaped backslash leaves is not read as the start of another escape.
            return Regex.Replace(stringValue, @"\\.", match =>
            {
                switch (match.Value)
                {
                    case @"\""":
                        return "\"";
                    case @"\/":
                        return "/";
                    case @"\\":
                        return @"\";
                    case @"\b":
                        return "\b";
                    case @"\f":
                        return "\f";
                    case @"\n":
                        return "\n";
                    case @"\r":
                        return "\r";
                    case @"\t":
                        return "\t";
                    default:
                        // Any other escaped char, such as \x, is rejected with only the two-char
                        // sequence as the chunk.
                        throw new MalformedJSONException("Unrecognized escape sequence", match.Value);
                }
            }, options);
        }

        /// <summary>
        /// Tells whether the char at the index is escaped, that is whether an odd run of
        /// backslashes stands right before it: the quote in \" is, the one in \\" is not.
        /// </summary>
        private static bool IsEscaped(StringBuilder text, int index)
        {
            var backslashes = 0;
            while ((index - backslashes > 0) && (text[index - backslashes - 1] == '\\'))
            {
                backslashes++;
            }

            return backslashes % 2 == 1;
        }

        /// <summary>
        /// Parses the line given and adds the final object to the resulting dictionary
        /// </summary>
        /// <param name="resultDictionary">Dictionary which should be altered with the parsed objects</param>
        /// <param name="line">String chunk which should be parsed</param>
        /// <exception cref="MalformedJSONException">Thrown if was an error during the parsing</exception>
        /// <exception cref="System.ArgumentNullException">resultDictionary
        /// or
        /// line</exception>
        private static void CreateResultObject(IDictionary<string, JSONItem> resultDictionary, string line)
        {
            // Builds the key from the text between the first two unescaped quotes, then parses the
            // rest after the colon as the value.
            if (resultDictionary == null)
            {
                throw new ArgumentNullException("resultDictionary");
            }

            //current chunk of the key
            var sb = new StringBuilder();

            //flag of the key borders
            var quotesCounter = 0;
            foreach (var ch in line)
            {
                //if the current quote isn't an escaping one, but a border: inc the counter, else skip it
                if (ch != '"' || ((ch == '"') && IsEscaped(sb, sb.Length)))
                {
                    sb.Append(ch);
                }
                else
                {
                    quotesCounter++;
                }

                // The second border quote ends the key; sb holds the key without its two quotes,
                // hence the offset of 2 when cutting the rest.
                if (quotesCounter == 2)
                {
                    //we need to find the place of the delimiter between key and value
                    var valueText = line.Substring(sb.Length + 2).Trim();

                    //if the next types are invalid, we got an error
                    if (string.IsNullOrEmpty(valueText) || !valueText.StartsWith(":"))
                    {
                        throw new MalformedJSONException("Key-value pair delimiter (:) is missing", line);
                    }

                    //cut the delimiter
                    valueText = valueText.Substring(1).Trim();

                    //if the string isn't empty OK
                    if (!String.IsNullOrEmpty(valueText))
                    {
                        // The value text is only checked for presence here; it is parsed after the
                        // loop.
                        break;
                    }

                    //if the value is empty - this is also wrong
                    throw new MalformedJSONException("Value part of the kay-value pair is missing", line);
                }
            }

            //the rest are the errors
            if (quotesCounter != 2)
            {
                // Fewer than two border quotes means the key was never closed or never quoted.
                throw new MalformedJSONException("Unexpected end of data", line);
            }

            var keyText = string.Format("\"{0}\"", sb);
            // Re-wrapping the raw key and parsing it runs it through the same unescaping as string
            // values.
            var keyObject = (string)ParseJSONString(keyText).Value;
            // The colon is searched from the key's end, so a colon inside the key is skipped.
            var valueChunk = line.Substring(line.IndexOf(":", keyText.Length, StringComparison.CurrentCulture) + 1);

            //possible exceptions
            if (resultDictionary.ContainsKey(keyObject))
            {
                // Duplicate keys are an error rather than last-one-wins.
                throw new MalformedJSONException(string.Format("The key \"{0}\" is already present in the dictionary", keyObject), line);
            }

            resultDictionary.Add(keyObject, ParseJSONString(valueChunk));
        }

        /// <summary>
        /// Parses the JSON stream.
        /// </summary>
        /// <param name="input">The input stream.</param>
        /// <param name="encoding">The encoding.</param>
        /// <param name="offset">The offset from the beginning of the stream.</param>
        /// <returns>Parsed JSON object</returns>
        /// <exception cref="MalformedJSONException"></exception>
        public static JSONItem ParseJSONStream(Stream input, StreamEncoding encoding, long offset)
        {
            Encoding textEncoding;
            // Any value other than ANSI or UTF8 reads as UTF-32.
            switch (encoding)
            {
                case StreamEncoding.ANSI:
                    textEncoding = Encoding.Default;
                    break;
                case StreamEncoding.UTF8:
                    textEncoding = Encoding.UTF8;
                    break;
                default:
                    textEncoding = Encoding.UTF32;
                    break;
            }

            // The offset is applied only on seekable streams and only when it lies within the
            // stream; otherwise reading starts at the current position.
            if (input.CanSeek && (offset < input.Length))
            {
                input.Seek(offset, SeekOrigin.Begin);
            }

            try
            {
                // Disposing the reader also closes the caller's stream.
                using (var reader = new StreamReader(input, textEncoding))
                {
                    return ParseJSONStreamInternal(reader);
                }
            }
            catch (MalformedJSONException)
            {
                // Parser errors pass through unchanged; everything else, such as IO or stack
                // errors, is wrapped.
                throw;
            }
            catch (Exception ex)
            {
                throw new MalformedJSONException("Unable to parse stream. See inner exception for details.", ex);
            }
        }

        /// <summary>
        /// Parses the JSON stream.
        /// </summary>
        /// <param name="input">The input stream.</param>
        /// <param name="encoding">The encoding.</param>
        /// <returns>Parsed JSON object</returns>
        public static JSONItem ParseJSONStream(Stream input, StreamEncoding encoding)
        {
            return ParseJSONStream(input, encoding, 0);
        }

        /// <summary>
        /// Parses the JSON item from stream
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns>Parsed JSON item</returns>
        /// <exception cref="MalformedJSONException">No data in stream</exception>
        private static JSONItem ParseJSONStreamInternal(StreamReader reader)
        {
            //nested items are parsed recursively, so stop before the stack runs out
            RuntimeHelpers.EnsureSufficientExecutionStack();

            //skip all the white space chars
            var first = '\0';
            while (!reader.EndOfStream)
            {
                first = reader.GetChar();
                if (!Char.IsWhiteSpace(first))
                {
                    break;
                }
            }

            // A stream holding only whitespace counts as having no data.
            if (first == '\0' || Char.IsWhiteSpace(first))
            {
                throw new MalformedJSONException("No data in stream", string.Empty);
            }

            //according with the first char - parse requested JSON item
            switch (first)
            {
                case '[':
                    return ParseArrayFromStream(reader, first);

                case '"':
                    return ParseStringFromStream(reader, first);

                case '{':
                    return ParseDictionaryFromStream(reader);
            }

            //bool values are lowercase
            if (char.IsLower(first))
            {
                // Any lowercase first char goes to the literal parser, which rejects anything
                // other than true, false or null.
                return ParseBoolNullFromStream(reader, first);
            }

            //if the char is digit
            if ((first == '1') || (first == '2') || (first == '3') || (first == '4') || (first == '5') || (first == '6') ||
                (first == '7') || (first == '8') || (first == '9') || (first == '0') || (first == '-') || (first == 'e') || (first == '+'))
            {
                // The number reader stops at the first char outside this set without consuming it,
                // leaving a following comma or bracket for the caller.
                return ParseNumberFromStream(reader, first);
            }

            throw new MalformedJSONException("Unexpected end of data", string.Empty);
        }

        /// <summary>
        /// Parses the number value from stream.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="c">The first char of the number.</param>
        /// <returns>Parsed number</returns>
        /// <exception cref="MalformedJSONException">Unexpected end of data</exception>
        private static JSONItem ParseNumberFromStream(StreamReader reader, char c)
        {
            var sb = new StringBuilder(c.ToString());

            while (!reader.EndOfStream)
            {
                c = (char)reader.Peek();
                if ((c == '1') || (c == '2') || (c == '3') || (c == '4') || (c == '5') || (c == '6') || (c == '7') ||
                    (c == '8') || (c == '9') || (c == '0') || (c == '-') || (c == 'e') || (c == '+') || (c == '.'))
                {
                    reader.GetChar();
                    // The dot is swapped for the current culture's separator because Double.Parse
                    // here is culture-bound.
                    sb.Append((c == '.') ? CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator : c.ToString());
                }
                else
                {
                    //when we reached the first non-number char - try to parse
                    try
                    {
                        return new JSONItem(Double.Parse(sb.ToString(), NumberStyles.Float));
                    }
                    catch (Exception)
                    {
                        throw new MalformedJSONException("Invalid data", sb.ToString());
                    }
                }
            }

            // A number that ends the stream is parsed here with a looser style than the in-stream
            // path.
            if (sb.Length > 0)
            {
                try
                {
                    return new JSONItem(Double.Parse(sb.ToString(), NumberStyles.Any));
                }
                catch (Exception)
                {
                    throw new MalformedJSONException("Invalid data", sb.ToString());
                }
            }

            throw new MalformedJSONException("Unexpected end of data", string.Empty);
        }

        /// <summary>
        /// Parses the boolean or null value from stream.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="c">The first char of the value.</param>
        /// <returns>Parsed bool nor null value</returns>
        /// <exception cref="MalformedJSONException">Unexpected end of data</exception>
        private static JSONItem ParseBoolNullFromStream(StreamReader reader, char c)
        {
            var sb = new StringBuilder(c.ToString());
            while (!reader.EndOfStream)
            {
                // Leading whitespace is skipped; once a literal has started, whitespace is kept
                // and makes the comparison fail.
                c = reader.GetChar();
                if (Char.IsWhiteSpace(c))
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(c);
                    }
                }
                else
                {
                    sb.Append(c);
                }

                // true and null are four chars; four chars that match neither read on to five,
                // which must spell false.
                if (sb.Length == 4)
                {
                    //verify if it's a bool/null value
                    var result = sb.ToString().ToLower();
                    if (result == "true")
                    {
                        return new JSONItem(true);
                    }

                    if (result == "null")
                    {
                        return new JSONItem();
                    }
                }
                else if (sb.Length == 5)
                {
                    var result = sb.ToString().ToLower();
                    if (result == "false")
                    {
                        return new JSONItem(false);
                    }

                    throw new MalformedJSONException("Invalid data", result);
                }
            }

            //if we reached the end of stream - we haven't got a valid bool/null value
            //(or stream is malformed, but we wont be able to distinguish this situation)
            throw new MalformedJSONException("Unexpected end of data", string.Empty);
        }

        /// <summary>
        /// Parses the string value from stream.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="c">The initial char</param>
        /// <returns>Parsed string object</returns>
        /// <exception cref="MalformedJSONException">Unexpected end of data</exception>
        private static JSONItem ParseStringFromStream(StreamReader reader, char c)
        {
            var sb = new StringBuilder();

            //add initial quotes
            sb.Append(c);

            while (!reader.EndOfStream)
            {
                c = reader.GetChar();
                sb.Append(c);

                //find the closing quotes
                if ((c == '"') && !IsEscaped(sb, sb.Length - 1))
                {
                    return ParseJSONString(sb.ToString());
                }
            }

            //if we reached the end of stream - string value doesn't have the ending quotes
            throw new MalformedJSONException("Unexpected end of data", string.Empty);
        }

        /// <summary>
        /// Parses the array value from stream.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="c">The first available char</param>
        /// <returns>Parsed array</returns>
        /// <exception cref="MalformedJSONException">Unexpected end of data</exception>
        private static JSONItem ParseArrayFromStream(StreamReader reader, char c)
        {
            var items = new List<JSONItem>();

            //if we are at the first iteration of a loop
            var fillItem = true;

            //skip all the white space chars
            while (!reader.EndOfStream && Char.IsWhiteSpace((char)reader.Peek()))
            {
                reader.GetChar();
            }

            //empty array
            //if it is empty - we got the ] as our next char
            //so, we should spare this situation and return the empty item
            if (!reader.EndOfStream && (char)reader.Peek() == ']')
            {
                reader.GetChar();
                return new JSONItem(items.ToArray());
            }

            //start the parsing. we know that we already have first char so intentially
            //go to the parse-ring mode and then fetch the char
            while (!reader.EndOfStream)
            {
                // After an item, chars are read until a comma asks for the next item or ] ends the
                // array; other chars in between are skipped.
                if (!fillItem)
                {
                    c = reader.GetChar();

                    //if we are at the end of array - we're ready to return our items
                    if (c == ']')
                    {
                        return new JSONItem(items.ToArray());
                    }
                }
                else
                {
                    items.Add(ParseJSONStreamInternal(reader));
                    fillItem = false;
                    // Clears c so the comma test below cannot fire right after an item is read.
                    c = '\0';
                }

                if (c == ',')
                {
                    //look for the next item
                    fillItem = true;
                }
            }

            //if we reached the end of stream before finishing the parsing - we don't have a valid array item
            throw new MalformedJSONException("Unexpected end of data", string.Empty);
        }

        /// <summary>
        /// Parses the dictionary item from stream.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns>Parsed dictionary item</returns>
        /// <exception cref="MalformedJSONException">Key is already present in the object</exception>
        private static JSONItem ParseDictionaryFromStream(StreamReader reader)
        {
            //we need to parse keys and values, so we need two stage flag
            //1 - reading key
            //2 - reading value
            var flag = 0;
            var key = new StringBuilder();
            var items = new Dictionary<string, JSONItem>();
            var first = true;
            while (!reader.EndOfStream)
            {
                //skip whitespaces, smt like {"test" : "test_value"} is an example
                var c = reader.GetChar();

                //if the flag is valid and we have reached the end of object
                if (flag != 1 && c == '}')
                {
                    //if we have something left - it means that we haven't finished the parsing
                    if ((items.Count > 0 && first) || key.Length > 0)
                    {
                        throw new MalformedJSONException("Unexpected end of input", string.Empty);
                    }

                    //if we somehow were able to parse everything - it means that we're done
                    return new JSONItem(items.ToArray());
                }

                if (c == ',')
                {
                    first = true;
                }

                //if we haven't reached the value of our object - we've read a key
                if (flag < 2)
                {
                    //the first and the last quotes should be escaped
                    if (c != '"' || ((c == '"') && IsEscaped(key, key.Length)))
                    {
                        //only concat the non white space strings in the key
                        if (Char.IsWhiteSpace(c))
                        {
                            if (flag == 1)
                            {
                                key.Append(c);
                            }
                        }
                        else
                        {
                            if (flag == 1)
                            {
                                key.Append(c);
                            }
                        }
                    }
                    else
                    {
                        flag++;
                    }
                }
                else
                {
                    //we read the value for the object
                    if (c == ':')
                    {
                        //convert the key - it could be not only the string, but the number too
                        var keyText = (string)ParseJSONString(string.Format("\"{0}\"", key)).Value;
                        if (items.ContainsKey(keyText))
                        {
                            throw new MalformedJSONException("The specified key is already present in the dictionary", keyText);
                        }

                        // The value is read by the general item reader, which leaves the following
                        // comma or brace to this loop.
                        items.Add(keyText, ParseJSONStreamInternal(reader));

                        //set the flag to read the key
                        flag = 0;
                        key = new StringBuilder();
                        first = false;
                    }
                }
            }

            //if we have reached the end of stream, but haven't found the ending delimiter - object is invalid
            throw new MalformedJSONException("Unexpected end of data", string.Empty);
        }

        public enum StreamEncoding
        {
            /// <summary>
            /// ANSI encoding
            /// </summary>
            ANSI,

            /// <summary>
            /// UTF-8 encoding
            /// </summary>
            UTF8,

            /// <summary>
            /// UTF-32 encoding
            /// </summary>
            UTF32
        }
    }
}
