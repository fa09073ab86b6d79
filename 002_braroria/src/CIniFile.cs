/*
 * Reads and writes a simple text settings file as a table of sections, each a Hashtable of
 * name-value strings keyed by the section name in brackets. Load clears everything and starts a
 * "[Main]" section for lines that come before any header. Later lines go to the section of the
 * last header read, and errors go into the inherited CError state instead of being thrown. GetVar
 * on a section stores a missing name with its default, so the next Save writes it out. Save writes
 * each non-empty section in Hashtable order, so the order of the file is not kept.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.IO;

namespace braroria
{
    public class CIniFile : CError
    {
        string mFileName = "";
        Hashtable mSections = new Hashtable();

        public class CSection : Hashtable
        {
            /// <summary>
            /// A missing name is first stored with the default and then read back through the
            /// recursion, which now finds it; the stored value is returned via ToString.
            /// </summary>
            public string GetVar(string aVarName, string aDefValue)
            {
                if (Contains(aVarName))
                    return this[aVarName].ToString();

                this[aVarName] = aDefValue;

                return GetVar(aVarName);
            }

            public string GetVar(string aVarName)
            {
                return GetVar(aVarName, "");
            }

            public string SetVar(string aVarName, string aValue)
            {
                this[aVarName] = aValue;
                return aValue;
            }
        }

        /// <summary>
        /// The constructor does not throw when the file is missing or unreadable; callers check
        /// Ok() afterwards.
        /// </summary>
        public CIniFile(string aFileName)
        {
            Load(aFileName);
        }

        public bool Load()
        {
            return Load(mFileName);
        }

        public bool Load(string aFileName)
        {
            mFileName = aFileName;
            // The table is rebuilt on each Load, so sections handed out by GetSection before a
            // reload are no longer part of this file.
            mSections.Clear();

            CSection _Section = new CSection();

            mSections.Add("[Main]", _Section);

            ClearError();

            try
            {
                // The reader is closed on an error too, so the file is not left locked.
                using (StreamReader sr = File.OpenText(mFileName))
                {
                    while (true)
                    {
                        string _Line = sr.ReadLine();
                    
                        if (_Line == null)
                            break;

                        _Line = _Line.Trim();

                        if (_Line.Length == 0)
                            continue;

                        // Lines starting with // are skipped, and this also skips the header that
                        // Save writes.
                        if (_Line.Length >= 2)
                            if (_Line.Substring(0, 2) == "//")
                                continue;

                        if (_Line[0] == '[')
                        {
                            int _EndIndex = _Line.IndexOf(']');

                            // A header needs a ']' after the '['. "[abc" is ignored and the
                            // current section stays, while "[]" selects a section with an empty
                            // name.
                            if (_EndIndex > 0)
                                _Section = GetSection(_Line.Substring(1, _EndIndex - 1));
                        }
                        else
                        {
                            string _Var = "";
                            string _Value = "";

                            int _SepIndex = _Line.IndexOf('=');

                            // Only the first '=' splits: "a = b=c" gives name "a" and value "b=c".
                            // A line with no '=', or one that starts with '=', becomes a name with
                            // an empty value, except a lone "=", which is dropped.
                            if (_SepIndex > 0)
                            {
                                _Var = _Line.Substring(0, _SepIndex).Trim();
                                _Value = _Line.Substring(_SepIndex + 1).Trim();
                            }
                            else
                                _Var = _Line;

                            if (_Var.Length > 0 && _Var != "=")
                                _Section.SetVar(_Var, _Value);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Error(e.Message);
            }

            return Ok();
        }

        public bool Save(CError outError)
        {
            return Save(mFileName, outError);
        }

        public bool Save(string aFileName, CError outError)
        {
            try
            {
                // The writer is closed on an error too; a failure while closing is caught below.
                using (StreamWriter sw = File.CreateText(aFileName))
                {
                    string _LineSep = new string('/', 70);

                    sw.WriteLine(_LineSep);
                    sw.WriteLine("// ** Auto created file - don't change it manually **");
                    sw.WriteLine(_LineSep);

                    IDictionaryEnumerator _SectionEnum = mSections.GetEnumerator();

                    while (_SectionEnum.MoveNext())
                    {
                        Hashtable _Section = (Hashtable)_SectionEnum.Value;

                        // Empty sections are not written, including "[Main]" when nothing was put
                        // in it.
                        if (_Section.Count > 0)
                        {
                            sw.WriteLine(_SectionEnum.Key);

                            IDictionaryEnumerator _VarEnum = _Section.GetEnumerator();

                            while (_VarEnum.MoveNext())
                            {
                                string _Value = _VarEnum.Value.ToString();

                                // An empty value is written as the bare name, which Load reads
                                // back as that name with an empty value.
                                sw.WriteLine(_VarEnum.Key + (_Value.Length == 0 ? "" : "=" + _Value));
                            }

                            sw.WriteLine("");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are reported only through outError, not this object's own error state;
                // a null outError drops the message.
                if (outError != null)
                    outError.Error(e.Message);

                return false;
            }

            return true;
        }

        public CSection GetSection(string aName)
        {
            CSection _Section;

            // Section keys carry brackets, so GetSection("Main") returns the section that Load
            // creates first.
            string _Name = "[" + aName + "]";

            if (mSections.Contains(_Name))
                _Section = (CSection)mSections[_Name];
            else
            {
                _Section = new CSection();
                mSections.Add(_Name, _Section);
            }

            return _Section;
        }

        public string GetVar(string aSectionName, string aVarName, string aDefValue)
        {
            return GetSection(aSectionName).GetVar(aVarName, aDefValue);
        }

        public string GetVar(string aSectionName, string aVarName)
        {
            return GetVar(aSectionName, aVarName, "");
        }
    }
}
