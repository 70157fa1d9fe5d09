using System.Runtime.InteropServices;
using System.Text;

internal partial class Module1
{
    // A JsonValue: +0 vtable slot, +4 kind (0 bool, 1 int, 2 array, 3 string, 4 null, 5 dict),
    // +8 the value, the String* of a string, or the InnerLinkList of an array or a dict. A dict's
    // elements are pairs (8 bytes): +0 String* key, +4 JsonValue* value. Containers own their
    // values.
    internal static unsafe CCC.JsonValue* JsonValueInit(CCC.JsonValue* value, int kind)
    {
        *(void**)value = null;
        *(int*)((nint)value + 4) = kind;
        *(int*)((nint)value + 8) = 0;
        // Arrays and dicts keep an InnerLinkList at +8 in place of the int, so every kind starts
        // with a defined +8.
        if (kind == 2 || kind == 5)
        {
            ListInit((CCC.InnerLinkList*)((nint)value + 8));
        }
        return value;
    }

    internal static unsafe partial CCC.JsonArray* JsonArrayInit(CCC.JsonArray* array)
    {
        // A JsonArray is a JsonValue of kind 2, with nothing added to the layout.
        return (CCC.JsonArray*)JsonValueInit((CCC.JsonValue*)array, 2);
    }

    internal static unsafe CCC.JsonDict* JsonDictInit(CCC.JsonDict* dict)
    {
        return (CCC.JsonDict*)JsonValueInit((CCC.JsonValue*)dict, 5);
    }

    /// <summary>
    /// The string is held by an 8-byte String stored at +8; the JsonValue owns it and JsonValueFree
    /// releases both.
    /// </summary>
    internal static unsafe partial CCC.JsonString* JsonStringInit(CCC.JsonString* value, sbyte* text)
    {
        JsonValueInit((CCC.JsonValue*)value, 3);
        *(CCC.String**)((nint)value + 8) = StringInit((CCC.String*)@new(8u), text);
        return value;
    }

    internal static unsafe CCC.JsonValue* JsonScalarInit(CCC.JsonValue* value, int kind, int data)
    {
        JsonValueInit(value, kind);
        *(int*)((nint)value + 8) = data;
        return value;
    }

    internal static unsafe CCC.JsonValue* NewJsonValue(int kind)
    {
        // Twenty bytes hold the 8-byte header plus 12 bytes from +8 for the list of an array or
        // dict.
        return JsonValueInit((CCC.JsonValue*)@new(20u), kind);
    }

    internal static unsafe CCC.JsonValue* NewJsonString(string text)
    {
        sbyte* chars = ToNativeUtf8(text);
        // Twelve bytes are enough for a string: header plus the String* at +8.
        CCC.JsonValue* value = (CCC.JsonValue*)JsonStringInit((CCC.JsonString*)@new(12u), chars);
        delete(chars);
        return value;
    }

    internal static unsafe void JsonValueFree(CCC.JsonValue* value)
    {
        int kind = *(int*)((nint)value + 4);
        CCC.InnerLinkList* list = (CCC.InnerLinkList*)((nint)value + 8);
        // A string frees the String's contents, then the 8-byte String itself.
        if (kind == 3)
        {
            StringFree(JsonStringValue((CCC.JsonString*)value));
            delete(JsonStringValue((CCC.JsonString*)value));
        }
        else if (kind == 2 || kind == 5)
        {
            for (uint index = 0u; index < ListCount(list); index++)
            {
                void* element = ListAt(list, index);
                // A dict element is an 8-byte pair allocated by JsonDictSet. Its key String, the
                // key's storage, its value and then the pair are freed. An array element is the
                // JsonValue itself.
                if (kind == 5)
                {
                    StringFree(*(CCC.String**)element);
                    delete(*(void**)element);
                    DeleteJsonValue(*(CCC.JsonValue**)((nint)element + 4));
                    delete(element);
                }
                else
                {
                    DeleteJsonValue((CCC.JsonValue*)element);
                }
            }
            // The list's own storage goes last, after every element it held.
            ListFree(list);
        }
    }

