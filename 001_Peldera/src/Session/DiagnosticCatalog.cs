/*
 * Turns binary diagnostic records into JSON text, using a catalog of record layouts parsed from
 * source-like text. SetCatalog parses that text once: #define lines give each name a hexadecimal
 * type number, and other lines pair that name with a quoted list of argument type codes and the
 * argument names, filling a map from type number to name and typed arguments. DecodeToJson looks
 * the type up in that map, reads the arguments from the byte array in catalog order through
 * Packet, and emits one flat JSON object with _time, _type and one key per argument.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Peldera.Session {
    class DiagnosticCatalog {
        public const string LoggingCategory = "DiagnosticCatalog";

        /// <summary>
        /// Kind of one argument: ParseArgType picks the member from a catalog code, and
        /// DecodeToJson switches on it to choose which Packet read to make and how to write the
        /// value.
        /// </summary>
        private enum ArgInfoType {
            BOOL_TYPE = 0x00,
            UINT8_TYPE = 0x01,
            UINT16_TYPE = 0x02,
            UINT32_TYPE = 0x03,
            FLOAT16_TYPE = 0x04,
            FLOAT32_TYPE = 0x05,
            FLOAT64_TYPE = 0x06,
            TIME4_TYPE = 0x07,
            TIME6_TYPE = 0x08,
            DURATION4_TYPE = 0x09,
            DURATION6_TYPE = 0x0A,
            BENCHMARK_TYPE = 0x0B,
            STRING_TYPE = 0x0C,
            UTF8_TYPE = 0x0D
        };

        private class ArgInfo {
            internal String name;
            internal ArgInfoType type;
        }

        /// <summary>
        /// Layout of one record type: its number, the lower-cased name written as _type, and the
        /// arguments in the order their bytes appear.
        /// </summary>
        private class DiagnosticInfo {
            internal UInt16 type;
            internal String typeName;
            internal ArgInfo[] argsInfo;
        }

        /// <summary>
        /// Type number to layout. It stays empty until SetCatalog replaces it, so DecodeToJson
        /// throws for every type before that.
        /// </summary>
        private Dictionary<UInt16, DiagnosticInfo> _infoByType;

        /// <summary>
        /// Splits a usage line on commas but keeps the first quoted format string as one token:
        /// commas between the first two quotes become ';', then every space is removed. Example:
        /// diag(DIAGNOSTICS_POWER, "u2,b", volts, &amp;on); gives the tokens diag(DIAGNOSTICS_POWER
        /// then "u2;b" then volts then &amp;on);.
        /// </summary>
        private static String[] SplitIntoParts(String line) {
            int quote1Index = line.IndexOf("\"");
            int content1Index = quote1Index + 1;
            int quote2Index = line.IndexOf("\"", content1Index);
            StringBuilder sb = new StringBuilder(line);
            sb.Replace(',', ';', content1Index, quote2Index - content1Index);
            sb.Replace(" ", "");
            return sb.ToString().Split(new Char[] { ',' });
        }

        /// <summary>
        /// Returns the text after the first DIAGNOSTICS_ in lower case, ignoring anything before
        /// the prefix, so diag(DIAGNOSTICS_POWER gives power. Definition lines and usage lines both
        /// pass through here, which is how their names match.
        /// </summary>
        private static String ParseName(String part) {
            String prefix = "DIAGNOSTICS_";
            int prefixIndex = part.IndexOf(prefix);
            String body = part.Substring(prefixIndex + prefix.Length);
            return body.ToLower();
        }

        /// <summary>
        /// Expects the opening quote at index 0 and returns the text up to the next quote: "u2;b"
        /// gives u2;b, and "" gives an empty string, meaning the record has no arguments.
        /// </summary>
        private static String ParseFormat(String part) {
            int closeIndex = part.IndexOf('"', 1, part.Length - 1);
            String body = part.Substring(1, closeIndex - 1);
            return body;
        }

        /// <summary>
        /// Cuts at the first ')' and drops every '&amp;', so &amp;on); becomes on while volts stays
        /// as it is.
        /// </summary>
        private static String ParseArgName(String part) {
            int closeIndex = part.IndexOf(")");
            if (closeIndex != -1) {
                part = part.Substring(0, closeIndex);
            }
            return part.Replace("&", "");
        }

        /// <summary>
        /// Any unknown code throws, and the catch in LoadCatalogFromString then drops the whole
        /// line.
        /// </summary>
        private static ArgInfoType ParseArgType(String part) {
            if (part == "b") {
                return ArgInfoType.BOOL_TYPE;
            }
            else if (part == "u1") {
                return ArgInfoType.UINT8_TYPE;
            }
            else if (part == "u2") {
                return ArgInfoType.UINT16_TYPE;
            }
            else if (part == "u4") {
                return ArgInfoType.UINT32_TYPE;
            }
            else if (part == "f2") {
                return ArgInfoType.FLOAT16_TYPE;
            }
            else if (part == "f4") {
                return ArgInfoType.FLOAT32_TYPE;
            }
            else if (part == "f8") {
                return ArgInfoType.FLOAT64_TYPE;
            }
            else if (part == "t4") {
                return ArgInfoType.TIME4_TYPE;
            }
            else if (part == "t6") {
                return ArgInfoType.TIME6_TYPE;
            }
            else if (part == "d4") {
                return ArgInfoType.DURATION4_TYPE;
            }
            else if (part == "d6") {
                return ArgInfoType.DURATION6_TYPE;
            }
            else if (part == "m") {
                return ArgInfoType.BENCHMARK_TYPE;
            }
            else if (part == "s0") {
                return ArgInfoType.STRING_TYPE;
            }
            else if (part == "s1") {
                return ArgInfoType.UTF8_TYPE;
            }
            else {
                throw new Exception("Unexpected Diagnostic Arg Type");
            }
        }

        /// <summary>
        /// Parses the catalog line by line. A usage line must come after the #define for its name,
        /// or it throws. Each failure is logged and drops only that line, so the rest still load. A
        /// later definition of the same name, or a later layout for the same number, replaces the
        /// earlier one.
        /// </summary>
        private static Dictionary<UInt16, DiagnosticInfo> LoadCatalogFromString(String content) {
            Dictionary<String, UInt16> types = new Dictionary<String, UInt16>();
            Dictionary<UInt16, DiagnosticInfo> infoByType = new Dictionary<UInt16, DiagnosticInfo>();

            // Splitting on '\r' and '\n' separately turns each CRLF into an extra empty entry,
            // which the length check skips.
            string[] lines = content.Split(new Char[] { '\r', '\n' });
            foreach (string line in lines) {
                try {
                    if (line.Length <= 0) {
                        continue;
                    }
                    else if (line.Contains("#define")) {
                        String[] parts = line.Split(new Char[] { ' ' });
                        String name = ParseName(parts[1]);
                        // The second word is the name and the third a hexadecimal number: #define
                        // DIAGNOSTICS_POWER 1A maps power to 26.
                        UInt16 type = Convert.ToUInt16(parts[2], 16);
                        types[name] = type;
                    }
                    else {
                        String[] parts = SplitIntoParts(line);
                        String name = ParseName(parts[0]);
                        UInt16 type;
                        if (!types.TryGetValue(name, out type)) {
                            throw new Exception("Unexpected Diagnostic Name");
                        }
                        String format = ParseFormat(parts[1]);
                        List<ArgInfo> argInfos = new List<ArgInfo>();
                        // An empty format leaves no arguments, so the record decodes to only _time
                        // and _type.
                        if (format.Length > 0) {
                            // Name tokens start at index 2, after the name and format tokens, and
                            // the n-th code pairs with the n-th name. Fewer names than codes makes
                            // the index run past the end and the line is dropped; extra names are
                            // ignored.
                            int pi = 2;
                            String[] argTypes = format.Split(new char[] { ';' });
                            foreach (String argType in argTypes) {
                                ArgInfo argInfo = new ArgInfo();
                                argInfo.name = ParseArgName(parts[pi++]);
                                argInfo.type = ParseArgType(argType);
                                argInfos.Add(argInfo);
                            }
                        }
                        DiagnosticInfo info = new DiagnosticInfo();
                        info.type = type;
                        info.typeName = name;
                        info.argsInfo = argInfos.ToArray();
                        infoByType[info.type] = info;
                    }
                }
                catch (Exception x) {
                    Logging.LogException(LoggingCategory, x);
                }
            }
            return infoByType;
        }

        /// <summary>
        /// Escapes a string as a JSON string literal and adds the surrounding quotes. The order
        /// matters. Every backslash first gets a backslash added. A '/' then becomes "\/".
        /// Remaining control characters become \u escapes.
        /// </summary>
        private static String ToJsonString(String s) {
            StringBuilder json = new StringBuilder(s);
            json.Replace(@"\", @"\\");
            json.Replace(@"""", @"\""");
            json.Replace(@"/", @"\/");
            json.Replace("\b", @"\b");
            json.Replace("\f", @"\f");
            json.Replace("\n", @"\n");
            json.Replace("\r", @"\r");
            json.Replace("\t", @"\t");
            for (int i = json.Length - 1; i >= 0; i--) {
                char c = json[i];
                if (c < ' ') {
                    json.Remove(i, 1);
                    json.Insert(i, String.Format("\\u{0:x4}", (int)c));
                }
            }
            return String.Format("\"{0}\"", json);
        }

        /// <summary>
        /// Zero is written as nil instead of a date; other values go through Epoch.ToDateTime and
        /// are shown with six fractional-second digits and a +00:00 suffix.
        /// </summary>
        private static String StringFromTime(double time) {
            if (time == 0) {
                return "nil";
            }

            DateTime epochTime = Epoch.ToDateTime(time);
            return String.Format("{0:yyyy-MM-dd HH:mm:ss.ffffff +00:00}", epochTime);
        }

        /// <summary>
        /// Treats the value as seconds. Example: 3725.5 gives h 1, m 2, s 5 and 500000
        /// microseconds, written 01:02:05.500000; the fraction is truncated, not rounded. Zero
        /// gives "0" instead of 00:00:00.000000.
        /// </summary>
        private static String StringFromDuration(double time) {
            if (time == 0) {
                return "0";
            }

            uint usec = (uint)((time - (uint)time) * 1e6);
            uint t = (uint)time;
            uint s = t % 60;
            uint m = (t / 60) % 60;
            uint h = (t / 3600) % 24;
            return String.Format("{0:d2}:{1:d2}:{2:d2}.{3:d6}", h, m, s, usec);
        }

        public DiagnosticCatalog() {
            _infoByType = new Dictionary<UInt16, DiagnosticInfo>();
        }

        /// <summary>
        /// Builds a new map and swaps it in whole, so layouts absent from the new text are gone;
        /// text with no usable lines leaves the catalog empty.
        /// </summary>
        public void SetCatalog(String content) {
            _infoByType = LoadCatalogFromString(content);
        }

        private DiagnosticInfo GetInfo(UInt16 type) {
            DiagnosticInfo info = null;
            if (_infoByType.TryGetValue(type, out info)) {
                return info;
            }
            else {
                return null;
            }
        }

        /// <summary>
        /// Each argument is read in catalog order with Packet calls that take no offset, so the
        /// catalog's codes must match the byte layout exactly; one wrong code shifts every later
        /// value. Example: for power with u2 volts and b on, the result has the form {"_time":
        /// "...", "_type": "power", "volts":230, "on":true}.
        /// </summary>
        public String DecodeToJson(DateTime time, UInt16 type, byte[] args) {
            DiagnosticInfo info = GetInfo(type);
            if (info == null) {
                throw new Exception("Unexpected Diagnostic Type");
            }

            StringBuilder json = new StringBuilder();
            // The time text sits inside quotes in the format string without passing through
            // ToJsonString; a time that converts to zero appears as "nil".
            json.AppendFormat(@"{{""_time"": ""{0}"", ""_type"": ""{1}""", StringFromTime(Epoch.ToDouble(time)), info.typeName);

            Packet packet = new Packet(args);
            foreach (ArgInfo ai in info.argsInfo) {
                json.AppendFormat(@", ""{0}"":", ai.name);
                switch (ai.type) {
                    case ArgInfoType.BOOL_TYPE: {
                        bool v = packet.GetBool();
                        json.Append(v ? "true" : "false");
                        break;
                    }
                    case ArgInfoType.UINT8_TYPE: {
                        byte v = packet.GetUInt8();
                        json.AppendFormat("{0}", v);
                        break;
                    }
                    case ArgInfoType.UINT16_TYPE: {
                        UInt16 v = packet.GetUInt16();
                        json.AppendFormat("{0}", v);
                        break;
                    }
                    case ArgInfoType.UINT32_TYPE: {
                        uint v = packet.GetUInt32();
                        json.AppendFormat("{0}", v);
                        break;
                    }
                    case ArgInfoType.FLOAT16_TYPE: {
                        float v = packet.GetFloat16();
                        // The values are formatted with the invariant culture, so the decimal
                        // separator is always a dot.
                        json.AppendFormat(CultureInfo.InvariantCulture, "{0}", v);
                        break;
                    }
                    case ArgInfoType.FLOAT32_TYPE: {
                        float v = packet.GetFloat32();
                        json.AppendFormat(CultureInfo.InvariantCulture, "{0}", v);
                        break;
                    }
                    case ArgInfoType.FLOAT64_TYPE: {
                        double v = packet.GetFloat64();
                        json.AppendFormat(CultureInfo.InvariantCulture, "{0}", v);
                        break;
                    }
                    // The unsigned value is widened to double for StringFromTime, and a zero time
                    // is written as the quoted string "nil".
                    case ArgInfoType.TIME4_TYPE: {
                        uint v = packet.GetUInt32();
                        json.Append(ToJsonString(StringFromTime(v)));
                        break;
                    }
                    case ArgInfoType.TIME6_TYPE: {
                        double v = packet.GetTimeInterval();
                        json.Append(ToJsonString(StringFromTime(v)));
                        break;
                    }
                    case ArgInfoType.DURATION4_TYPE: {
                        uint v = packet.GetUInt32();
                        json.Append(ToJsonString(StringFromDuration(v)));
                        break;
                    }
                    case ArgInfoType.DURATION6_TYPE: {
                        double v = packet.GetTimeInterval();
                        json.Append(ToJsonString(StringFromDuration(v)));
                        break;
                    }
                    // Three unsigned integers (calls, min, max) then two Float32 sums (total and
                    // total of squares) become a nested object; with no calls every field is 0,
                    // which avoids dividing by zero. Example: calls 2, total 6, total_sq 20 give
                    // mean 3, variance 20 / 2 - 9 = 1 and deviation 1.
                    case ArgInfoType.BENCHMARK_TYPE: {
                        uint calls = packet.GetUInt32();
                        uint min = packet.GetUInt32();
                        uint max = packet.GetUInt32();
                        double total = packet.GetFloat32();
                        double total_sq = packet.GetFloat32();
                        if (calls == 0) {
                            json.Append(@"{""call_count"":0, ""min_time"":0, ""max_time"":0, ""mean"":0, ""standard_deviation"":0}");
                        }
                        else {
                            double f_calls = calls;
                            double mean = total / f_calls;
                            double sd = 0;
                            double meansq = mean * mean;
                            double variance = (total_sq / f_calls) - meansq;
                            // Float32 rounding can leave the variance at zero or slightly below,
                            // so the deviation stays 0 instead of taking a square root of a
                            // negative number.
                            if (variance > 0) {
                                sd = Math.Sqrt(variance);
                            }
                            json.AppendFormat(CultureInfo.InvariantCulture, @"{{""call_count"":{0}, ""min_time"":{1}, ""max_time"":{2}, ""mean"":{3}, ""standard_deviation"":{4}}}", calls, min, max, mean, sd);
                        }
                        break;
                    }
                    case ArgInfoType.STRING_TYPE: {
                        string v = packet.GetString();
                        json.Append(ToJsonString(v));
                        break;
                    }
                    case ArgInfoType.UTF8_TYPE: {
                        string v = packet.GetUTF8();
                        json.Append(ToJsonString(v));
                        break;
                    }
                    default:
                        throw new Exception("Unexpected Diagnostic Arg Type");
                }
            }

            json.Append(@"}");
            Logging.Debug(LoggingCategory, String.Format("decodeToJSon {0}", json));
            return json.ToString();
        }
    }
}
