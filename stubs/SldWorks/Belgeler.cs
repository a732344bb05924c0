// Plain stand-in for SolidWorks (a CAD host program; not rebuilt here): its documents, read from
// small plain-text model files of the stand-in's own (UTF-8), not from real SolidWorks files.
//
// .SLDASM: one component per non-blank line not starting with '#'. The line is a path relative to
//   the assembly's folder, or absolute ('\' also counts as a separator). A line starting with '!'
//   is a suppressed component; a repeated line is another instance. GetComponents gives them in
//   file order; GetPathName is the full path resolved from the line (also when the file does not
//   exist); GetSuppression is 0 for suppressed, 2 (fully resolved) otherwise.
// .SLDPRT: lines starting with '#' are comments; numbers use '.' (invariant culture).
//   SAC <thickness in metres>   the part is sheet metal (a "SheetMetal" feature with that thickness)
//   MALZEME <name>              material (GetMaterialPropertyName2; "" when absent)
//   CIZGI x1 y1 x2 y2           a line of the flat outline, mm
//   DAIRE cx cy r               a hole of the flat pattern, mm
//   BUKUM x1 y1 x2 y2           a bend line of the flat pattern, mm
//   Every part's feature chain starts with a plain "OriginProfileFeature".
// ExportToDWG2 (sheet-metal export) writes the flat pattern as a minimal ASCII DXF: LINE/CIRCLE on
// layer "0" with bit 1 (flat geometry) of the options, bend LINEs on layer "BUKUM" with bit 4.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SldWorks
{
    public abstract class Belge : ModelDoc2
    {
        public readonly string Yol;
        protected Belge(string yol) { Yol = yol; Visible = true; }

        /// <summary>Non-blank lines that are not '#' comments, trimmed.</summary>
        protected IEnumerable<string> Satirlar()
        {
            return File.ReadAllLines(Yol, Encoding.UTF8).Select(s => s.Trim()).Where(s => s.Length > 0 && !s.StartsWith("#"));
        }

        public string GetTitle() { return Path.GetFileName(Yol); }
        public string GetPathName() { return Yol; }
        public bool Visible { get; set; }
        public virtual object FirstFeature() { return null; }
        public object GetConfigurationNames() { return new[] { "Default" }; }
        public object InsertNote(string Text) { return null; }
        public bool ForceRebuild3(bool TopOnly) { return true; }
        public void ClearSelection2(bool All) { }
        public ModelDocExtension Extension { get { return null; } }
    }

    public class Montaj : Belge, AssemblyDoc
    {
        readonly List<Bilesen> _bilesenler = new List<Bilesen>();

        public Montaj(string yol) : base(yol)
        {
            string klasor = Path.GetDirectoryName(yol);
            foreach (string satir in Satirlar())
            {
                bool bastirilmis = satir.StartsWith("!");
                string s = (bastirilmis ? satir.Substring(1).Trim() : satir)
                    .Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
                _bilesenler.Add(new Bilesen(Path.GetFullPath(Path.Combine(klasor, s)), bastirilmis));
            }
        }

        public object GetComponents(bool ToplevelOnly) { return _bilesenler.Cast<object>().ToArray(); }
    }

    public class Bilesen : Component2
    {
        readonly string _yol;
        readonly bool _bastirilmis;
        public Bilesen(string yol, bool bastirilmis) { _yol = yol; _bastirilmis = bastirilmis; }

        public string GetPathName() { return _yol; }
        public int GetSuppression() { return _bastirilmis ? 0 : 2; }
    }

    public class Parca : Belge, PartDoc
    {
        readonly bool _sac;
        readonly double _kalinlik;
        readonly string _malzeme = "";
        readonly List<double[]> _cizgiler = new List<double[]>();
        readonly List<double[]> _daireler = new List<double[]>();
        readonly List<double[]> _bukumler = new List<double[]>();

        public Parca(string yol) : base(yol)
        {
            foreach (string satir in Satirlar())
            {
                string[] p = satir.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                switch (p[0].ToUpperInvariant())
                {
                    case "SAC": _sac = true; _kalinlik = Sayi(p[1]); break;
                    case "MALZEME": _malzeme = satir.Substring(p[0].Length).Trim(); break;
                    case "CIZGI": _cizgiler.Add(p.Skip(1).Take(4).Select(Sayi).ToArray()); break;
                    case "DAIRE": _daireler.Add(p.Skip(1).Take(3).Select(Sayi).ToArray()); break;
                    case "BUKUM": _bukumler.Add(p.Skip(1).Take(4).Select(Sayi).ToArray()); break;
                }
            }
        }

        static double Sayi(string s) { return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }
        static string Yaz(double d) { return d.ToString("R", CultureInfo.InvariantCulture); }

        public override object FirstFeature()
        {
            Ozellik sac = _sac ? new Ozellik("SheetMetal", null, new SacVerisi { Thickness = _kalinlik }) : null;
            return new Ozellik("OriginProfileFeature", sac, null);
        }

        public string GetMaterialPropertyName2(string ConfigName, out string Database)
        {
            Database = "";
            return _malzeme;
        }

        public bool ExportToDWG2(string FilePath, string ModelName, int Action, bool ExportToSingleFile, object Alignment,
            bool IsXDirFlipped, bool IsYDirFlipped, int SheetMetalOptions, object Views)
        {
            if (Action != (int)swExportToDWG_e.swExportToDWG_ExportSheetMetal || !_sac) return false;
            var d = new StringBuilder("0\nSECTION\n2\nENTITIES\n");
            if ((SheetMetalOptions & 1) != 0)
            {
                foreach (double[] c in _cizgiler) Cizgi(d, "0", c);
                foreach (double[] c in _daireler)
                    d.Append("0\nCIRCLE\n8\n0\n10\n" + Yaz(c[0]) + "\n20\n" + Yaz(c[1]) + "\n40\n" + Yaz(c[2]) + "\n");
            }
            if ((SheetMetalOptions & 4) != 0)
                foreach (double[] c in _bukumler) Cizgi(d, "BUKUM", c);
            d.Append("0\nENDSEC\n0\nEOF\n");
            File.WriteAllText(FilePath, d.ToString(), Encoding.ASCII);
            return true;
        }

        static void Cizgi(StringBuilder d, string katman, double[] c)
        {
            d.Append("0\nLINE\n8\n" + katman + "\n10\n" + Yaz(c[0]) + "\n20\n" + Yaz(c[1]) + "\n11\n" + Yaz(c[2]) + "\n21\n" + Yaz(c[3]) + "\n");
        }
    }

    public class Ozellik : Feature
    {
        readonly string _tur;
        readonly Ozellik _sonraki;
        readonly object _tanim;
        public Ozellik(string tur, Ozellik sonraki, object tanim) { _tur = tur; _sonraki = sonraki; _tanim = tanim; }

        public object GetNextFeature() { return _sonraki; }
        public string GetTypeName2() { return _tur; }
        public object GetDefinition() { return _tanim; }
    }

    public class SacVerisi : SheetMetalFeatureData
    {
        /// <summary>Metres.</summary>
        public double Thickness { get; set; }
    }
}
