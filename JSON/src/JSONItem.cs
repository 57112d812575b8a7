/*
 * Holds one JSON value as a type tag plus an untyped payload, both chosen by the constructor that
 * runs. Arrays keep a JSONItem[], objects a Dictionary keyed by name, and strings are stored
 * already JavaScript-escaped; Value undoes that escaping through JSONParser.UnescapeJson. The
 * indexers, AsCollection and AsDictionary cast the payload according to the tag, and ToString
 * writes the tree back out as JSON text by recursing into child items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Web;

namespace JSON
{
    /// <summary>
    /// Specifies the base JSON object
    /// </summary>
    public class JSONItem
    {
        /// <summary>
        /// Set together with _value in each constructor and never changed, so every cast of _value
        /// below relies on it.
        /// </summary>
        private readonly JSONObjectType _objectType;
        private readonly object _value;

        /// <summary>
        /// The array reference is stored as given, so the caller's later changes to that array show
        /// through this item.
        /// </summary>
        public JSONItem(params JSONItem[] jsonArray)
        {
            _objectType = JSONObjectType.Array;
            _value = jsonArray;
        }

        public JSONItem(params KeyValuePair<string, JSONItem>[] jsonObject)
        {
            _objectType = JSONObjectType.Object;
            // ToDictionary throws ArgumentException on a duplicate key and ArgumentNullException
            // on a null key.
            _value = jsonObject.ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        public JSONItem(string value)
        {
            _objectType = JSONObjectType.String;
            // Stored in escaped form so ToString only has to add quotes; for example a"b is kept
            // as a\"b, and Value returns a"b.
            _value = HttpUtility.JavaScriptStringEncode(value);
        }

        public JSONItem(bool value)
        {
            _objectType = JSONObjectType.Boolean;
            _value = value;
        }

        public JSONItem()
        {
            _objectType = JSONObjectType.Null;
            _value = null;
        }

        public JSONItem(Double value)
        {
            _objectType = JSONObjectType.Double;
            _value = value;
        }

        /// <summary>
        /// Gets the <see cref="JSONItem" /> with the specified index.
        /// </summary>
        /// <value>
        /// The <see cref="JSONItem" />.
        /// </value>
        /// <param name="key">The key.</param>
        /// <returns>JSONItem with given key</returns>
        /// <exception cref="ArgumentOutOfRangeException">if key is Null or Empty</exception>
        public JSONItem this[string key]
        {
            get
            {
                // An empty key throws, while a missing key or a non-object item yields null.
                if (string.IsNullOrEmpty(key))
                {
                    throw new ArgumentOutOfRangeException("key");
                }

                switch (ObjectType)
                {
                    case JSONObjectType.Object:
                        var dict = (Dictionary<string, JSONItem>)Value;
                        return !dict.ContainsKey(key) ? null : dict[key];
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Gets the <see cref="JSONItem"/> with the specified index.
        /// </summary>
        /// <value>
        /// The <see cref="JSONItem"/>.
        /// </value>
        /// <param name="index">The index.</param>
        /// <returns>JSONItem from array with given index</returns>
        public JSONItem this[int index]
        {
            get
            {
                // Negative indices, indices past the end and non-array items all yield null
                // instead of throwing.
                if (index < 0)
                {
                    return null;
                }

                switch (ObjectType)
                {
                    case JSONObjectType.Array:
                        var items = (JSONItem[])Value;
                        if (index >= items.Length)
                        {
                            return null;
                        }

                        return items[index];
                    default:
                        return null;
                }
            }
        }

        public JSONObjectType ObjectType
        {
            get { return _objectType; }
        }

        public object Value
        {
            get
            {
                switch (ObjectType)
                {
                    case JSONObjectType.String:
                        // The unescape runs again on every read of Value.
                        return JSONParser.UnescapeJson((string)_value);
                    default:
                        return _value;
                }
            }
        }

        /// <summary>
        /// Returns object value as a collection
        /// </summary>
        /// <exception cref="NotSupportedException">
        /// </exception>
        /// <returns>Array item value as collection</returns>
        public Collection<JSONItem> AsCollection()
        {
            switch (_objectType)
            {
                case JSONObjectType.Array:
                    // ToList copies the array, so changes to the collection do not reach this
                    // item, though the elements are shared.
                    return new Collection<JSONItem>(((JSONItem[])_value).ToList());
                case JSONObjectType.Object:
                    // Values come in the dictionary's enumeration order and the keys are dropped.
                    var list = ((Dictionary<string, JSONItem>)_value).Select(item => item.Value).ToList();
                    return new Collection<JSONItem>(list);
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Returns the current item value as a dictionary
        /// </summary>
        /// <exception cref="NotSupportedException">
        /// </exception>
        /// <returns>Dictionary containing the key/value pairs from JSON</returns>
        public Dictionary<string, JSONItem> AsDictionary()
        {
            switch (_objectType)
            {
                case JSONObjectType.Object:
                    // Returns the stored dictionary itself, so adding or removing through it
                    // changes this item.
                    return (Dictionary<string, JSONItem>)_value;

                case JSONObjectType.Array:
                    var arr = (JSONItem[])_value;
                    // Keys are array positions as text, so the same instance at two positions
                    // gets both.
                    return Enumerable.Range(0, arr.Length).ToDictionary(index => index.ToString(), index => arr[index]);

                default:
                    throw new NotSupportedException();
            }
        }

        public override string ToString()
        {
            switch (_objectType)
            {
                case JSONObjectType.Array:
                    // Each element renders itself recursively; an empty array gives "[  ]".
                    return String.Format("[ {0} ]", String.Join(", ", ((JSONItem[])_value).Select(json => json.ToString()).ToArray()));

                case JSONObjectType.Object:
                    // Braces are doubled to escape them in the format string; keys are encoded
                    // here because the dictionary holds them unescaped.
                    return String.Format("{{ {0} }}", String.Join(", ", ((Dictionary<string, JSONItem>)_value).Select(pair => String.Format("\"{0}\" : {1}", HttpUtility.JavaScriptStringEncode(pair.Key), pair.Value)).ToArray()));

                case JSONObjectType.Boolean:
                    // Boolean.ToString gives True or False, lowered to JSON's true or false.
                    return ((Boolean)_value).ToString().ToLower();

                case JSONObjectType.String:
                    return String.Format("\"{0}\"", _value);

                case JSONObjectType.Double:
                    // For cultures with a comma decimal separator, 1,5 becomes 1.5.
                    return ((Double)_value).ToString().Replace(',', '.');

                default:
                    // Reached only by the Null tag.
                    return "null";
            }
        }
    }
}
