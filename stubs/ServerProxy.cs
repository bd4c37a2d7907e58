// Stand-in for the AlarmCenter server (the maker's product, it commands the devices): runs
// in-process and keeps its live state in tables of its own in the database file, so a person
// can feed it: RealTimeEvent (current events), RealTimeValue (device readings), SentMsg (SMS).
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using AlarmCenterWcfServiceLibrary;
using QRCoder;
using static AlarmCenter.DataCenter.DataBaseProxy;

namespace AlarmCenterWcfServiceLibrary
{
    public class WcfVoiceItem
    {
        public string Vstring;
    }
}

namespace AlarmCenter.DataCenter
{
    public class ServerProxy
    {
        private readonly string serverIP;
        private readonly DataBaseProxy db;

        public ServerProxy(string serverIP)
        {
            this.serverIP = serverIP;
            db = new DataBaseProxy(serverIP);
            db.ExecuteSQL("create table if not exists RealTimeEvent(Level int, Time varchar(50), Event varchar(255), ProcAdvice varchar(255), Confirmed int, ProcMsg varchar(255), ProcUser varchar(50));"
                + "create table if not exists RealTimeValue(equip_no varchar(50), main_instruction varchar(50), minor_instruction varchar(50), value varchar(255), primary key(equip_no, main_instruction, minor_instruction));"
                + "create table if not exists SentMsg(Tel varchar(50), Msg varchar(255));");
        }

        public string GetName2SF()
        {
            return Environment.MachineName;
        }

        /// <summary>
        /// The stand-in recogniser: the voice bytes read as UTF-8 text.
        /// </summary>
        public WcfVoiceItem SetVCtrol(byte[] voice, string userName)
        {
            if (voice == null || voice.Length == 0)
            {
                return null;
            }
            return new WcfVoiceItem { Vstring = Encoding.UTF8.GetString(voice) };
        }

        public WcfVoiceItem SetVCtrol1(string voice, string userName)
        {
            byte[] bytes = voice.Split(',').Select(b => Convert.ToByte(b, 16)).ToArray();
            using (MemoryStream output = new MemoryStream())
            {
                new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress).CopyTo(output);
                return SetVCtrol(output.ToArray(), userName);
            }
        }

        /// <summary>
        /// Passes a scan request to the user's app: true when the user is known.
        /// </summary>
        public bool QRScan4Equip(string userName, string data)
        {
            return db.GetDataTableFromSQL("select * from GWUser where UserName=" + Quote(userName)).Rows.Count > 0;
        }

        public byte[] CreateQrCode4Owner(string userName)
        {
            QRCodeData code = new QRCodeGenerator().CreateQrCode(userName + "@" + serverIP, QRCodeGenerator.ECCLevel.M);
            return new PngByteQRCode(code).GetGraphic(10);
        }

        public DataTable GetRealTimeEvents()
        {
            return db.GetDataTableFromSQL("select * from RealTimeEvent");
        }

        public bool ConfirmEvent(string evt, string time, string procMsg, string userName)
        {
            return db.ExecuteSQL("update RealTimeEvent set Confirmed=1, ProcMsg=" + Quote(procMsg) + ", ProcUser=" + Quote(userName)
                + " where Event=" + Quote(evt) + " and Time=" + Quote(time)) > 0;
        }

        public void SendMsg(string tel, string msg)
        {
            db.ExecuteSQL("insert into SentMsg values(" + Quote(tel) + "," + Quote(msg) + ")");
        }

        public void SetParm(string equipNo, string main, string minor, string value, string userName)
        {
            db.ExecuteSQL("insert or replace into RealTimeValue values(" + Quote(equipNo) + "," + Quote(main) + "," + Quote(minor) + "," + Quote(value) + ")");
        }

        public string GetValue(string equipNo, string main, string minor)
        {
            DataTable dt = db.GetDataTableFromSQL("select value from RealTimeValue where equip_no=" + Quote(equipNo)
                + " and main_instruction=" + Quote(main) + " and minor_instruction=" + Quote(minor));
            return dt.Rows.Count > 0 ? dt.Rows[0][0].ToString() : "";
        }

        public void ResetEquip(string equipNo)
        {
            db.ExecuteSQL("delete from RealTimeValue where equip_no=" + Quote(equipNo));
        }
    }
}
