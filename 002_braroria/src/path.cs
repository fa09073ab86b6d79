/*
 * Returns the user's application data folder without its last path segment.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace braroria
{
    public class path
    {
        public static string GetUserAppPath()
        {
            string _Path = Application.UserAppDataPath;

            // Reading UserAppDataPath creates that folder; this non-recursive delete removes it
            // again when it is empty, and any failure is ignored.
            try{System.IO.Directory.Delete(_Path);}
            catch{}

            int _Index = _Path.LastIndexOf(System.IO.Path.DirectorySeparatorChar);

            return _Path.Remove(_Index, _Path.Length - _Index);
        }
    }
}
