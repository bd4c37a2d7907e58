/*
 * Serves the web methods' data needs through two static proxies held in DataCenter: a database
 * proxy for SQL reads and writes on the configuration tables, and a server proxy for live events,
 * point values, parameter setting, equipment reset and SMS. EnsureRunProxy has to run before the
 * rest, since most methods here dereference those proxies. Row-oriented writes take a JSON array,
 * turn it into a DataTable with ToDataTable, and send one UPDATE, INSERT or DELETE per row through
 * UpdateRows, InsertRows and DeleteRows. Reads go back out through ToJson. Values are embedded in
 * the SQL text through Quote, and table or column names through QuoteName.
 */
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using AlarmCenter.DataCenter;
using AlarmCenterWeb.Data;

namespace AlarmCenterWeb
{
    /// <summary>
    /// Web服务的公共方法：连接服务器，读写数据库
    /// </summary>
    public static class ClassLib
    {
        /// <summary>
        /// The address the current proxies were built for. It is shared by all callers and lets
        /// EnsureRunProxy skip rebuilding while the address stays the same.
        /// </summary>
        private static string serverIP;

        public static string EnsureRunProxy(string wcfIP, string pageUserNm)
        {
            // An empty or null address falls back to the WcfIP app setting, so the comparison
            // below uses the resolved address. A call with "" therefore matches an earlier call
            // made with the configured value.
            if (string.IsNullOrEmpty(wcfIP))
            {
                wcfIP = ConfigurationManager.AppSettings["WcfIP"];
            }
            // Both proxies are replaced together when no server proxy exists yet or the address
            // changed. Only proxy is tested for null; db_proxy is set beside it in the same
            // branch.
            if (DataCenter.proxy == null || wcfIP != serverIP)
            {
                DataCenter.db_proxy = new DataBaseProxy(wcfIP);
                DataCenter.proxy = new ServerProxy(wcfIP);
                // This is recorded only after both constructors return, so a constructor that
                // throws leaves serverIP unchanged and the next call tries the rebuild again.
                serverIP = wcfIP;
            }
            if (!string.IsNullOrEmpty(pageUserNm))
            {
                // Each call that gives a user name refreshes that user's entry, even when the
                // proxies were kept.
                WebUserDictionary.AddUser(pageUserNm);
            }
            return "true";
        }

