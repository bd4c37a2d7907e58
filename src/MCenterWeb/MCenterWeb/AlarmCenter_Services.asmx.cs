/*
 * Exposes an ASMX web service, also callable from script, whose web methods mostly pass their
 * string arguments to static ClassLib helpers or to DataCenter.proxy and return the result
 * unchanged. Most methods wrap that call in a try/catch that turns any exception into a fixed
 * value: the string "false", null, 0, false, or a placeholder array. Callers must therefore test
 * for these values rather than expect faults. Several methods first call ClassLib.EnsureRunProxy
 * with an empty address and a user name, so proxy setup always comes before the proxy call that
 * follows. Voice input arrives either as comma-separated hex bytes that are gunzipped here, or as
 * raw text passed on untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Data;
using AlarmCenterWeb.Data;
using System.Web.Script.Services;
using System.IO;
using System.Text;
using AlarmCenterWcfServiceLibrary;
using AlarmCenter.DataCenter;
using System.IO.Compression;

namespace AlarmCenterWeb
{
    /// <summary>
    /// AlarmCenter_Services 的摘要说明
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class AlarmCenter_Services : System.Web.Services.WebService
    {
        /// <summary>
        /// Returns whatever ClassLib.EnsureRunProxy reports for the given address and page user; a
        /// thrown error also comes back as the string "false", so the two outcomes look alike to
        /// the caller.
        /// </summary>
        [WebMethod]
        public string InitEnsureRunProxy(string wcfIP,string pageUserNm)
        {
            try
            {
                return ClassLib.EnsureRunProxy(wcfIP, pageUserNm);
            }
            catch (Exception)
            {
                return "false";
            }
        }

        /// <summary>
        /// Runs the given SQL text through ClassLib and returns the resulting table; on any
        /// exception the caller receives null, not an empty table.
        /// </summary>
        [WebMethod]
        public DataTable GetDataTableFromSQLSer(string sql)
        {
            try
            {
                return ClassLib.GetDataTableFromSQL(sql);
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// Returns the count reported by ClassLib.ExecuteSQL; 0 is returned both on an exception
        /// and when the helper itself reports 0.
        /// </summary>
        [WebMethod]
        public int ExecuteSQLSer(string sql)
        {
            try
            {
                // Proxy setup uses the fixed user name "web" and must run before the execute call
                // below.
                ClassLib.EnsureRunProxy("", "web");
                return ClassLib.ExecuteSQL(sql);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Sets up the proxy for the caller's user name and then reads GetName2SF from it; if
        /// either step throws, the result is "false".
        /// </summary>
        [WebMethod]
        public string GetName2SFService(string userName)
        {
            try
            {
                ClassLib.EnsureRunProxy("", userName);
                return DataCenter.proxy.GetName2SF();
            }
            catch (Exception)
            {
                return "false";
            }
        }


        /// <summary>
        /// Both key strings go to ClassLib.LoginC unchanged, and its answer is returned as is.
        /// </summary>
        [WebMethod]
        public string Login(string nameKey, string passwordKey)
        {
            try
            {
                return ClassLib.LoginC(nameKey, passwordKey);
            }
            catch (Exception)
            {
                return "false";
            }

        }
        /// <summary>
        /// 返回实时报警信息
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string SysEvt(string typeStr)
        {

            try
            {
                // The type string is not checked here; ClassLib.GetRealtimeEvent decides how to
                // interpret it.
                return ClassLib.GetRealtimeEvent(typeStr);
            }
            catch (Exception)
            {
                return "false";
            }

        }


        /// <summary>
        /// 制统手动故障注入
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string AsysOKs(string procMsg, string isMsg, string telStr, string procName, string procTime, string nameStr)
        {
            // This call has no try/catch, unlike its neighbours, so an exception from
            // ClassLib.asysOK reaches the web service caller as a fault instead of "false".
            return ClassLib.asysOK(procMsg, isMsg, telStr, procName, procTime, nameStr);
        }

        /// <summary>
        /// 返回实时报警信息
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string SysEvtCount(string SnapshotStr)
        {
            try
            {
                // The snapshot string goes straight to the count helper; any exception becomes
                // "false".
                return ClassLib.GetRealtimeEventCount(SnapshotStr);
            }
            catch (Exception)
            {
                return "false";
            }

        }


        [WebMethod]
        public string[] GetEquipTreeLists()
        {
            try
            {
                return ClassLib.GetEquipTreeList();
            }
            catch(Exception e)
            {
                // On failure the caller gets a two-element array holding the exception text and an
                // empty string, rather than null.
                string[] s = new string[2];
                s[0] = e.ToString();
                s[1] = "";
                return s;
            }
        }

        /// <summary>
        /// 系统参数面板设置
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string ConfList()
        {
            try
            {
                // The equipment configuration list is returned exactly as ClassLib builds it.
                return ClassLib.ConfEquipList();
            }
            catch (Exception)
            {
                return "false";
            }
        }
        /// <summary>
        /// E量/x接点命名
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string ConfListName(string EquipId)
        {
            try
            {
                int equipNo;
                // A non-numeric id returns "false" before any query runs; only the parsed integer,
                // not the raw string, is put into the SQL text.
                if (!int.TryParse(EquipId, out equipNo))
                {
                    return "false";
                }
                string sql = "SELECT [equip_nm] FROM [Equip] where equip_no=" + equipNo;
                DataTable dt = DataCenter.db_proxy.GetDataTableFromSQL(sql);

                // Takes the first column of the first row as the name; when no equipment matches,
                // Rows[0] throws and the catch returns "false".
                return dt.Rows[0].ItemArray[0].ToString();
            }
            catch (Exception)
            {
                return "false";
            }
        }
        /// <summary>
        /// 系统参数，设备controllist
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string SelectEqpYcpYxpConf(string tableName, string counts, string pages, string select_id,string isCount)
        {
            try
            {
                // Only the exact string "false" selects the paged JSON listing; any other value,
                // including null or "False", falls through to the count query, which receives
                // select_id and counts but not pages.
                if (isCount == "false")
                {
                   return ClassLib.SelectEqpYcpYxpConfToJson(tableName, counts, pages, select_id);
                }
                else 
                {
                    return ClassLib.SelectEqpYcpYxpConfToCount(tableName, select_id, counts);
                }


            }
            catch (Exception)
            {
                return "false";
            }
        }
        /// <summary>
        /// 读取功能模块是否在处理队列
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string isProc_Module()
        {
            // Builds a two-flag string: the first flag is 1 when AlarmProc has a GWTelMsg.dll row,
            // the second when it has a GWPhone.dll row. For example, only the first present gives
            // "1,0". There is no try/catch, so a query exception or a null table surfaces as a
            // fault.
            string result = "";
            DataTable dt = ClassLib.GetDataTableFromSQL("select * from AlarmProc where Proc_Module='GWTelMsg.dll'");
            if (dt.Rows.Count > 0)
            {
                result = "1,";
            }
            else
            {
                result = "0,";
            }
            dt = ClassLib.GetDataTableFromSQL("select * from AlarmProc where Proc_Module='GWPhone.dll'");
            if (dt.Rows.Count > 0)
            {
                result += "1";
            }
            else
            {
                result += "0";
            }
            return result;
        }
        /// <summary>
        /// 监控窗体状态
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string RealTimeData(string selectedEquipNo, string tableName)
        {
            try
            {
                // The equipment number and table name are passed on as strings; ClassLib shapes
                // the JSON result.
                return ClassLib.CreateYcpYxpSetToJson(selectedEquipNo, tableName);
            }
            catch (Exception)
            {
                return "false";
            }
        }


        /// <summary>
        /// 监控窗体状态点击量
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string selectycpyxpNums(string nameNumb, string tableName)
        {
            try
            {
                // Returns the helper's string, or "false" if it throws.
                return ClassLib.selectycpyxpNum(nameNumb, tableName);
            }
            catch (Exception)
            {
                return "false";
            }
        }
        /// <summary>
        /// 控制设备步骤指令修改
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string SetUpdateS(string set_nm, string main_instruction, string minor_instruction, string values, string usern)
        {
            try
            {
                // SetUpdate's result is not used here, so "true" means only that the call did not
                // throw.
                ClassLib.SetUpdate(set_nm, main_instruction, minor_instruction, values, usern);
                return "true";
            }
            catch (Exception)
            {
                return "false";
            }
        }
        /// <summary>
        /// 返回实时遥测，遥信设置参数
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string EqpSetSysEvt(string tableName, string wheres, string selectStr)
        {
            try
            {
                // The where and select fragments are handed to ClassLib as given; this layer adds
                // no checks.
                return ClassLib.CreateYcxpSetSysToData(tableName, wheres, selectStr);
            }
            catch (Exception)
            {
                return "false";
            }
        }

        [WebMethod]
        public string UpdateToStrF(string dataStr, string tableName)
        {
            try
            {
                // Returns the helper's string for the posted data and table, or "false" on any
                // exception.
                return ClassLib.UpdateTableStr(dataStr, tableName);
            }
            catch (Exception)
            {
                return "false";
            }
        }
        /// <summary>
        /// 修改系统参数数据
        /// </summary>
        /// <param name="dataStr"></param>
        /// <returns></returns>
        [WebMethod]
        public string UpdateSystemSetParm(string dataStr, string tableName)
        {
            try
            {

                // Same pattern as UpdateToStrF, but for system parameter data.
                return ClassLib.UpdateSystemSetParms(dataStr, tableName);
            }
            catch (Exception)
            {
                return "false";
            }
        }

        /// <summary>
        /// 复位设备信息
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [WebMethod]
        public string Resetting(string data)
        {
            try
            {
                // The reset request string is passed whole to ClassLib.Resettings.
                return ClassLib.Resettings(data);
            }
            catch (Exception)
            {
                return "false";
            }
        }

        /// <summary>
        /// 获取声光窗体Table
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        [WebMethod]
        public string GainAlarmTab(string tableName)
        {
            try
            {
                // A bare catch is used here; it maps every exception to "false", like the typed
                // catches elsewhere.
                return ClassLib.GainAlarmTabs(tableName);
            }
            catch
            {
                return "false";
            }
        }
        /// <summary>
        /// 读取数据库参数设置相关表
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string[] TableToJsonAlls(string tableName)
        {
            try
            {
                // On failure this returns null rather than an empty array, so callers must check
                // for null before indexing.
                return ClassLib.TableToJsonAll(tableName);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 重置报警窗体
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string ResetAlarmTab(string data, string tabName)
        {
            try
            {
                // Both the data and the table name go to ClassLib.ResetAlarmTabs unchanged.
                return ClassLib.ResetAlarmTabs(data, tabName);
            }
            catch
            {
                return "false";
            }
        }

        /// <summary>
        ///  定时任务
        /// </summary>
        /// <param name="actType"> 0全读，1增,2删,3改</param>
        /// <returns></returns>
        [WebMethod]
        public string TimedTaskSer(string tableName, string actType, string data)
        {
            try
            {
                // The action code stays a string and is interpreted only by ClassLib.TimedTask;
                // this method does not check it.
                return ClassLib.TimedTask(tableName, actType, data);
            }
            catch
            {
                return "false";
            }
        }

        /// <summary>
        /// 场景联动修改
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string sceneSaveTab(string tabName, string data)
        {
            try
            {
                // The scene table name and data are passed through; any exception becomes "false".
                return ClassLib.sceneSave(tabName, data);
            }
            catch
            {
                return "false";
            }
        }

        /// <summary>
        /// 视频设置修改
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string VideoConfigs(string data)
        {
            try
            {
                // The video settings string is handed to ClassLib.VideoConfig as is.
                return ClassLib.VideoConfig(data);
            }
            catch
            {
                return "false";
            }
        }


        /// <summary>
        /// 获取门禁对应信息
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string SetGW_MJ_tables(string tableName)
        {
            try
            {

                // The table name selects which access-control data ClassLib returns.
                return ClassLib.SetGW_MJ_table(tableName);
            }
            catch
            {
                return "false";
            }
        }

        /// <summary>
        /// 获取人员头像信息
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public byte[][] SetGW_MJ_MemberPhoto()
        {
            // The fallback is a one-element jagged array whose single entry is null; it is
            // returned only when the helper throws, so the outer array is never null.
            byte[][] ss = new byte[1][];
            try
            {
                return ClassLib.SetGW_MJ_MemberPhotos();
            }
            catch (Exception)
            {
                return ss;
            }
        }

        /// <summary>
        /// 卡片权限设置
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string UpdateCardAtDoors(string data)
        {
            try
            {
                // Returns the helper's answer for the card permission data, or "false" if it
                // throws.
                return ClassLib.UpdateCardAtDoor(data);
            }
            catch (Exception)
            {
                return "false";
            }
        }
        /// <summary>
        /// 获取门控数据状态
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string DoorInfoStatues(string data)
        {
            try
            {
                // The door query string is passed on unchanged.
                return ClassLib.DoorInfoStatue(data);
            }
            catch (Exception)
            {
                return "false";
            }
        }
        /// <summary>
        /// 卡和持卡下修改
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string UpdateCard_Members(string data)
        {
            try
            {
                // Card and holder changes are applied by ClassLib.UpdateCard_Member; this layer
                // only maps exceptions to "false".
                return ClassLib.UpdateCard_Member(data);
            }
            catch (Exception)
            {
                return "false";
            }
        }

        /// <summary>
        /// 移除持卡人
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string SQLDeleteDatas(string tableName, string requirement)
        {
            try
            {
                // The table name and the condition string both reach ClassLib.SQLDeleteData
                // verbatim.
                return ClassLib.SQLDeleteData(tableName, requirement);
            }
            catch (Exception)
            {
                return "false";
            }
        }
        /// <summary>
        /// 添加数据
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string SQLAddDatas(string tableName, string requirement)
        {
            try
            {
                // Same as SQLDeleteDatas, but adds data instead of deleting it.
                return ClassLib.SQLAddData(tableName, requirement);
            }
            catch (Exception)
            {
                return "false";
            }
        }

        /// <summary>
        /// 持卡人添加
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string SQLAdd_Card_Members(string data)
        {


            try
            {
                // The card holder data string is passed whole to the helper.
                return ClassLib.SQLAdd_Card_Member(data);
            }
            catch (Exception)
            {
                return "false";
            }
        }
        [WebMethod]
        public string UpdateHolidays(string data)
        {
            try
            {
                // The holiday update data is passed on unchanged; an exception becomes "false".
                return ClassLib.UpdateHoliday(data);
            }
            catch (Exception)
            {
                return "false";
            }
        }
        /// <summary>
        /// 添加节假日对象
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [WebMethod]
        public string SQLAdd_Holidays(string data)        //添加节假日对象。
        {


            try
            {
                // Returns whatever SQLAdd_Holiday yields, or "false" on failure.
                return ClassLib.SQLAdd_Holiday(data);
            }
            catch (Exception)
            {
                return "false";
            }
        }

        [WebMethod]
        public string[] pageConfigLists()
        {
            try
            {
                // Returns null on failure, so callers must tell that apart from an empty list.
                return ClassLib.pageConfigList();
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// 提交语音识别的语音值
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string ServiceSetVCtrol(string audioData, string userName)
        {
            try
            {
                ClassLib.EnsureRunProxy("", userName);
                // audioData holds comma-separated hexadecimal byte values; for example, "1f,8b,08"
                // becomes bytes 0x1F, 0x8B, 0x08. Each part is parsed in base 16, so a value above
                // ff or a non-hex part throws and lands in the catch.
                string[] all_value = audioData.Split(',');
                byte[] by = new byte[all_value.Length];
                for (int i = 0; i < by.Length; i++)
                {
                    by[i] = Convert.ToByte(all_value[i], 16);
                }
                // The decoded bytes must form a complete GZip stream; the proxy receives the
                // decompressed bytes.
                byte[] result = GZip_Decompress(by);
                WcfVoiceItem wvi = DataCenter.proxy.SetVCtrol(result, userName);

                // A null item means nothing was recognised and gives the recognition-failed
                // message. This is separate from the error message that is returned when an
                // exception occurs.
                if (wvi == null)
                {
                    return "识别失败！";
                }
                return wvi.Vstring;
            }
            catch (Exception err)
            {
                // Each failure overwrites one fixed log file with the exception and the current
                // time, so only the latest error is kept. If the write itself throws, that
                // exception escapes this catch.
                File.WriteAllText(@"d:\ErrorLog.txt", err + "-------" + DateTime.Now.ToLocalTime().ToString());
                return "识别出错！";
            }
        }
        /// <summary>
        /// 提交语音识别的语音值
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string ServiceSetVCtrol1(string audioData, string userName)
        {//新的接口数据，在wcf中去压缩
            try
            {
                ClassLib.EnsureRunProxy("", userName);
                // audioData reaches SetVCtrol1 without hex parsing or decompression; a null result
                // and an exception give the same two messages as ServiceSetVCtrol.
                WcfVoiceItem wvi = DataCenter.proxy.SetVCtrol1(audioData, userName);

                if (wvi == null)
                {
                    return "识别失败！";
                }
                return wvi.Vstring;
            }
            catch (Exception err)
            {
                File.WriteAllText(@"d:\ErrorLog.txt", err + "-------" + DateTime.Now.ToLocalTime().ToString());
                return "识别出错！";

            }
        }
        /// <summary>
        /// Inflates a whole GZip byte array into a new array by copying the decompressing stream
        /// into a memory buffer; input that is not valid GZip makes CopyTo throw.
        /// </summary>
        public static byte[] GZip_Decompress(byte[] inputBytes)
        {//旧的zip压缩方法
            using (var inputStream = new MemoryStream(inputBytes))
            using (var outputStream = new MemoryStream())
            using (var unZipStream = new GZipStream(inputStream, CompressionMode.Decompress))
            {
                unZipStream.CopyTo(outputStream);
                // Closing the GZip stream also closes inputStream, but outputStream stays open, so
                // ToArray below still works; the using blocks then dispose everything again
                // without harm.
                unZipStream.Close();

                //利用默认GZip算法的解压缩方法
                return outputStream.ToArray();
            }
        }
        /// <summary>
        /// 获取当前Webservice中的权限相关
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public UserItem UserPermissions(string userName)
        {
            // The user is removed and then added again, so the entry returned comes from this
            // AddUser call and not from an earlier one. There is no try/catch, so failures surface
            // as faults.
            ClassLib.EnsureRunProxy("", userName);
            WebUserDictionary.RemoveUser(userName);
            WebUserDictionary.AddUser(userName);
            return WebUserDictionary.GetWebUser(userName);
        }
        /// <summary>
        /// web端给APP发起扫码请求
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public bool RichScan(string userName, string data)
        {
            try
            {
                // A false result can mean either that the proxy refused the request or that the
                // call threw.
                return DataCenter.proxy.QRScan4Equip(userName, data);
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// PC申请接收二维码
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string CreateRichScan(string userName)
        {
            try
            {
                // The QR code bytes are Base64-encoded so they can travel as a string; a null
                // array makes ToBase64String throw, which returns "false".
                return Convert.ToBase64String(DataCenter.proxy.CreateQrCode4Owner(userName));
            }
            catch (Exception)
            {
                return "false";
            }
        }


        /// <summary>
        /// 理解窗体权限
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public int UserPermissionsUpdage(string userName, string updateStr, string tableName)
        {
            try
            {
                ClassLib.EnsureRunProxy("", userName);
                // A probe query checks for the WebPage column; a null table is treated as the
                // column being absent, and the column is added as char(1) before any insert runs.
                DataTable dt = ClassLib.GetDataTableFromSQL("select count(*) from " + ClassLib.QuoteName(tableName) + " where WebPage='xxx'");
                if (dt == null)
                {
                    ClassLib.ExecuteSQL("alter table " + ClassLib.QuoteName(tableName) + " add WebPage char(1)");
                }
                // Each '|'-separated segment is one complete value list for ID, Name, the chosen
                // column, MultiScreens and WebPage, placed verbatim in VALUES. For example,
                // "1,'a','p',0,'1'|2,'b','q',0,'1'" runs two inserts.
                string[] values = updateStr.Split('|');
                int int_count = 0;
                string column = "";
                // GWAddinModule keeps its page identifier in ClassName; every other table uses
                // Pages.
                if (tableName == "GWAddinModule")
                {
                    column = "ClassName";
                }
                else
                {
                    column = "Pages";
                }
                for (int i = 0; i < values.Length; i++)
                {
                    int_count += ClassLib.ExecuteSQL("insert into " + ClassLib.QuoteName(tableName) + "(ID,Name," + column + ",MultiScreens,WebPage) values(" + values[i] + ")");
                }
                // Returns the sum of the per-insert counts; if one insert throws partway through,
                // the earlier inserts remain but the method returns 0.
                return int_count;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        ///更新setup.js文件
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public string UpdataSetUp(string dataJSON)
        {
            try
            {
                // MapPath("./") resolves against the current request, and SetUp.js is written into
                // the res folder under that directory.
                string appRoot = Context.Server.MapPath("./");
                // The posted text replaces the whole file in UTF-8; an empty string means success,
                // "false" means failure.
                File.WriteAllText(Path.Combine(appRoot, "res", "SetUp.js"), dataJSON, Encoding.UTF8);//保存setup.js文件
                return "";
            }
            catch (Exception)
            {
                return "false";
            }
        }
    }
}
