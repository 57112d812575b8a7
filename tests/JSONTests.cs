/*
 * Tests JSONParser and JSONItem from the JSON library. They cover parsing from a string and from a
 * stream in three encodings, escapes and literals, and reading by key and by position. They also
 * cover the round trip through ToString and the message and chunk that MalformedJSONException
 * carries. The string and the stream parser get the same bad inputs, because they report different
 * messages and chunks for them. Every number reads back as a double, so the expected values are
 * written as 1.0 and 3.0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using JSON;
using Xunit;

namespace TelviVanTimeTracker.Tests
{
    public class JSONTests
    {
        /// <summary>
        /// One document covers a string, an array mixing an integer, a fraction and an object, and
        /// a null. AssertDocument checks all of them after each way of parsing.
        /// </summary>
        private const string Document = "{ \"name\": \"Ann\", \"list\": [1, 2.5, {\"deep\": true}], \"none\": null }";

        /// <summary>
        /// offset is the number of leading bytes skipped before parsing; the ANSI case below uses
        /// it to step over three ASCII characters.
        /// </summary>
        private static JSONItem ParseStream(byte[] bytes, JSONParser.StreamEncoding encoding, long offset = 0)
        {
            return JSONParser.ParseJSONStream(new MemoryStream(bytes), encoding, offset);
        }

        private static void AssertDocument(JSONItem item)
        {
            Assert.Equal("Ann", item["name"].Value);
            Assert.Equal(1.0, item["list"][0].Value);
            Assert.Equal(2.5, item["list"][1].Value);
            Assert.Equal(true, item["list"][2]["deep"].Value);
            Assert.Equal(JSONObjectType.Null, item["none"].ObjectType);
        }

        [Fact]
        public void ParseJSONString_ReadsNestedItemsEscapesNumbersAndLiterals()
        {
            var item = JSONParser.ParseJSONString(
                "{ \"text\": \"a\\\"b\\nc\\\\d\\/e\\u0041\", \"list\": [-1.5e2, {\"flags\": [true, false, null]}] }");
            // In this verbatim text the key is C:\\ in JSON, one backslash once parsed. \\n must
            // give a backslash and an n, while \n gives a newline. A string that ends with an
            // escaped backslash, and one holding [ and {, check that neither is taken as the end
            // of a string or as structure.
            var paths = JSONParser.ParseJSONString(@"{ ""C:\\"": [""C:\\new\n"", ""C:\\dir\\"", ""a[b{""] }");

            Assert.Equal(JSONObjectType.Object, item.ObjectType);
            Assert.Equal("a\"b\nc\\d/eA", item["text"].Value);
            Assert.Equal(-150.0, item["list"][0].Value);
            Assert.Equal(true, item["list"][1]["flags"][0].Value);
            Assert.Equal(false, item["list"][1]["flags"][1].Value);
            Assert.Equal(JSONObjectType.Null, item["list"][1]["flags"][2].ObjectType);
            Assert.Equal("C:\\new\n", paths[@"C:\"][0].Value);
            Assert.Equal(@"C:\dir\", paths[@"C:\"][1].Value);
            Assert.Equal("a[b{", paths[@"C:\"][2].Value);
        }

        [Fact]
        public void ParseJSONStream_ReadsUtf8Utf32AndAnsiFromAnOffset()
        {
            // Encoding GetBytes writes no byte-order mark, so each stream begins directly with the
            // first character of the document.
            AssertDocument(ParseStream(Encoding.UTF8.GetBytes(Document), JSONParser.StreamEncoding.UTF8));
            AssertDocument(ParseStream(Encoding.UTF32.GetBytes(Document), JSONParser.StreamEncoding.UTF32));
            AssertDocument(ParseStream(Encoding.ASCII.GetBytes("#!@" + Document), JSONParser.StreamEncoding.ANSI, 3));
            // This passes only if ANSI decoding reads é with the same code page Encoding.Default
            // used to write it.
            Assert.Equal("Café", ParseStream(Encoding.Default.GetBytes("\"Café\""), JSONParser.StreamEncoding.ANSI).Value);
            var paths = ParseStream(Encoding.UTF8.GetBytes(@"{""C:\\"": [""C:\\dir\\"", 1]}"), JSONParser.StreamEncoding.UTF8);
            Assert.Equal(@"C:\dir\", paths[@"C:\"][0].Value);
            Assert.Equal(1.0, paths[@"C:\"][1].Value);
            // A value whose one char ends the stream is data too.
            Assert.Equal(7.0, ParseStream(Encoding.UTF8.GetBytes(" 7"), JSONParser.StreamEncoding.UTF8).Value);
        }

        [Fact]
        public void ToString_OfAnItemBuiltWithTheConstructors_ParsesBackToTheSameValues()
        {
            // The strings and one key hold quotes, a backslash, a newline and <b>, so ToString
            // must escape them for the text to parse back. The int 3 comes back as the double 3.0.
            var item = new JSONItem(
                new KeyValuePair<string, JSONItem>("text", new JSONItem("say \"hi\"\\\n<b>")),
                new KeyValuePair<string, JSONItem>("key \"q\"", new JSONItem(3)),
                new KeyValuePair<string, JSONItem>("number", new JSONItem(-2.5)),
                new KeyValuePair<string, JSONItem>("flag", new JSONItem(true)),
                new KeyValuePair<string, JSONItem>("nothing", new JSONItem()),
                new KeyValuePair<string, JSONItem>("list", new JSONItem(new JSONItem(1), new JSONItem("x"))));

            var parsed = JSONParser.ParseJSONString(item.ToString());

            Assert.Equal("say \"hi\"\\\n<b>", parsed["text"].Value);
            Assert.Equal(3.0, parsed["key \"q\""].Value);
            Assert.Equal(-2.5, parsed["number"].Value);
            Assert.Equal(true, parsed["flag"].Value);
            Assert.Equal(JSONObjectType.Null, parsed["nothing"].ObjectType);
            Assert.Equal(1.0, parsed["list"][0].Value);
            Assert.Equal("x", parsed["list"][1].Value);
        }

        [Fact]
        public void Read_MissingItemsGiveNullAndCollectionsFollowTheItem()
        {
            var item = JSONParser.ParseJSONString(Document);
            var list = item["list"];

            // The indexers return null rather than throw for a missing key, for a position past
            // the end or below zero, and for a position on an object.
            Assert.Null(item["missing"]);
            Assert.Null(list[3]);
            Assert.Null(list[-1]);
            Assert.Null(item[0]);
            // AsCollection of an object yields its values in document order. AsDictionary of an
            // array keys each item by its position written as a decimal string.
            Assert.Equal(new[] { item["name"], list, item["none"] }, item.AsCollection());
            var byPosition = list.AsDictionary();
            Assert.Equal(new[] { "0", "1", "2" }, byPosition.Keys);
            Assert.Same(list[2], byPosition["2"]);
            // The constructor that takes JSONItem values builds an array, here of two items, so
            // the keys are 0 and 1.
            Assert.Equal(new[] { "0", "1" }, new JSONItem(list, list).AsDictionary().Keys);
            // A plain value has no collection view and throws NotSupportedException.
            Assert.Throws<NotSupportedException>(() => item["name"].AsCollection());
        }

        /// <summary>
        /// String parser: the chunk is the text at the fault with whitespace removed, so {"a" 1}
        /// reports "a"1. The [nul] case expects a null Message with nul as the chunk.
        /// </summary>
        [Theory]
        [InlineData("{\"a\": 1", "The closing object delimiter (}) is missing", "{\"a\": 1")]
        [InlineData("[1, 2", "The closing array delimiter (]) is missing", "[1, 2")]
        [InlineData("{\"a\" 1}", "Key-value pair delimiter (:) is missing", "\"a\"1")]
        [InlineData("{\"a\": 1, \"a\": 2}", "The key \"a\" is already present in the dictionary", "\"a\":2")]
        [InlineData("[\"a\\x\"]", "Unrecognized escape sequence", "\\x")]
        [InlineData("[nul]", null, "nul")]
        public void ParseJSONString_MalformedText_RaisesItsReasonAndChunk(string json, string reason, string chunk)
        {
            var exception = Assert.Throws<MalformedJSONException>(() => JSONParser.ParseJSONString(json));

            Assert.Equal(reason, exception.Message);
            Assert.Equal(chunk, exception.JSONChunk);
        }

        /// <summary>
        /// Stream parser on the same faults: truncated input gives an empty chunk, a duplicate key
        /// reports only the bare key a, and [nulx, 1] reports the token together with its comma.
        /// Whitespace alone gives "No data in stream" here, where the string parser throws
        /// ArgumentNullException.
        /// </summary>
        [Theory]
        [InlineData("{\"a\": 1", "Unexpected end of data", "")]
        [InlineData("[1, 2", "Unexpected end of data", "")]
        [InlineData("{\"a\" 1}", "Unexpected end of input", "")]
        [InlineData("{\"a\": 1, \"a\": 2}", "The specified key is already present in the dictionary", "a")]
        [InlineData("[\"a\\x\"]", "Unrecognized escape sequence", "\\x")]
        [InlineData("[nulx, 1]", "Invalid data", "nulx,")]
        [InlineData(" \n ", "No data in stream", "")]
        public void ParseJSONStream_MalformedStream_RaisesItsReasonAndChunk(string json, string reason, string chunk)
        {
            var exception = Assert.Throws<MalformedJSONException>(
                () => ParseStream(Encoding.UTF8.GetBytes(json), JSONParser.StreamEncoding.UTF8));

            Assert.Equal(reason, exception.Message);
            Assert.Equal(chunk, exception.JSONChunk);
        }

        /// <summary>
        /// Empty or whitespace-only text counts as a missing argument, not as malformed JSON.
        /// </summary>
        [Fact]
        public void ParseJSONString_EmptyOrBlankText_RaisesArgumentNullException()
        {
            Assert.Throws<ArgumentNullException>(() => JSONParser.ParseJSONString(string.Empty));
            Assert.Throws<ArgumentNullException>(() => JSONParser.ParseJSONString(" \t\n "));
        }
    }
}
