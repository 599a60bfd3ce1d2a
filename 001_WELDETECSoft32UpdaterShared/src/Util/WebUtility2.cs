/*
 * Converts text to and from HTML character references and adds query strings to URLs. PhpEncode
 * walks the UTF-8 bytes of a string. It passes one- and two-byte sequences through HtmlEncode, and
 * writes three- and four-byte sequences as a computed decimal code point between two strings from
 * n.bm. The string overloads of HtmlEncode and HtmlDecode return the input unchanged when nothing
 * needs converting; otherwise they hand off to the TextWriter overloads. HtmlDecode resolves named
 * references through the nested HtmlEntities table, which is built once in its static constructor.
 * AppendQueryStringToURL attaches what BuildQueryString produces to the URL, with a separator
 * chosen by whether the URL already holds a '?'.
 */
namespace WELDETEC.Soft32Updater.Shared.Util
{
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.Text;

    public static partial class WebUtility2
    {
        /// <summary>
        /// These characters end the reference scan in HtmlDecode. A ';' closes a reference; a
        /// '&amp;' found first means the earlier '&amp;' starts no reference.
        /// </summary>
        private static readonly char[] EntityDelimiters;

        static WebUtility2()
        {
            EntityDelimiters = new char[] { ';', '&' };
        }

        /// <summary>
        /// Each UTF-8 lead byte sets the sequence length: below 128 is one byte, 192–223 starts
        /// two, 224–239 three, 240–247 four. Bytes from 128 to 191 reached directly, and lead bytes
        /// from 248 on, produce no output. Null or empty input is returned as it is.
        /// </summary>
        public static string PhpEncode(string utf8Str)
        {
            if (string.IsNullOrEmpty(utf8Str))
            {
                return utf8Str;
            }

            // encodeAscii is fixed at true, so every ASCII byte goes through HtmlEncode.
            bool encodeAscii = true;
            // This is a first guess at capacity, half again the input's char count; the builder
            // grows past it as needed.
            System.Text.StringBuilder result = new System.Text.StringBuilder(utf8Str.Length + utf8Str.Length / 2);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(utf8Str);
            for (int index = 0; index < bytes.Length; index++)
            {
                // The char cast is meaningful only for bytes below 128, where a UTF-8 byte equals
                // its ASCII character.
                char current = (char)bytes[index];
                byte lead = bytes[index];
                if (lead < 128)
                {
                    if (encodeAscii)
                    {
                        result.Append(HtmlEncode(current.ToString()));
                    }
                    else
                    {
                        result.Append(current);
                    }
                }
                else if (lead >= 192)
                {
                    if (lead < 224)
                    {
                        // A two-byte sequence (U+0080–U+07FF) is decoded back to one char so
                        // HtmlEncode can judge it. For example 'é' is C3 A9, which becomes char
                        // 233 and is written as "&#233;", while chars above 255 pass through
                        // unchanged.
                        string encoded = HtmlEncode(System.Text.Encoding.UTF8.GetString(bytes, index, 2));
                        result.Append(encoded);
                        // The loop's own increment then skips the single continuation byte.
                        index++;
                    }
                    else if (lead < 240)
                    {
                        // Encoding.UTF8.GetBytes on a string emits only complete sequences, so
                        // index + 2 stays within the array.
                        byte second = bytes[index + 1];
                        byte third = bytes[index + 2];
                        // The code point is the low 4 bits of the lead plus the low 6 bits of each
                        // following byte. For '€', E2 82 AC gives 2×4096 + 2×64 + 44 = 8364.
                        int codePoint = (15 & lead) * 4096 + (63 & second) * 64 + (63 & third);
                        // The code point is written in decimal between two strings from n.bm; the
                        // four-byte branch below writes it the same way.
                        result.Append(n.bm(-1505852643)).Append(codePoint).Append(n.bm(-1505852654));
                        index += 2;
                    }
                    else if (lead < 248)
                    {
                        byte second = bytes[index + 1];
                        byte third = bytes[index + 2];
                        byte fourth = bytes[index + 3];
                        // 262144 is 2^18, the weight of the lead's bits. For example F0 9F 98 80
                        // gives 0×262144 + 31×4096 + 24×64 + 0 = 128512, which is U+1F600.
                        int codePoint = (15 & lead) * 262144 + (63 & second) * 4096 + (63 & third) * 64 + (63 & fourth);
                        result.Append(n.bm(-1505852643)).Append(codePoint).Append(n.bm(-1505852654));
                        index += 3;
                    }
                }
            }
            return result.ToString();
        }