        public static DataTable GetDataTableFromSQL(string sql)
        {
            // Any exception from the database proxy, such as malformed SQL or a missing table,
            // becomes null, so callers that read Rows from the result throw instead. ExecuteSQL
            // below has no such catch, so write failures reach its caller.
            try
            {
                return DataCenter.db_proxy.GetDataTableFromSQL(sql);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static int ExecuteSQL(string sql)
        {
            return DataCenter.db_proxy.ExecuteSQL(sql);
        }

        private static string Quote(object value)
        {
            // Wraps the value's text in single quotes and doubles any quote inside, so O'Neil
            // becomes 'O''Neil'. DBNull gives '' because its ToString is empty; a null reference
            // throws.
            return "'" + value.ToString().Replace("'", "''") + "'";
        }

        /// <summary>
        /// 表名、列名加方括号
        /// </summary>
        internal static string QuoteName(string name)
        {
            // A name such as a]b becomes [a]]b].
            return "[" + name.Replace("]", "]]") + "]";
        }

        public static string LoginC(string name, string pwd)
        {
            // Name and password are matched as quoted literals, so quote characters in either are
            // compared as part of the text.
            DataTable dt = GetDataTableFromSQL("select * from GWUser where UserName=" + Quote(name) + " and UserPWD=" + Quote(pwd));
            return dt.Rows.Count > 0 ? "true" : "false";
        }

        /// <summary>
        /// 返回级别在levels（逗号分隔）中的实时报警
        /// </summary>
        public static string GetRealtimeEvent(string levels)
        {
            DataView view = DataCenter.proxy.GetRealTimeEvents().DefaultView;
            // levels is placed into the filter as given, so "1,2" gives Level in (1,2). ToTable
            // copies only the rows the view lets through.
            view.RowFilter = "Level in (" + levels + ")";
            return view.ToTable().ToJson();
        }

        /// <summary>
        /// 各组（分号分隔）实时报警的条数，逗号连接
        /// </summary>
        public static string GetRealtimeEventCount(string groups)
        {
            // The events are fetched once and filtered per group. Splitting "1,2;3;" gives "1,2",
            // "3" and "", and with the test's events these count as 2, 1 and 0. An empty group
            // yields 0 without building a filter, so a trailing semicolon adds a zero.
            DataTable dt = DataCenter.proxy.GetRealTimeEvents();
            return string.Join(",", groups.Split(';').Select(levels => levels == "" ? 0 : dt.Select("Level in (" + levels + ")").Length));
        }

        /// <summary>
        /// 确认报警，并按需要短信通知
        /// </summary>
        public static string asysOK(string procMsg, string isMsg, string telStr, string procName, string procTime, string userName)
        {
            // procName is passed as the event text and procTime as its time. When the confirmation
            // is refused, no messages go out.
            if (!DataCenter.proxy.ConfirmEvent(procName, procTime, procMsg, userName))
            {
                return "false";
            }
            // Only the exact text "true" sends messages. Empty entries are dropped, so "a,,b"
            // sends two messages, each reading procName: procMsg, e.g. "Door open: checked".
            if (isMsg == "true")
            {
                foreach (string tel in telStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    DataCenter.proxy.SendMsg(tel, procName + ": " + procMsg);
                }
            }
            return "true";
        }

        public static string[] GetEquipTreeList()
        {
            DataTable dt = GetDataTableFromSQL("select equip_no,equip_nm from Equip order by equip_no");
            // Each equipment becomes "number,name", e.g. "1,Chiller", in equip_no order.
            return dt.Rows.Cast<DataRow>().Select(row => row[0] + "," + row[1]).ToArray();
        }

        public static string ConfEquipList()
        {
            return GetDataTableFromSQL("select * from Equip order by equip_no").ToJson();
        }

        /// <summary>
        /// ycp、yxp、SetParm表的点号列
        /// </summary>
        private static string NumberColumn(string tableName)
        {
            // Any name other than ycp or yxp maps to set_no.
            return tableName == "ycp" ? "yc_no" : tableName == "yxp" ? "yx_no" : "set_no";
        }

        public static string SelectEqpYcpYxpConfToJson(string tableName, string counts, string pages, string equipNo)
        {
            // counts is the page size and pages is the 1-based page number. With size 2 and page 2
            // the query is limit 2 offset 2, which returns the third point. Non-numeric text makes
            // int.Parse throw.
            int count = int.Parse(counts);
            return GetDataTableFromSQL("select * from " + QuoteName(tableName) + " where equip_no=" + Quote(equipNo) + " order by " + NumberColumn(tableName)
                + " limit " + count + " offset " + (int.Parse(pages) - 1) * count).ToJson();
        }

        public static string SelectEqpYcpYxpConfToCount(string tableName, string equipNo, string counts)
        {
            // The equipment's points are counted, then rounded up into pages: 3 points at size 2
            // give (3+2-1)/2 = 2. A size of 0 throws DivideByZeroException.
            int rows = Convert.ToInt32(GetDataTableFromSQL("select count(*) from " + QuoteName(tableName) + " where equip_no=" + Quote(equipNo)).Rows[0][0]);
            int count = int.Parse(counts);
            return ((rows + count - 1) / count).ToString();
        }

        private static string PointValue(DataRow row)
        {
            // The live value is looked up by the row's equip_no, main_instruction and
            // minor_instruction, so the table must carry those three columns.
            return DataCenter.proxy.GetValue(row["equip_no"].ToString(), row["main_instruction"].ToString(), row["minor_instruction"].ToString());
        }

        /// <summary>
        /// 设备的遥测/遥信点及其实时值
        /// </summary>
        public static string CreateYcpYxpSetToJson(string equipNo, string tableName)
        {
            DataTable dt = GetDataTableFromSQL("select * from " + QuoteName(tableName) + " where equip_no=" + Quote(equipNo) + " order by " + NumberColumn(tableName));
            // The value column is added as a string column after loading, then filled with one
            // server call per row.
            dt.Columns.Add("value");
            foreach (DataRow row in dt.Rows)
            {
                row["value"] = PointValue(row);
            }
            return dt.ToJson();
        }

        public static string selectycpyxpNum(string nameNumb, string tableName)
        {
            // nameNumb is "equipNo,pointNo", e.g. "1,1". Text without a comma makes point[1]
            // throw, and no matching row makes Rows[0] throw.
            string[] point = nameNumb.Split(',');
            return PointValue(GetDataTableFromSQL("select * from " + QuoteName(tableName) + " where equip_no=" + Quote(point[0])
                + " and " + NumberColumn(tableName) + "=" + Quote(point[1])).Rows[0]);
        }

        public static void SetUpdate(string set_nm, string main_instruction, string minor_instruction, string value, string userName)
        {
            // Only equip_no is read. The setting is found by its name and instructions, and the
            // value is then sent to that equipment with the same instructions. An unknown set_nm
            // leaves no row, so Rows[0] throws.
            DataRow row = GetDataTableFromSQL("select equip_no from SetParm where set_nm=" + Quote(set_nm) + " and main_instruction="
                + Quote(main_instruction) + " and minor_instruction=" + Quote(minor_instruction)).Rows[0];
            DataCenter.proxy.SetParm(row[0].ToString(), main_instruction, minor_instruction, value, userName);
        }

        public static string CreateYcxpSetSysToData(string tableName, string wheres, string selectStr)
        {
            // selectStr and wheres are inserted into the SQL verbatim, e.g. "yc_nm,unit" and
            // "equip_no=1 and yc_no=2"; only the table name is bracketed.
            return GetDataTableFromSQL("select " + selectStr + " from " + QuoteName(tableName) + " where " + wheres).ToJson();
        }

        /// <summary>
        /// 按keys列（缺省为第一列）修改各行
        /// </summary>
        private static string UpdateRows(DataTable dt, string tableName, params string[] keys)
        {
            // With no keys given, the first column identifies each row, which is how the callers
            // that pass only a table name work.
            if (keys.Length == 0)
            {
                keys = new[] { dt.Columns[0].ColumnName };
            }
            foreach (DataRow row in dt.Rows)
            {
                // One statement runs per row: each non-key column is set to its quoted value and
                // the key columns form the WHERE. For {"equip_no":1,"yc_no":2,"yc_nm":"Flow"}
                // keyed on equip_no and yc_no, this is update [ycp] set [yc_nm]='Flow' where
                // [equip_no]='1' and [yc_no]='2'. Columns missing from the data keep their stored
                // values.
                ExecuteSQL("update " + QuoteName(tableName) + " set "
                    + string.Join(",", dt.Columns.Cast<DataColumn>().Where(column => !keys.Contains(column.ColumnName)).Select(column => QuoteName(column.ColumnName) + "=" + Quote(row[column])))
                    + " where " + string.Join(" and ", keys.Select(key => QuoteName(key) + "=" + Quote(row[key]))));
            }
            // The result is "true" even when no row matched its keys.
            return "true";
        }

        private static string InsertRows(DataTable dt, string tableName)
        {
            // The column list comes from the data, not from the table, so columns absent from the
            // JSON are left to the table's defaults.
            string columns = string.Join(",", dt.Columns.Cast<DataColumn>().Select(column => QuoteName(column.ColumnName)));
            foreach (DataRow row in dt.Rows)
            {
                // Rows are inserted one statement at a time with no transaction, so if one fails,
                // the rows before it stay in the table.
                ExecuteSQL("insert into " + QuoteName(tableName) + "(" + columns + ") values(" + string.Join(",", row.ItemArray.Select(Quote)) + ")");
            }
            return "true";
        }

        /// <summary>
        /// 按第一列删除各行
        /// </summary>
        private static string DeleteRows(DataTable dt, string tableName)
        {
            foreach (DataRow row in dt.Rows)
            {
                // Only the first column is used, so every stored row sharing that value is
                // deleted, e.g. all door rows of card A1.
                ExecuteSQL("delete from " + QuoteName(tableName) + " where " + QuoteName(dt.Columns[0].ColumnName) + "=" + Quote(row[0]));
            }
            return "true";
        }

        public static string UpdateTableStr(string dataStr, string tableName)
        {
            return UpdateRows(dataStr.ToDataTable(), tableName);
        }

        public static string UpdateSystemSetParms(string dataStr, string tableName)
        {
            // Equip rows are keyed on equip_no alone. Point and setting tables are keyed on
            // equip_no plus their number column, e.g. equip_no and yc_no for ycp, so the same
            // point number under another equipment is untouched.
            if (tableName == "Equip")
            {
                return UpdateRows(dataStr.ToDataTable(), tableName, "equip_no");
            }
            return UpdateRows(dataStr.ToDataTable(), tableName, "equip_no", NumberColumn(tableName));
        }

        public static string Resettings(string data)
        {
            // data is a comma list of equipment numbers, each reset in turn, so "1,2" resets two.
            foreach (string equipNo in data.Split(','))
            {
                DataCenter.proxy.ResetEquip(equipNo);
            }
            return "true";
        }

        public static string GainAlarmTabs(string tableName)
        {
            return GetDataTableFromSQL("select * from " + QuoteName(tableName)).ToJson();
        }

        public static string[] TableToJsonAll(string tableNames)
        {
            // Returns one JSON string per table name, in the order given.
            return tableNames.Split(',').Select(GainAlarmTabs).ToArray();
        }

        public static string ResetAlarmTabs(string data, string tableName)
        {
            // The data is converted before the table is emptied, so if the conversion throws, the
            // stored rows remain.
            DataTable dt = data.ToDataTable();
            ExecuteSQL("delete from " + QuoteName(tableName));
            return InsertRows(dt, tableName);
        }

        /// <summary>
        /// 定时任务：0全读，1增，2删，3改
        /// </summary>
        public static string TimedTask(string tableName, string actType, string data)
        {
            // actType is compared as text; any other value, null included, gives "false".
            switch (actType)
            {
                case "0":
                    return GainAlarmTabs(tableName);
                case "1":
                    return InsertRows(data.ToDataTable(), tableName);
                case "2":
                    return DeleteRows(data.ToDataTable(), tableName);
                case "3":
                    return UpdateRows(data.ToDataTable(), tableName);
                default:
                    return "false";
            }
        }

        /// <summary>
        /// 保存各行：删去第一列相同的行，再插入
        /// </summary>
        public static string sceneSave(string tableName, string data)
        {
            DataTable dt = data.ToDataTable();
            // Deleting by the first column before inserting makes a resave replace the old row
            // rather than duplicate it: saving ID 1 twice leaves one row holding the second
            // contents.
            DeleteRows(dt, tableName);
            return InsertRows(dt, tableName);
        }

        public static string VideoConfig(string data)
        {
            return UpdateRows(data.ToDataTable(), "VideoConfig");
        }

        public static string SetGW_MJ_table(string tableName)
        {
            return GainAlarmTabs(tableName);
        }

        public static byte[][] SetGW_MJ_MemberPhotos()
        {
            DataTable dt = GetDataTableFromSQL("select Photo from GW_MJ_Member order by MemberID");
            // A member whose Photo is null gives a null entry, since DBNull is not a byte array.
            // Entries follow MemberID order.
            return dt.Rows.Cast<DataRow>().Select(row => row[0] as byte[]).ToArray();
        }

        /// <summary>
        /// 替换各卡的门禁权限
        /// </summary>
        public static string UpdateCardAtDoor(string data)
        {
            // Through sceneSave, the first column (the card number) removes every stored door of
            // each card sent, and the rows sent are then inserted; other cards keep their doors.
            return sceneSave("GW_MJ_CardDoor", data);
        }

        public static string DoorInfoStatue(string data)
        {
            // data is an equipment number, and the doors are that equipment's yxp points with
            // their live values.
            return CreateYcpYxpSetToJson(data, "yxp");
        }

        /// <summary>
        /// data为“持卡人|卡”
        /// </summary>
        public static string UpdateCard_Member(string data)
        {
            // data is split on '|' into members, then cards. Members are updated first, so a
            // failure on the cards leaves the member changes in place. Text without '|' makes
            // tables[1] throw.
            string[] tables = data.Split('|');
            UpdateRows(tables[0].ToDataTable(), "GW_MJ_Member");
            return UpdateRows(tables[1].ToDataTable(), "GW_MJ_Card");
        }

        public static string SQLAdd_Card_Member(string data)
        {
            // This uses the same layout as UpdateCard_Member but inserts, and members go in before
            // cards.
            string[] tables = data.Split('|');
            InsertRows(tables[0].ToDataTable(), "GW_MJ_Member");
            return InsertRows(tables[1].ToDataTable(), "GW_MJ_Card");
        }

        public static string SQLDeleteData(string tableName, string requirement)
        {
            // requirement is a raw WHERE clause, e.g. CardNo='A1'. The answer is "true" whatever
            // the row count.
            ExecuteSQL("delete from " + QuoteName(tableName) + " where " + requirement);
            return "true";
        }

        public static string SQLAddData(string tableName, string requirement)
        {
            // requirement is a raw VALUES list in the table's column order, e.g. 'B2',1.
            ExecuteSQL("insert into " + QuoteName(tableName) + " values(" + requirement + ")");
            return "true";
        }

        public static string UpdateHoliday(string data)
        {
            return UpdateRows(data.ToDataTable(), "GW_MJ_Holiday");
        }

        public static string SQLAdd_Holiday(string data)
        {
            return InsertRows(data.ToDataTable(), "GW_MJ_Holiday");
        }

        /// <summary>
        /// Web页面用的功能模块和设备页面
        /// </summary>
        public static string[] pageConfigList()
        {
            // Returns two JSON strings, modules first and equipment pages second, each limited to
            // rows whose WebPage is the text '1'.
            return new[] { GetDataTableFromSQL("select * from GWAddinModule where WebPage='1'").ToJson(), GetDataTableFromSQL("select * from GWEquipPages where WebPage='1'").ToJson() };
        }
    }
}
