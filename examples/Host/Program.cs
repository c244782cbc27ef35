/*
 * Lets a console drive DataManInterop the way an unmanaged host would: each input line names a
 * property to read or a method to call, and reflection parses the arguments from the parameter
 * types. Event and Response callbacks arrive as pointers to EventParams or ResponseParams.
 * Describe marshals those pointers, and Data chooses how to read the attached data from the code's
 * text, either through DataTypes or through a few hand-read layouts. Fields and Text then flatten
 * each struct into name=value pairs on one output line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using DataMan.InterfaceParams;
using DataMan.Structs;
using DataMan.Utility;

namespace Host
{
    /// <summary>
    /// Does the unmanaged host's part: creates DataManInterop, takes typed lines "Method arg arg …",
    /// calls that method and prints each Event and Response callback with the data marshaled to it.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Keyed by the text form of an event or response code; the value is the managed type the
        /// callback's data pointer is marshaled to. Codes not listed here fall through to the
        /// special layouts in Data.
        /// </summary>
        private static readonly Dictionary<string, Type> DataTypes = new Dictionary<string, Type>();

        static Program()
        {
            Add(typeof(uint), "DISCONNECT CONNECTED LOGGED LOGOUT NOTICE_REMOVED");
            Add(typeof(int), "MEDIA_OPEN_FAIL");
            Add(typeof(VNP_DEVICE_AUTOSCAN_EVENT), "IPINSTALLER");
            Add(typeof(VNP_RESULT), "SETUP_AUTH_STATE RESPONSE_FAIL RESPONSE_NODATA RESPONSE_PRESET_MOVE_NODATA RESPONSE_PTZ_MAX "
                + "RESPONSE_ANOTHER_CAMERA_RUNNING RESPONSE_EXTERNAL_CONTROL_VALUE_W_B RESPONSE_EXTERNAL_CONTROL_VALUE_A_F "
                + "RESPONSE_EXTERNAL_CONTROL_VALUE_ZOOM RESPONSE_EXTERNAL_CONTROL_VALUE_IRIS RESPONSE_EXTERNAL_CONTROL_VALUE_SHUTTER "
                + "RESPONSE_EXTERNAL_CONTROL_MODE RESPONSE_ALARM_OUT_READ RESPONSE_MEDIA_OPEN");
            Add(typeof(MediaItem), "RESPONSE_AUDIO_VIDEO_DECODE RESPONSE_PLAY_EVENT");
            Add(typeof(VNP_OVERLAP_TRACK), "RESPONSE_OVERLAP_TRACK");
            Add(typeof(VNP_IV_RULE_INFO), "RESPONSE_IV_RULE_INFO_READ");
            Add(typeof(VNP_RES_TIMEZONE_INFO), "RESPONSE_INFO_READ");
            Add(typeof(VNP_IMAGE), "RESPONSE_PANORAMA_IMAGE RESPONSE_PTZ_IMAGE");
            Add(typeof(VNP_EXTERNAL_CONTROL_INFO), "RESPONSE_EXTERNAL_CONTROL_STATUS_INFO");
            Add(typeof(VNP_MANUAL_REC_CONTROL), "RESPONSE_START_RECORDING RESPONSE_STOP_RECORDING");
            Add(typeof(VNP_PTZ_POS), "RESPONSE_SET_PTZ_POS RESPONSE_GET_PTZ_POS");
        }

        private static void Add(Type type, string codes)
        {
            // Names are separated by single spaces. If a name is repeated, the indexer overwrites
            // it, so the last type given wins.
            foreach (string code in codes.Split(' ')) DataTypes[code] = type;
        }

        public static void Main(string[] args)
        {
            DataManInterop.DataManInterop interop = new DataManInterop.DataManInterop();
            // The two handlers differ only in which params struct Describe reads the pointer as.
            interop.Event += p => Console.WriteLine(Describe(p, false));
            interop.Response += p => Console.WriteLine(Describe(p, true));

            string line;
            // ReadLine returns null at end of input, which ends the loop and the host.
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    string result = Invoke(interop, line);
                    if (result != null) Console.WriteLine(result);
                }
                catch (Exception ex)
                {
                    // MethodInfo.Invoke wraps an exception thrown inside the called method in a
                    // TargetInvocationException, so the inner exception carries the useful
                    // message.
                    Console.WriteLine("error: " + (ex.InnerException ?? ex).Message);
                }
            }
        }

        /// <summary>Calls the method a line names; the overload is the one taking as many arguments as the line gives.</summary>
        public static string Invoke(DataManInterop.DataManInterop interop, string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return null;

            // Properties are tried first, so a word that names a property is read, and any further
            // words on the line are ignored.
            PropertyInfo property = typeof(DataManInterop.DataManInterop).GetProperty(words[0]);
            if (property != null) return words[0] + " = " + property.GetValue(interop);

            // Overloads are told apart only by their count of non-out parameters. If two overloads
            // share a name and that count, the first one GetMethods returns wins. For example,
            // "GetServerTime 5" matches an overload (int, out uint) because exactly one word
            // follows the name.
            MethodInfo method = typeof(DataManInterop.DataManInterop).GetMethods()
                .FirstOrDefault(m => m.Name == words[0] && m.GetParameters().Count(p => !p.IsOut) == words.Length - 1);
            if (method == null) return "no method " + words[0] + " taking " + (words.Length - 1) + " arguments";

            ParameterInfo[] parameters = method.GetParameters();
            object[] values = new object[parameters.Length];
            // i walks every parameter while next walks the words, so out parameters consume no
            // word and stay null in values.
            for (int i = 0, next = 1; i < parameters.Length; i++)
            {
                if (!parameters[i].IsOut) values[i] = Parse(words[next++], parameters[i].ParameterType);
            }
            // Invoke writes out-parameter results back into the values array, which the loop below
            // reads.
            object result = method.Invoke(interop, values);

            string text = method.Name;
            for (int i = 0; i < parameters.Length; i++)
            {
                // Byte arrays print as hex, the same format Parse accepts for byte[], so an output
                // can be pasted back as input.
                if (parameters[i].IsOut) text += " " + parameters[i].Name + "=" + (values[i] is byte[] b ? Convert.ToHexString(b) : values[i] ?? "null");
            }
            return method.ReturnType == typeof(void) ? text : text + " returns " + result;
        }

        private static object Parse(string word, Type type)
        {
            // Each type has its own word format: uint[] as "1,2,3", char[] as the word's
            // characters, byte[] as hex such as "0AFF", and bool as "1" or "true" in any case,
            // with anything else read as false. Every other type goes through Convert.ChangeType
            // with the invariant culture, so "1.5" parses the same in every locale, and a
            // non-numeric word for an int throws.
            if (type == typeof(uint[])) return word.Split(',').Select(uint.Parse).ToArray();
            if (type == typeof(char[])) return word.ToCharArray();
            if (type == typeof(byte[])) return Convert.FromHexString(word);
            if (type == typeof(bool)) return word == "1" || word.ToLowerInvariant() == "true";
            return Convert.ChangeType(word, type, CultureInfo.InvariantCulture);
        }

        /// <summary>One line for a callback: its code, seq, description, tz/dst and the data marshaled to it.</summary>
        public static string Describe(IntPtr lpParams, bool response)
        {
            string code;
            string text;
            IntPtr data;
            if (response)
            {
                // The struct is copied out of unmanaged memory, but _data stays a pointer that
                // Data reads separately; a zero pointer means the callback carried no data.
                ResponseParams p = Marshal.PtrToStructure<ResponseParams>(lpParams);
                code = p._responseCode.ToString();
                text = string.Format("response {0} group={1} seq={2} desc={3} tz={4} dst={5}", code, p._serverGroupID, p._seq, p._desc, p._tzone, p._dst);
                data = p._data;
            }
            else
            {
                EventParams p = Marshal.PtrToStructure<EventParams>(lpParams);
                code = p._eventCode.ToString();
                text = string.Format("event {0} group={1} desc={2} tz={3} dst={4}", code, p._serverGroupID, p._desc, p._tzone, p._dst);
                data = p._data;
            }
            return data == IntPtr.Zero ? text : text + " :" + Data(code, data);
        }

        private static string Data(string code, IntPtr data)
        {
            Type type;
            // Codes listed in DataTypes marshal one struct straight from the pointer.
            if (DataTypes.TryGetValue(code, out type)) return Fields(Marshal.PtrToStructure(data, type));
            if (code == "RESPONSE_LOGIN")
            {
                // Login data is two structs back to back: the timezone info starts
                // SizeOf<VNP_RES_LOGIN> bytes after the start of the login struct.
                return Fields(Marshal.PtrToStructure<VNP_RES_LOGIN>(data)) + Fields(Marshal.PtrToStructure<VNP_RES_TIMEZONE_INFO>(data + Marshal.SizeOf<VNP_RES_LOGIN>()));
            }
            if (code == "RESPONSE_MPTZ_PARAM_READ")
            {
                // The data is a 4-byte count followed by that many VNP_HPTZ entries packed
                // directly after it.
                return " count=" + Marshal.ReadInt32(data) + List<VNP_HPTZ>(data + 4, Marshal.ReadInt32(data), Marshal.SizeOf<VNP_HPTZ>());
            }
            if (code.StartsWith("RESPONSE_RESULT_"))
            {
                // Every code starting with RESPONSE_RESULT_ is read as an EX_VNP_RESULT_TIME
                // header. Its count gives the number of VNP_TIMELINE entries that follow it
                // inline.
                EX_VNP_RESULT_TIME head = Marshal.PtrToStructure<EX_VNP_RESULT_TIME>(data);
                return Fields(head) + List<VNP_TIMELINE>(data + Marshal.SizeOf(head), (int)head.count, Marshal.SizeOf<VNP_TIMELINE>());
            }
            // Any other code is taken to be an ObjectList. Its _objs points to _count
            // VNP_BASE_UNIT entries stored elsewhere in memory rather than inline.
            ObjectList list = Marshal.PtrToStructure<ObjectList>(data);
            return " count=" + list._count + List<VNP_BASE_UNIT>(list._objs, list._count, Marshal.SizeOf<VNP_BASE_UNIT>());
        }

        /// <summary>
        /// Entry i is read at first + i * stride; with stride 20 and count 3, the entries are read
        /// at offsets 0, 20 and 40.
        /// </summary>
        private static string List<T>(IntPtr first, int count, int stride)
        {
            string text = "";
            for (int i = 0; i < count; i++)
            {
                object entry = Marshal.PtrToStructure<T>(first + i * stride);
                // Base units show only uid and name. These are wrapped in an anonymous type, whose
                // members are properties, so Fields reads them through GetProperties.
                text += " |" + (entry is VNP_BASE_UNIT unit ? Fields(new { unit.uid, unit.name }) : Fields(entry));
            }
            return text;
        }

        private static string Fields(object value)
        {
            // A primitive such as a bare int is printed as its value rather than being searched
            // for fields.
            if (value.GetType().IsPrimitive) return " " + value;

            // Public fields are listed before public properties, each group in the order
            // reflection returns it.
            IEnumerable<object> fields = value.GetType().GetFields().Select(f => (object)f.Name + "=" + Text(f.GetValue(value)))
                .Concat(value.GetType().GetProperties().Select(p => (object)p.Name + "=" + Text(p.GetValue(value))));
            return " " + string.Join(" ", fields);
        }

        private static string Text(object value)
        {
            if (value is byte[] bytes) return ObjectByteArrayConverter.ByteArrayToString(bytes);
            if (value is int[] numbers) return string.Join(",", numbers);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
