/*
 * Keeps window and control settings in a settings file between runs. CControlSaver owns a CIniFile
 * and a table of registered controls, each with a section and a save handler. Registering runs the
 * restore handler at once, and saving runs every save handler and then writes the file.
 * CControlSaver and CSelfSaveControl are child controls of the control they serve, so disposing a
 * form disposes them too: the CSelfSaveControl deregisters its control, which stores its settings,
 * and the CControlSaver saves everything. CPositionSaver uses this to keep a control's place and
 * client size.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;

namespace braroria
{
    public class CControlSaver : Control
    {
        public delegate void THandler(CIniFile.CSection aSection);

        private class CObjDesc
        {
            public CIniFile.CSection Section;
            public THandler SaveHandler;
            public string Name;
            public Control Ctrl;

            public CObjDesc(CIniFile.CSection aSection, THandler aSaveHandler, Control aCtrl, string aName)
            {
                Section = aSection;
                SaveHandler = aSaveHandler;
                Name = aName;
                Ctrl = aCtrl;
            }
        }

        CIniFile mIniFile;
        Hashtable mObjects;

        protected override void Dispose(bool disposing)
        {
            // Runs when the parent disposes its children, so all registered settings are written
            // then.
            if (disposing)
                Save();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Becomes a child of aParent, with the file name as its Text, so it is disposed together
        /// with aParent.
        /// </summary>
        public CControlSaver(Control aParent, string aIniFileName) : base(aParent, aIniFileName)
        {
            mIniFile = new CIniFile(aIniFileName);
            mObjects = new Hashtable();
        }

        public void Register(string aInstanceName, Control aParent, THandler aRestoreHandler, THandler aSaveHandler)
        {
            // The key is the optional instance name plus the dotted control path, so instance "A"
            // on "Form1.panel1" gives "A.Form1.panel1" and section "[A.Form1.panel1]". Registering
            // the same key again replaces the earlier entry, and the restore handler runs before
            // Register returns.
            string _Name = (aInstanceName.Length == 0 ? "" : aInstanceName + ".") + Functions.GetFullControlName(aParent);
            CObjDesc _Desc = new CObjDesc(mIniFile.GetSection(_Name), aSaveHandler, aParent, _Name);

            mObjects[_Name] = _Desc;

            aRestoreHandler(_Desc.Section);
        }

        public void Register(Control aParent, THandler aRestoreHandler, THandler aSaveHandler)
        {
            Register("", aParent, aRestoreHandler, aSaveHandler);
        }

        public void Deregister(Control aCtrl)
        {
            IDictionaryEnumerator _Enum = mObjects.GetEnumerator();

            while (_Enum.MoveNext())
            {
                CObjDesc _Desc = (CObjDesc)_Enum.Value;

                // Only the first matching entry is saved and removed; returning right after Remove
                // means the enumerator is not used on the changed table.
                if (_Desc.Ctrl == aCtrl)
                {
                    _Desc.SaveHandler(_Desc.Section);

                    mObjects.Remove(_Desc.Name);

                    return;
                }
            }
        }

        public void Save()
        {
            IDictionaryEnumerator _Enum = mObjects.GetEnumerator();

            while (_Enum.MoveNext())
            {
                CObjDesc _Desc = (CObjDesc)_Enum.Value;

                _Desc.SaveHandler(_Desc.Section);
            }

            // The handlers run before the write so the file gets current values; errors while
            // writing are discarded.
            mIniFile.Save(null);
        }

        public static void SaveControlPosition(CIniFile.CSection aSection, Control aControl)
        {
            if (aControl == null)
                return;

            aSection.SetVar("Left", aControl.Left.ToString());
            aSection.SetVar("Top", aControl.Top.ToString());
            // Client size is stored, not the outer size, and RestoreControlPosition sets
            // ClientSize to match.
            aSection.SetVar("Width", aControl.ClientSize.Width.ToString());
            aSection.SetVar("Height", aControl.ClientSize.Height.ToString());
        }

        public static void RestoreControlPosition(CIniFile.CSection aSection, Control aControl)
        {
            // Missing keys default to the current values and are stored in the section; a
            // non-numeric value makes Convert.ToInt32 throw.
            aControl.Left = Convert.ToInt32(aSection.GetVar("Left", aControl.Left.ToString()));
            aControl.Top = Convert.ToInt32(aSection.GetVar("Top", aControl.Top.ToString()));
            aControl.ClientSize = new Size(Convert.ToInt32(aSection.GetVar("Width", aControl.ClientSize.Width.ToString())), Convert.ToInt32(aSection.GetVar("Height", aControl.ClientSize.Height.ToString())));
        }
    }

    public class CSelfSaveControl : Control
    {
        protected CControlSaver mSaver;
        protected Control mControl;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                mSaver.Deregister(mControl);
            base.Dispose(disposing);
        }

        public CSelfSaveControl(CControlSaver aSaver, Control aControl)
            : base(aControl, "")
        {
            mControl = aControl;
            mSaver = aSaver;
        }
    }

    public class CPositionSaver : CSelfSaveControl
    {
        void RestoreIni(CIniFile.CSection aSection)
        {
            // A form scales itself to its font when it is first shown, so a saved size is set
            // after that; otherwise it would be scaled again on every start.
            Form lForm = mControl as Form;
            if (lForm != null && !lForm.Created)
                lForm.Load += (aSender, aArgs) => CControlSaver.RestoreControlPosition(aSection, mControl);
            else
                CControlSaver.RestoreControlPosition(aSection, mControl);
        }

        void SaveIni(CIniFile.CSection aSection)
        {
            CControlSaver.SaveControlPosition(aSection, mControl);
        }

        public CPositionSaver(string aInstanceName, Control aParent, CControlSaver aSaver) : base(aSaver, aParent)
        {
            // The base constructor has already set mControl and mSaver, which Register needs
            // because it calls RestoreIni at once.
            mSaver.Register(aInstanceName, aParent, RestoreIni, SaveIni);
        }
    }
}
