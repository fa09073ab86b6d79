/*
 * Static helpers: running an action on its own thread with an event to wait on, building dotted
 * control paths for settings keys, and converting strings, dates, Guids and key-value text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Linq;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace braroria
{
    public class Functions
    {
        public static ManualResetEvent AsynchCall(Action aAction)
        {
            // The event is set only after aAction returns; if aAction throws, the event stays
            // unset.
            ManualResetEvent _Event = new ManualResetEvent(false);

            Thread _Th = new Thread(
                () =>
                {
                    aAction();
                    _Event.Set();
                }
                );

            // A new Thread is a foreground thread, so it keeps the process alive until aAction
            // ends.
            _Th.Start();

            return _Event;
        }

        public static string GetFullControlName(Control aCtrl)
        {
            // Names are joined from the top parent down: button1 inside panel1 on Form1 gives
            // "Form1.panel1.button1".
            if (aCtrl.Parent == null)
                return aCtrl.Name;

            return GetFullControlName(aCtrl.Parent) + "." + aCtrl.Name;
        }

        public static string ToCppString(Guid aId)
        {
            return "{" + aId.ToString().ToUpper() + "}";
        }

        unsafe public static string BytesToString(byte* aBuf)
        {
            if (aBuf == null)
                return "";

            StringBuilder _SB = new StringBuilder();

            // Reads up to the first zero byte, mapping each byte to the char with the same code.
            for (int i = 0; aBuf[i] != 0x00; i++)
                _SB.Append(Convert.ToChar(aBuf[i]));

            return _SB.ToString();
        }

        public static T DeepCopy<T>(T aObj)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();

                // Every type in aObj's graph must be serializable for BinaryFormatter; the stream
                // is rewound so the copy is read from its start.
                formatter.Serialize(stream, aObj);
                stream.Position = 0;

                return (T)formatter.Deserialize(stream);
            }
        }

        public static string AddStringPart(ref string outStr, string aSubStr, string aSep)
        {
            // The separator goes only between parts: starting from "", adding "a" and then "b"
            // with ";" gives "a;b".
            outStr += ((outStr.Length == 0 ? "" : aSep) + aSubStr);
            return outStr;
        }

        public static string DateToString(DateTime a)
        {
            // The sortable pattern yyyy-MM-ddTHH:mm:ss becomes yyyy.MM.dd HH:mm:ss.
            return a.ToString("s").Replace('T', ' ').Replace('-', '.');
        }

        public static Dictionary<string, string> CSVToMap(string aCSV, char aSep, char aPairSep)
        {
            char[] _TrimChar = { ' ', '"' };
            Dictionary<string, string> res = new Dictionary<string, string>();

            foreach (string _Pair in aCSV.Trim(_TrimChar).Split(aSep))
            {
                string[] _Words = _Pair.Split(aPairSep);
                // Only pieces with exactly one pair separator are kept, with spaces and double
                // quotes trimmed: with ';' and '=', "a=1; b=2" gives a to 1 and b to 2, while
                // "c=1=2" is skipped. A repeated key makes Dictionary.Add throw.
                if (_Words.Length == 2)
                    res.Add(_Words[0].Trim(_TrimChar), _Words[1].Trim(_TrimChar));
            }
            return res;
        }
    }
}