    internal static unsafe void DeleteJsonValue(CCC.JsonValue* value)
    {
        // Null is accepted, so a missing or failed value can be passed straight in.
        if (value != null)
        {
            JsonValueFree(value);
            delete(value);
        }
    }

    internal static unsafe partial uint JsonValueCount(CCC.JsonValue* value)
    {
        int kind = *(int*)((nint)value + 4);
        return (kind == 2 || kind == 5) ? ListCount((CCC.InnerLinkList*)((nint)value + 8)) : 0u;
    }

    internal static unsafe partial CCC.JsonValue* JsonValueAt(CCC.JsonValue* value, uint index)
    {
        // An index past the end returns null. So does any index on a scalar or string, whose count
        // is 0.
        if (JsonValueCount(value) <= index)
        {
            return null;
        }
        void* element = ListAt((CCC.InnerLinkList*)((nint)value + 8), index);
        // For a dict this is the pair's value, not the pair.
        return (*(int*)((nint)value + 4) == 5) ? *(CCC.JsonValue**)((nint)element + 4) : (CCC.JsonValue*)element;
    }

    internal static unsafe sbyte* JsonDictKeyAt(CCC.JsonDict* dict, uint index)
    {
        // There is no range check: index must be below the dict's count.
        return StringChars(*(CCC.String**)ListAt((CCC.InnerLinkList*)((nint)dict + 8), index));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool NativeEquals(sbyte* text, sbyte* other)
    {
        // Compares NUL-terminated bytes. "ab" against "abc" stops at the first NUL, and 0 is not
        // 'c', so the result is false.
        while (*text != 0 && *text == *other)
        {
            text++;
            other++;
        }
        return *text == *other;
    }

    internal static unsafe partial CCC.JsonValue* JsonDictGet(CCC.JsonDict* dict, sbyte* key)
    {
        uint count = JsonValueCount((CCC.JsonValue*)dict);
        for (uint index = 0u; index < count; index++)
        {
            // A linear search where the first match wins. JsonDictSet keeps keys unique, so there
            // is only one match.
            if (NativeEquals(JsonDictKeyAt(dict, index), key))
            {
                return JsonValueAt((CCC.JsonValue*)dict, index);
            }
        }
        return null;
    }

    internal static unsafe partial void JsonDictSet(CCC.JsonDict* dict, sbyte* key, CCC.JsonValue* value)
    {
        // A key that is there already gets the new value in its place; the dict owns the value.
        CCC.InnerLinkList* list = (CCC.InnerLinkList*)((nint)dict + 8);
        for (uint index = 0u; index < ListCount(list); index++)
        {
            void* pair = ListAt(list, index);
            if (NativeEquals(StringChars(*(CCC.String**)pair), key))
            {
                // The old value is deleted before the new one is stored. The value already held
                // under this key must never be passed in again.
                DeleteJsonValue(*(CCC.JsonValue**)((nint)pair + 4));
                *(CCC.JsonValue**)((nint)pair + 4) = value;
                return;
            }
        }
        // A new key is appended, so keys keep insertion order. JsonWrite writes them in that
        // order.
        void* added = @new(8u);
        *(CCC.String**)added = StringInit((CCC.String*)@new(8u), key);
        *(CCC.JsonValue**)((nint)added + 4) = value;
        ListAppend(list, added);
    }

    internal static unsafe partial CCC.JsonDict* JsonDictCopy(CCC.JsonDict* target, CCC.JsonDict* source)
    {
        uint count = JsonValueCount((CCC.JsonValue*)source);
        for (uint index = 0u; index < count; index++)
        {
            // Values are deep-copied. A key the target already has gets the source's value.
            JsonDictSet(target, JsonDictKeyAt(source, index), JsonValueCopy(JsonValueAt((CCC.JsonValue*)source, index)));
        }
        return target;
    }

    internal static unsafe CCC.JsonValue* JsonValueCopy(CCC.JsonValue* value)
    {
        int kind = *(int*)((nint)value + 4);
        if (kind == 3)
        {
            return (CCC.JsonValue*)JsonStringInit((CCC.JsonString*)@new(12u), JsonValueGetChars(value));
        }
        // Only bools and ints carry data at +8; every other kind gets 0.
        CCC.JsonValue* copy = JsonScalarInit(NewJsonValue(kind), kind, (kind == 0 || kind == 1) ? *(int*)((nint)value + 8) : 0);
        // Dict entries are copied through JsonDictSet, each key and value anew.
        if (kind == 5)
        {
            JsonDictCopy((CCC.JsonDict*)copy, (CCC.JsonDict*)value);
        }
        // This loop runs only for arrays; elements are copied recursively in order.
        for (uint index = 0u; kind == 2 && index < JsonValueCount(value); index++)
        {
            ListAppend((CCC.InnerLinkList*)((nint)copy + 8), JsonValueCopy(JsonValueAt(value, index)));
        }
        return copy;
    }

    internal static unsafe partial CCC.String* JsonValueGetString(CCC.JsonValue* value)
    {
        // Returns null both for a null value and for a value that is not a string.
        return (value != null && IsJsonString(value)) ? JsonStringValue((CCC.JsonString*)value) : null;
    }

    internal static unsafe partial sbyte* JsonValueGetChars(CCC.JsonValue* value)
    {
        CCC.String* text = JsonValueGetString(value);
        return text == null ? null : StringChars(text);
    }

    internal static unsafe partial int JsonValueGetOr(CCC.JsonValue* value, int fallback)
    {
        // A missing value or one of another kind gives the fallback; a bool stored under an int
        // setting reads as the fallback.
        return (value != null && *(int*)((nint)value + 4) == 1) ? *(int*)((nint)value + 8) : fallback;
    }

    internal static unsafe partial bool JsonValueGetOr(CCC.JsonValue* value, bool fallback)
    {
        // Any nonzero data reads as true.
        return (value != null && *(int*)((nint)value + 4) == 0) ? *(int*)((nint)value + 8) != 0 : fallback;
    }

    internal static unsafe partial bool JsonStringEquals(CCC.JsonString* value, CCC.String* text)
    {
        return NativeEquals(StringChars(JsonStringValue(value)), StringChars(text));
    }

    /// <summary>
    /// Reads one JSON value at pos, skipping white space around it; null on a format error.
    /// </summary>
    internal static unsafe CCC.JsonValue* JsonParse(string text, ref int pos)
    {
        while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
        // Input that is only white space gives null.
        if (pos >= text.Length)
        {
            return null;
        }
        char ch = text[pos];
        CCC.JsonValue* value = null;
        if (ch == '{' || ch == '[')
        {
            value = NewJsonValue(ch == '{' ? 5 : 2);
            char close = ch == '{' ? '}' : ']';
            pos++;
            while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
            bool first = true;
            while (pos < text.Length && text[pos] != close)
            {
                // After the first item a comma is required. "[1,]" fails: after the comma, ']'
                // parses as an empty word, which gives null.
                if (!first && text[pos++] != ',')
                {
                    DeleteJsonValue(value);
                    return null;
                }
                first = false;
                string key = null;
                if (ch == '{')
                {
                    while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
                    key = JsonParseString(text, ref pos);
                    while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
                    // A dict key must be a quoted string followed by ':'.
                    if (key == null || pos >= text.Length || text[pos++] != ':')
                    {
                        DeleteJsonValue(value);
                        return null;
                    }
                }
                // Nested containers recurse, so nesting depth is limited by the stack.
                CCC.JsonValue* item = JsonParse(text, ref pos);
                if (item == null)
                {
                    DeleteJsonValue(value);
                    return null;
                }
                // A repeated key replaces the earlier value through JsonDictSet.
                if (key != null)
                {
                    sbyte* name = ToNativeUtf8(key);
                    JsonDictSet((CCC.JsonDict*)value, name, item);
                    delete(name);
                }
                else
                {
                    ListAppend((CCC.InnerLinkList*)((nint)value + 8), item);
                }
                while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
            }
            // Input that ends before the closing bracket is a format error, and the partly built
            // container is freed.
            if (pos >= text.Length)
            {
                DeleteJsonValue(value);
                return null;
            }
            pos++;
        }
        else if (ch == '"')
        {
            string chars = JsonParseString(text, ref pos);
            value = chars == null ? null : NewJsonString(chars);
        }
        else
        {
            // A bare word runs over letters, digits and '-'. "1.5" reads as "1" and stops at '.',
            // which then fails as a missing comma or bracket.
            int start = pos;
            while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '-')) pos++;
            string word = text.Substring(start, pos - start);
            int number;
            if (word == "true" || word == "false")
            {
                value = JsonScalarInit(NewJsonValue(0), 0, word == "true" ? 1 : 0);
            }
            else if (word == "null")
            {
                value = NewJsonValue(4);
            }
            else if (int.TryParse(word, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out number))
            {
                value = JsonScalarInit(NewJsonValue(1), 1, number);
            }
        }
        while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
        return value;
    }

    internal static string JsonParseString(string text, ref int pos)
    {
        // pos must be on the opening quote.
        if (pos >= text.Length || text[pos] != '"')
        {
            return null;
        }
        StringBuilder result = new StringBuilder();
        for (pos++; pos < text.Length; pos++)
        {
            char ch = text[pos];
            if (ch == '"')
            {
                // On return, pos is just past the closing quote.
                pos++;
                return result.ToString();
            }
            if (ch != '\\')
            {
                result.Append(ch);
                continue;
            }
            // A backslash as the last character is an error.
            if (++pos >= text.Length)
            {
                return null;
            }
            // The two tables match by position: 'n' at index 5 maps to '\n' at index 5.
            int at = "\"\\/bfnrt".IndexOf(text[pos]);
            if (at >= 0)
            {
                result.Append("\"\\/\b\f\n\r\t"[at]);
            }
            else if (text[pos] == 'u' && pos + 4 < text.Length && ushort.TryParse(text.Substring(pos + 1, 4), System.Globalization.NumberStyles.HexNumber, null, out ushort code))
            {
                result.Append((char)code);
                // This leaves pos on the last hex digit, and the loop's pos++ moves past it.
                pos += 4;
            }
            else
            {
                return null;
            }
        }
        // A string without a closing quote is an error.
        return null;
    }

    internal static unsafe void JsonWrite(StringBuilder output, CCC.JsonValue* value, int indent)
    {
        int kind = *(int*)((nint)value + 4);
        // Scalars and strings have count 0 and return from the switch before the count is used.
        uint count = JsonValueCount(value);
        switch (kind)
        {
            case 0:
                output.Append(*(int*)((nint)value + 8) != 0 ? "true" : "false");
                return;
            case 1:
                output.Append(*(int*)((nint)value + 8));
                return;
            case 3:
                JsonWriteString(output, FromNativeUtf8(JsonValueGetChars(value)));
                return;
            case 4:
                output.Append("null");
                return;
        }
        output.Append(kind == 5 ? '{' : '[');
        for (uint index = 0u; index < count; index++)
        {
            // Each element goes on its own line, indented two spaces per level. {"a": 1} at indent
            // 0 is written as "{\n  \"a\": 1\n}".
            output.Append(index == 0u ? "\n" : ",\n").Append(' ', (indent + 1) * 2);
            if (kind == 5)
            {
                JsonWriteString(output, FromNativeUtf8(JsonDictKeyAt((CCC.JsonDict*)value, index)));
                output.Append(": ");
            }
            JsonWrite(output, JsonValueAt(value, index), indent + 1);
        }
        // An empty container stays on one line, as {} or [].
        if (count != 0u)
        {
            output.Append('\n').Append(' ', indent * 2);
        }
        output.Append(kind == 5 ? '}' : ']');
    }

    internal static void JsonWriteString(StringBuilder output, string text)
    {
        output.Append('"');
        foreach (char ch in text)
        {
            // Quote, backslash and the five named controls use short escapes; the two tables must
            // stay in the same order.
            int at = "\"\\\b\f\n\r\t".IndexOf(ch);
            if (at >= 0)
            {
                output.Append('\\').Append("\"\\bfnrt"[at]);
            }
            else if (ch < ' ')
            {
                output.Append("\\u").Append(((int)ch).ToString("x4"));
            }
            else
            {
                output.Append(ch);
            }
        }
        output.Append('"');
    }
}
