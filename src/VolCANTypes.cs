using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace VolCAN
{
    ///<summary>
    ///Progress of the running job, for the caller to watch
    ///</summary>
    public class ProgressInfo
    {
        public string Text { get; set; } = "";
        public int Minimum { get; set; }
        public int Maximum { get; set; }
        public int Value { get; set; }
        public bool Active { get; set; }
    }

    ///<summary>
    ///A 32-bit address and its bytes, low byte first
    ///</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct FlashAddress
    {
        [FieldOffset(0)] public int value;
        [FieldOffset(0)] public byte LL;
        [FieldOffset(1)] public byte LH;
        [FieldOffset(2)] public byte ML;
        [FieldOffset(3)] public byte MH;
    }

    ///<summary>
    ///A binary to flash: a header naming the ECU, and its blocks
    ///</summary>
    public class VersatileBinary
    {
        public string Header = "";
        public List<VersatileData> VData = new List<VersatileData>();
    }

    public class VersatileData
    {
        public int Start;
        public int Length;
        public byte Checksum;
        public byte[] Data;
    }

    public static class XmlHelper
    {
        public static T FromXml<T>(string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }

    public partial class VolCANClass
    {
        ///<summary>
        ///The module data kept in localdata.xml
        ///</summary>
        public class SavedData
        {
            public List<ECUDATA> ECUData = new List<ECUDATA>();
        }

        public class ECUDATA
        {
            public string ECU;
            public string PartNr;
            public string DiagNr;
            public string ConfigNr;
        }
    }
}
