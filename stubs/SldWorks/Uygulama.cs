// Plain stand-in for SolidWorks (a CAD host program; not rebuilt here). SLDWORKS.exe registers the
// class below under the ProgID SldWorks.Application (/regserver, /unregserver); the program's ProgID
// seam (SwBaglanti.ProgIdTipi) loads this file and creates the class in the caller's process. It
// opens the small plain-text model files described in Belgeler.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SldWorks
{
    [ComVisible(true)]
    [Guid("1F56F551-0EAD-41C2-92BC-6078DE57CCDD")]
    [ProgId("SldWorks.Application")]
    public class Uygulama : ISldWorks
    {
        public const string ProgId = "SldWorks.Application";

        readonly List<Belge> _acik = new List<Belge>();
        bool _gorunur, _kullanici, _bitti;

        /// <summary>After ExitApp every member fails as a dead COM server does.</summary>
        void Canli()
        {
            if (_bitti) throw new COMException("RPC sunucusu kullanılamıyor (SolidWorks kapandı).", unchecked((int)0x800706BA));
        }

        public ModelDoc2 OpenDoc6(string FileName, int Type, int Options, string Configuration, ref int Errors, ref int Warnings)
        {
            Canli();
            string yol = Path.GetFullPath(FileName);
            Belge b = _acik.FirstOrDefault(x => string.Equals(x.Yol, yol, StringComparison.OrdinalIgnoreCase));
            if (b != null) return b;
            if (!File.Exists(yol)) { Errors = (int)swFileLoadError_e.swFileNotFoundError; return null; }
            string uz = Path.GetExtension(yol).ToUpperInvariant();
            if (uz == ".SLDPRT" && Type == (int)swDocumentTypes_e.swDocPART) b = new Parca(yol);
            else if (uz == ".SLDASM" && Type == (int)swDocumentTypes_e.swDocASSEMBLY) b = new Montaj(yol);
            else { Errors = (int)swFileLoadError_e.swInvalidFileTypeError; return null; }
            _acik.Add(b);
            return b;
        }

        public void CloseDoc(string Name) { Canli(); _acik.RemoveAll(b => string.Equals(b.GetTitle(), Name, StringComparison.OrdinalIgnoreCase)); }
        public bool CloseAllDocuments(bool IncludeUnsaved) { Canli(); _acik.Clear(); return true; }
        public object GetDocuments() { Canli(); return _acik.Cast<object>().ToArray(); }
        public string RevisionNumber() { Canli(); return "30.1.0"; }
        public int GetProcessID() { Canli(); return 0; }   // runs inside the caller's process
        public void ExitApp() { Canli(); _acik.Clear(); _bitti = true; }

        public bool Visible { get { Canli(); return _gorunur; } set { Canli(); _gorunur = value; } }
        public bool UserControl { get { Canli(); return _kullanici; } set { Canli(); _kullanici = value; } }

        /// <summary>The stand-in's own defaults: no drawing template (swDefaultTemplateDrawing) and no other path.</summary>
        public string GetUserPreferenceStringValue(int UserPreference) { Canli(); return ""; }

        /// <summary>No VBA here: every macro is refused as when macros are disabled.</summary>
        public bool RunMacro2(string FilePathName, string ModuleName, string ProcedureName, int Options, out int Error)
        {
            Canli();
            Error = (int)swRunMacroError_e.swRunMacroError_MacrosAreDisabled;
            return false;
        }

        public void DocumentVisible(bool Visible, int Type) { Canli(); }
        public object NewDocument(string TemplateName, int PaperSize, double Width, double Height) { Canli(); return null; }
        public bool ReplaceReferencedDocument(string ReferencingDocument, string ReferencedDocument, string NewReference) { Canli(); return false; }
        public object GetDocumentDependencies2(string Document, bool Traverseflag, bool Searchflag, bool AddReadOnlyInfo) { Canli(); return null; }

        /// <summary>The exe's own path; CodeBase, not Location, so a shadow copy (test runners) is not registered.</summary>
        static string Yol() { return new Uri(typeof(Uygulama).Assembly.CodeBase).LocalPath; }

        /// <summary>/regserver writes the COM registration, /unregserver removes it.</summary>
        public static int Main(string[] args)
        {
            string komut = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            string clsid = typeof(Uygulama).GUID.ToString("B").ToUpperInvariant();
            if (komut == "/regserver")
            {
                using (RegistryKey k = Registry.ClassesRoot.CreateSubKey(ProgId + "\\CLSID"))
                    k.SetValue("", clsid);
                using (RegistryKey k = Registry.ClassesRoot.CreateSubKey("CLSID\\" + clsid + "\\LocalServer32"))
                    k.SetValue("", "\"" + Yol() + "\"");
                Console.WriteLine("SldWorks.Application kaydedildi: " + Yol());
            }
            else if (komut == "/unregserver")
            {
                Registry.ClassesRoot.DeleteSubKeyTree(ProgId, false);
                Registry.ClassesRoot.DeleteSubKeyTree("CLSID\\" + clsid, false);
                Console.WriteLine("SldWorks.Application kaydı silindi.");
            }
            else
            {
                Console.WriteLine("SolidWorks yerine geçen sade program: /regserver ya da /unregserver; sınıfı çağıranın sürecinde çalışır.");
            }
            return 0;
        }
    }
}
