/*
 * Holds the agent's configurable values as data-contract types, so the framework's serializers can
 * store them and read them back. AgentSettings carries connection, folder, job-handling and UI
 * preferences, and nests a DxfExportOptions for the export flags. Field initializers give the
 * defaults for new objects. An OnDeserializing hook sets the same defaults before stored values
 * are read, so members absent from stored data keep them.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;

namespace TelreTix.Infrastructure
{
    [DataContract]
    public sealed class DxfExportOptions
    {
        [DataMember]
        public bool FlatGeometry = true;

        [DataMember]
        public bool BendLines;
        [DataMember]
        public bool Sketches;
        [DataMember]
        public bool HiddenEdges;
        [DataMember]
        public bool BoundingBox;

        /// <summary>
        /// Packs the five flags into one integer, one bit each. The default (only FlatGeometry on)
        /// gives 1; FlatGeometry with BendLines gives 1 | 4 = 5.
        /// </summary>
        public int SacMaskesi()
        {
            int m = 0;
            if (FlatGeometry) m |= 1;
            if (HiddenEdges) m |= 2;
            if (BendLines) m |= 4;
            if (Sketches) m |= 8;
            if (BoundingBox) m |= 16;
            return m;
        }

        /// <summary>
        /// Prints each flag as ON or OFF for logging, in a different order from the bit layout.
        /// </summary>
        public override string ToString()
        {
            return "FlatGeometry=" + (FlatGeometry ? "ON" : "OFF")
                   + " BendLines=" + (BendLines ? "ON" : "OFF")
                   + " Sketches=" + (Sketches ? "ON" : "OFF")
                   + " HiddenEdges=" + (HiddenEdges ? "ON" : "OFF")
                   + " BoundingBox=" + (BoundingBox ? "ON" : "OFF");
        }
    }

    [DataContract]
    public sealed class AgentSettings
    {
        [DataMember]
        public string ServerUrl = "https://api.connector-server.example";
        [DataMember]
        public string SolidWorksExePath = "";
        [DataMember]
        public string JobsRoot = @"C:\ProgramData\BelvaNix\Jobs";
        [DataMember]
        public string LogsRoot = @"C:\ProgramData\BelvaNix\Logs";
        [DataMember]
        public int JobRetentionDays = 7;
        [DataMember]
        public int MaxSolidWorksJobs = 1;
        [DataMember]
        public bool CloseSolidWorksAfterJob = true;
        [DataMember]
        public int SolidWorksIdleCloseMinutes = 10;
        [DataMember]
        public bool SolidWorksIsit = true;
        [DataMember]
        public bool ProducePdf = false;
        [DataMember]
        public bool ContinueOnMissingReference = false;
        /// <summary>
        /// Each settings object gets its own options instance, so editing one does not change
        /// another.
        /// </summary>
        [DataMember]
        public DxfExportOptions Export = new DxfExportOptions();
        [DataMember]
        public bool StartWithWindows = false;
        [DataMember]
        public bool GelismisArayuz = false;

        [DataMember]
        public string FosiAlan = "connector-server.example";
        [DataMember]
        public string FosiKuyrukID = "106";
        [DataMember]
        public string FosiEposta = "";
        [DataMember]
        public int PollSeconds = 60;
        [DataMember]
        public int HeartbeatSeconds = 300;

        /// <summary>
        /// Computed from the running assembly's four-part version when the object is created; a
        /// value stored earlier replaces it on load.
        /// </summary>
        [DataMember]
        public string AgentIndirmeYolu = VarsayilanIndirmeYolu;

        [DataMember]
        public int YerelKapiPort = 47131;

        [DataMember]
        public string SonSecimKlasoru = "";

        public static string AgentVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }
        }

        public static string VarsayilanIndirmeYolu
        {
            // Uses all four version parts, so every build gets its own download path.
            get { return "/files/1/zip/BelvaNixConnector-Kurulum-" + Assembly.GetExecutingAssembly().GetName().Version.ToString(4) + ".exe"; }
        }

        // Seri durumdan çözülürken alan başlangıç değerleri çalışmadığından varsayılanlar burada verilir.
        [OnDeserializing]
        void VarsayilanlariUygula(StreamingContext c)
        {
            // The serializer calls this before reading members, so any value present in stored
            // data overwrites the one set here. Keep this list matching the field initializers
            // above, or new and loaded settings will start from different defaults.
            ServerUrl = "https://api.connector-server.example";
            SolidWorksExePath = "";
            JobsRoot = @"C:\ProgramData\BelvaNix\Jobs";
            LogsRoot = @"C:\ProgramData\BelvaNix\Logs";
            JobRetentionDays = 7;
            MaxSolidWorksJobs = 1;
            CloseSolidWorksAfterJob = true;
            SolidWorksIdleCloseMinutes = 10;
            SolidWorksIsit = true;
            ProducePdf = false;
            ContinueOnMissingReference = false;
            StartWithWindows = false;
            GelismisArayuz = false;
            Export = new DxfExportOptions();
            FosiAlan = "connector-server.example";
            FosiKuyrukID = "106";
            FosiEposta = "";
            PollSeconds = 60;
            HeartbeatSeconds = 300;
            AgentIndirmeYolu = VarsayilanIndirmeYolu;
            YerelKapiPort = 47131;
            SonSecimKlasoru = "";
        }
    }
}