        public static string HtmlEncode(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // The index is only tested against -1; the writer overload re-encodes from position 0.
            int firstToEncode = IndexOfCharToEncode(value, 0);
            if (firstToEncode == -1)
            {
                return value;
            }
            // The invariant culture keeps the writer's formatting independent of the current
            // thread culture.
            System.IO.StringWriter writer = new System.IO.StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            HtmlEncode(value, writer);
            return writer.ToString();
        }

        /// <summary>
        /// Writes value to output with the characters HTML gives a meaning to, and those from
        /// 160 to 255, written as character references. A null value writes nothing.
        /// </summary>
        public static void HtmlEncode(string value, System.IO.TextWriter output)
        {
            // The null check on value runs before the check on output, so a null value with a null
            // writer returns without throwing.
            if (value == null)
            {
                return;
            }
            if (output == null)
            {
                throw new System.ArgumentNullException("output");
            }
            foreach (char current in value)
            {
                switch (current)
                {
                    case '<':
                        output.Write("&lt;");
                        break;
                    case '>':
                        output.Write("&gt;");
                        break;
                    case '"':
                        output.Write("&quot;");
                        break;
                    case '&':
                        output.Write("&amp;");
                        break;
                    default:
                        // An apostrophe and chars from 160 to 255 become decimal references, for
                        // example '©' (169) becomes "&#169;". Invariant number format keeps the
                        // digits ASCII.
                        if (IsWrittenAsNumber(current))
                        {
                            output.Write("&#");
                            output.Write(((int)current).ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
                            output.Write(';');
                        }
                        else
                        {
                            output.Write(current);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// The index of the first character from startIndex on that HtmlEncode changes, or -1.
        /// </summary>
        private static int IndexOfCharToEncode(string value, int startIndex)
        {
            for (int index = startIndex; index < value.Length; index++)
            {
                char current = value[index];
                // This test must match the switch and IsWrittenAsNumber in HtmlEncode. If they
                // drift apart, HtmlEncode(string) can return unchanged text that the writer
                // overload would have altered.
                if (current == '<' || current == '>' || current == '"' || current == '&' || IsWrittenAsNumber(current))
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// The characters HtmlEncode writes as a numeric character reference.
        /// </summary>
        private static bool IsWrittenAsNumber(char current)
        {
            return current == '\'' || (current >= 160 && current < 256);
        }

        public static string HtmlDecode(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            // Without a '&' there is nothing to decode, so the same instance is returned and no
            // writer is allocated.
            if (value.IndexOf('&') < 0)
            {
                return value;
            }
            System.IO.StringWriter writer = new System.IO.StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            HtmlDecode(value, writer);
            return writer.ToString();
        }

        public static void HtmlDecode(string value, System.IO.TextWriter output)
        {
            // As in HtmlEncode, a null value returns before output is checked.
            if (value == null)
            {
                return;
            }
            if (output == null)
            {
                throw new System.ArgumentNullException(n.bm(-1505852630));
            }
            if (value.IndexOf('&') < 0)
            {
                output.Write(value);
                return;
            }
            for (int length = value.Length, index = 0; index < length; index++)
            {
                char current = value[index];
                if (current == '&')
                {
                    // The search starts just after the '&'. end > 0 holds for any match, so only
                    // -1 fails. When a '&' or nothing comes next, this '&' is written as a
                    // literal: "a & b &amp;" keeps the first '&' and decodes the second.
                    int end = value.IndexOfAny(EntityDelimiters, index + 1);
                    if (end > 0 && value[end] == ';')
                    {
                        // This is the text between '&' and ';', for example "amp" for "&amp;" or
                        // "#x41" for "&#x41;".
                        string entity = value.Substring(index + 1, end - index - 1);
                        // Numeric references: "&#65;" and "&#x41;" both give 'A'. ushort limits
                        // values to 0–65535.
                        if (entity.Length > 1 && entity[0] == '#')
                        {
                            // TryParse leaves code at 0 when parsing fails or the value is over
                            // 65535.
                            ushort code;
                            if (entity[1] == 'x' || entity[1] == 'X')
                            {
                                // For "&#x41;", Substring(2) is "41", which parsed as hex gives
                                // 65.
                                ushort.TryParse(entity.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier,
                                        System.Globalization.NumberFormatInfo.InvariantInfo, out code);
                            }
                            else
                            {
                                // For "&#65;", Substring(1) is "65", which gives 65, that is 'A'.
                                ushort.TryParse(entity.Substring(1), System.Globalization.NumberStyles.Integer, System.Globalization.NumberFormatInfo.InvariantInfo, out code);
                            }
                            // A zero, from a failed parse or from "&#0;", leaves index alone. The
                            // '&' is then written and the rest of the reference is copied char by
                            // char, so "&#xZZ;" comes out verbatim.
                            if (code != 0)
                            {
                                current = (char)code;
                                // Setting index to the ';' makes the loop's increment resume just
                                // past the reference.
                                index = end;
                            }
                        }
                        else
                        {
                            // For named references index moves past ';' before the lookup. An
                            // unknown name is therefore written back whole as "&name;" and not
                            // rescanned.
                            index = end;
                            // Lookup returns '\0' for a name not in the table. Names compare
                            // ordinally, so "AMP" does not match "amp".
                            char named = HtmlEntities.Lookup(entity);
                            if (named != 0)
                            {
                                current = named;
                            }
                            else
                            {
                                output.Write('&');
                                output.Write(entity);
                                output.Write(';');
                                // continue skips the write at the loop's end, which would add the
                                // stale '&' again.
                                continue;
                            }
                        }
                    }
                }
                // This is reached for ordinary chars, for a '&' that begins no complete reference,
                // and for a decoded reference.
                output.Write(current);
            }
        }

        public static string AppendQueryStringToURL(string URL, NameValueCollection queryStringItems)
        {
            // A null or empty URL throws; a null or empty collection returns the URL unchanged.
            if (string.IsNullOrEmpty(URL))
            {
                throw new System.ArgumentNullException(n.bm(-1505852573));
            }
            if (queryStringItems == null || queryStringItems.Count == 0)
            {
                return URL;
            }
            string result;
            string query = BuildQueryString(queryStringItems);
            // The last '?' picks the joiner. n.bm(-1505852551) is used when there is none, and
            // n.bm(-1505852559) otherwise, which is also the separator BuildQueryString puts
            // between pairs.
            int questionMark = URL.LastIndexOf('?');
            if (questionMark < 0)
            {
                result = URL + n.bm(-1505852551) + query;
            }
            else
            {
                result = URL + n.bm(-1505852559) + query;
            }
            return result;
        }

        private static string BuildQueryString(NameValueCollection items)
        {
            List<string> pairs = new List<string>();
            foreach (string key in items)
            {
                // A key with several values gives one pair per value, in the collection's order.
                foreach (string value in items.GetValues(key))
                {
                    // Only the value is escaped with Uri.EscapeDataString; the key is written as
                    // it is. The two are joined by n.bm(-1505853303).
                    pairs.Add(key + n.bm(-1505853303) + System.Uri.EscapeDataString(value));
                }
            }
            return string.Join(n.bm(-1505852559), pairs.ToArray());
        }

        /// <summary>
        /// Maps reference names to chars for HtmlDecode. In each definition string, position 0 is
        /// the decoded char, position 1 is skipped, and the name runs from position 2 on.
        /// </summary>
        private static class HtmlEntities
        {
            /// <summary>
            /// Only BuildLookup reads this array, during static construction.
            /// </summary>
            private static string[] EntityDefinitions;
            private static readonly Dictionary<string, char> EntityLookup;

            static HtmlEntities()
            {
                EntityDefinitions = new string[]
                {
                    n.bm(-1505848610), n.bm(-1505848621), n.bm(-1505848601), n.bm(-1505848584),
                    n.bm(-1505848817), n.bm(-1505848830), n.bm(-1505848809), n.bm(-1505848791),
                    n.bm(-1505848774), n.bm(-1505848756), n.bm(-1505848737), n.bm(-1505848749),
                    n.bm(-1505848734), n.bm(-1505848713), n.bm(-1505848437), n.bm(-1505848420),
                    n.bm(-1505848431), n.bm(-1505848413), n.bm(-1505848393), n.bm(-1505848373),
                    n.bm(-1505848353), n.bm(-1505848368), n.bm(-1505848348), n.bm(-1505848329),
                    n.bm(-1505848568), n.bm(-1505848547), n.bm(-1505848529), n.bm(-1505848543),
                    n.bm(-1505848526), n.bm(-1505848507), n.bm(-1505848489), n.bm(-1505848472),
                    n.bm(-1505848451), n.bm(-1505849201), n.bm(-1505849186), n.bm(-1505849199),
                    n.bm(-1505849184), n.bm(-1505849165), n.bm(-1505849150), n.bm(-1505849131),
                    n.bm(-1505849113), n.bm(-1505849098), n.bm(-1505849333), n.bm(-1505849315),
                    n.bm(-1505849297), n.bm(-1505849282), n.bm(-1505849295), n.bm(-1505849280),
                    n.bm(-1505849262), n.bm(-1505849241), n.bm(-1505849226), n.bm(-1505848951),
                    n.bm(-1505848933), n.bm(-1505848916), n.bm(-1505848928), n.bm(-1505848909),
                    n.bm(-1505848894), n.bm(-1505848875), n.bm(-1505848857), n.bm(-1505848842),
                    n.bm(-1505849077), n.bm(-1505849059), n.bm(-1505849044), n.bm(-1505849025),
                    n.bm(-1505849010), n.bm(-1505849024), n.bm(-1505849003), n.bm(-1505848988),
                    n.bm(-1505848970), n.bm(-1505847672), n.bm(-1505847653), n.bm(-1505847638),
                    n.bm(-1505847620), n.bm(-1505847601), n.bm(-1505847616), n.bm(-1505847598),
                    n.bm(-1505847580), n.bm(-1505847561), n.bm(-1505847802), n.bm(-1505847783),
                    n.bm(-1505847765), n.bm(-1505847748), n.bm(-1505847729), n.bm(-1505847714),
                    n.bm(-1505847728), n.bm(-1505847707), n.bm(-1505847687), n.bm(-1505847416),
                    n.bm(-1505847397), n.bm(-1505847382), n.bm(-1505847364), n.bm(-1505847345),
                    n.bm(-1505847360), n.bm(-1505847341), n.bm(-1505847326), n.bm(-1505847307),
                    n.bm(-1505847548), n.bm(-1505847530), n.bm(-1505847509), n.bm(-1505847494),
                    n.bm(-1505847476), n.bm(-1505847487), n.bm(-1505847446), n.bm(-1505847433),
                    n.bm(-1505848162), n.bm(-1505848151), n.bm(-1505848140), n.bm(-1505848125),
                    n.bm(-1505848082), n.bm(-1505848069), n.bm(-1505848316), n.bm(-1505848301),
                    n.bm(-1505848260), n.bm(-1505848247), n.bm(-1505848210), n.bm(-1505848195),
                    n.bm(-1505847926), n.bm(-1505847913), n.bm(-1505847902), n.bm(-1505847857),
                    n.bm(-1505847850), n.bm(-1505847831), n.bm(-1505847816), n.bm(-1505848053),
                    n.bm(-1505848048), n.bm(-1505848029), n.bm(-1505848016), n.bm(-1505847971),
                    n.bm(-1505847958), n.bm(-1505847949), n.bm(-1505846656), n.bm(-1505846639),
                    n.bm(-1505846594), n.bm(-1505846581), n.bm(-1505846572), n.bm(-1505846557),
                    n.bm(-1505846772), n.bm(-1505846759), n.bm(-1505846722), n.bm(-1505846707),
                    n.bm(-1505846694), n.bm(-1505846681), n.bm(-1505846670), n.bm(-1505846369),
                    n.bm(-1505846362), n.bm(-1505846343), n.bm(-1505846328), n.bm(-1505846309),
                    n.bm(-1505846304), n.bm(-1505846285), n.bm(-1505846528), n.bm(-1505846485),
                    n.bm(-1505846476), n.bm(-1505846459), n.bm(-1505846422), n.bm(-1505846405),
                    n.bm(-1505847160), n.bm(-1505847143), n.bm(-1505847134), n.bm(-1505847095),
                    n.bm(-1505847086), n.bm(-1505847069), n.bm(-1505847282), n.bm(-1505847267),
                    n.bm(-1505847260), n.bm(-1505847245), n.bm(-1505847232), n.bm(-1505847215),
                    n.bm(-1505847170), n.bm(-1505846901), n.bm(-1505846892), n.bm(-1505846879),
                    n.bm(-1505846838), n.bm(-1505846825), n.bm(-1505846816), n.bm(-1505847027),
                    n.bm(-1505847018), n.bm(-1505847007), n.bm(-1505846968), n.bm(-1505846953),
                    n.bm(-1505846914), n.bm(-1505845623), n.bm(-1505845614), n.bm(-1505845569),
                    n.bm(-1505845562), n.bm(-1505845551), n.bm(-1505845510), n.bm(-1505845753),
                    n.bm(-1505845742), n.bm(-1505845697), n.bm(-1505845690), n.bm(-1505845675),
                    n.bm(-1505845634), n.bm(-1505845369), n.bm(-1505845358), n.bm(-1505845343),
                    n.bm(-1505845300), n.bm(-1505845285), n.bm(-1505845274), n.bm(-1505845261),
                    n.bm(-1505845474), n.bm(-1505845459), n.bm(-1505845448), n.bm(-1505845433),
                    n.bm(-1505845422), n.bm(-1505845379), n.bm(-1505846136), n.bm(-1505846123),
                    n.bm(-1505846082), n.bm(-1505846069), n.bm(-1505846058), n.bm(-1505846045),
                    n.bm(-1505846030), n.bm(-1505846271), n.bm(-1505846226), n.bm(-1505846213),
                    n.bm(-1505846206), n.bm(-1505846161), n.bm(-1505846150), n.bm(-1505845881),
                    n.bm(-1505845868), n.bm(-1505845851), n.bm(-1505845836), n.bm(-1505845819),
                    n.bm(-1505845806), n.bm(-1505845789), n.bm(-1505846006), n.bm(-1505845989),
                    n.bm(-1505845978), n.bm(-1505845965), n.bm(-1505845950), n.bm(-1505845905),
                    n.bm(-1505845890), n.bm(-1505845903), n.bm(-1505852770), n.bm(-1505852753),
                    n.bm(-1505852742), n.bm(-1505852727), n.bm(-1505852716), n.bm(-1505852703),
                    n.bm(-1505852920), n.bm(-1505852905), n.bm(-1505852894), n.bm(-1505852849),
                    n.bm(-1505852840), n.bm(-1505852829), n.bm(-1505852534), n.bm(-1505852519),
                    n.bm(-1505852508), n.bm(-1505852491), n.bm(-1505852452), n.bm(-1505852439),
                    n.bm(-1505852432)
                };
                // This must follow the array assignment, because BuildLookup reads
                // EntityDefinitions.
                EntityLookup = BuildLookup();
            }

            private static Dictionary<string, char> BuildLookup()
            {
                Dictionary<string, char> lookup = new Dictionary<string, char>(System.StringComparer.Ordinal);
                foreach (string definition in EntityDefinitions)
                {
                    // Dictionary.Add throws on a duplicate name, which would surface as a
                    // TypeInitializationException on first use of HtmlEntities.
                    lookup.Add(definition.Substring(2), definition[0]);
                }
                return lookup;
            }

            public static char Lookup(string entity)
            {
                char value;
                // On a miss, TryGetValue leaves value at '\0', which HtmlDecode reads as "not
                // found".
                EntityLookup.TryGetValue(entity, out value);
                return value;
            }
        }
    }
}
