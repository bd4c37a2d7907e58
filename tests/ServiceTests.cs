/*
 * Drives AlarmCenter_Services end to end, then checks the results either from the returned strings
 * or by reading the tables back with plain SQL. The constructor deletes the database file and
 * clears DataCenter.proxy, so InitEnsureRunProxy builds new proxies and the database proxy
 * recreates the file from its schema. Exec adds fixture rows and checks that each one touched
 * exactly one row. Column flattens a query's first column into comma text. Plant lays down a small
 * plant that the point tests share.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using AlarmCenter.DataCenter;
using AlarmCenterWeb;
using AlarmCenterWeb.Data;
using Xunit;

/// <summary>
/// The web methods as the host calls them, each test on a new database (so one collection, not in parallel).
/// </summary>
public class ServiceTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so this service and the constructor's reset both
    /// happen before every test.
    /// </summary>
    private readonly AlarmCenter_Services service = new AlarmCenter_Services();

    public ServiceTests()
    {
        // File.Delete ignores a missing file, so the first test starts the same way as the rest.
        File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "AlarmCenter.db"));
        // Without this, EnsureRunProxy would keep the previous test's proxies because the address
        // is unchanged, and the deleted file would not be recreated.
        DataCenter.proxy = null;
        Assert.Equal("true", service.InitEnsureRunProxy("", "admin"));
    }

    private void Exec(params string[] sqls)
    {
        foreach (string sql in sqls)
        {
            // Every statement must change exactly one row, which also checks that each fixture
            // insert landed. A statement touching several rows therefore fails here.
            Assert.Equal(1, service.ExecuteSQLSer(sql));
        }
    }

    private string Column(string sql)
    {
        // Joins the first column of the rows, e.g. "Temp,Flow,Level,Speed". A query the service
        // turns into null makes this throw.
        return string.Join(",", service.GetDataTableFromSQLSer(sql).Rows.Cast<DataRow>().Select(row => row[0]));
    }

    private void Plant()
    {
        // Adds two equipment, three telemetry points on equipment 1 with main instruction W and
        // minor 1 to 3, and a Setpoint setting on W/1, which has the same instructions as the Temp
        // point.
        Exec("insert into Equip values(1,'Chiller','')", "insert into Equip values(2,'Pump','')",
            "insert into ycp values(1,1,'Temp','C','W','1')", "insert into ycp values(1,2,'Press','kPa','W','2')",
            "insert into ycp values(1,3,'Level','m','W','3')", "insert into SetParm values(1,1,'Setpoint','W','1','20')");
    }

    [Fact]
    public void InitEnsureRunProxy_links_the_server_once_and_again_for_another()
    {
        ServerProxy proxy = DataCenter.proxy;
        Assert.Equal(Environment.MachineName, service.GetName2SFService("admin"));
        service.InitEnsureRunProxy("", "admin");
        // The resolved address is the same, so the proxies are kept.
        Assert.Same(proxy, DataCenter.proxy);
        service.InitEnsureRunProxy("localhost", "admin");
        // This passes only while the WcfIP setting is not localhost, since a new address is what
        // triggers the rebuild.
        Assert.NotSame(proxy, DataCenter.proxy);
    }

    [Fact]
    public void Sql_is_run_and_read_back_and_bad_sql_reads_null()
    {
        Assert.Equal(1, service.ExecuteSQLSer("insert into Equip values(1,'Chiller','')"));
        Assert.Equal("Chiller", Column("select equip_nm from Equip"));
        // The table is missing, so the exception is caught and null comes back.
        Assert.Null(service.GetDataTableFromSQLSer("select * from Nowhere"));
        Assert.Equal("Chiller", service.ConfListName("1"));
        Assert.Equal("false", service.ConfListName("x"));
    }

    [Fact]
    public void IsProc_Module_tells_which_modules_are_in_the_queue()
    {
        Exec("insert into AlarmProc values(1,'GWTelMsg.dll','SMS')");
        Assert.Equal("1,0", service.isProc_Module());
    }

    [Fact]
    public void UserPermissions_reads_the_user_and_adds_pages()
    {
        Exec("insert into GWUser values('admin','pw','Curve.dll','Plan')");
        UserItem user = service.UserPermissions("admin");
        Assert.Equal("Curve.dll", user.AddinModules);
        Assert.Equal("Plan", user.EquipPages);
        Assert.Equal(1, service.UserPermissionsUpdage("admin", "1,'Curve','Curve.dll',0,'1'", "GWAddinModule"));
        Assert.Equal("Curve.dll", Column("select ClassName from GWAddinModule where WebPage='1'"));
    }

    /// <summary>
    /// The using block must close before ToArray so that the gzip footer is written;
    /// MemoryStream.ToArray still works after the GZipStream closes the stream. The bytes come out
    /// as two-digit lowercase hex joined by commas.
    /// </summary>
    private static string GzipHex(string text)
    {
        MemoryStream stream = new MemoryStream();
        using (GZipStream zip = new GZipStream(stream, CompressionMode.Compress))
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            zip.Write(bytes, 0, bytes.Length);
        }
        return string.Join(",", stream.ToArray().Select(b => b.ToString("x2")));
    }

    [Fact]
    public void Voice_is_recognised_from_gzipped_hex_bytes()
    {
        // Both voice entry points take the same comma-separated hex of gzipped UTF-8 text.
        Assert.Equal("open door", service.ServiceSetVCtrol(GzipHex("open door"), "admin"));
        Assert.Equal("open door", service.ServiceSetVCtrol1(GzipHex("open door"), "admin"));
        // the gzip of an empty text, as gzip writes it (Mono's GZipStream writes nothing for it)
        Assert.Equal("识别失败！", service.ServiceSetVCtrol("1f,8b,08,00,00,00,00,00,00,03,03,00,00,00,00,00,00,00,00,00", "admin"));
    }

    [Fact]
    public void RichScan_reaches_known_users_and_the_owner_gets_a_png()
    {
        Exec("insert into GWUser values('admin','pw','','')");
        byte[] png = Convert.FromBase64String(service.CreateRichScan("admin"));
        // A PNG starts with byte 0x89 followed by the letters PNG, which are read here from
        // offsets 1 to 3.
        Assert.Equal("PNG", Encoding.ASCII.GetString(png, 1, 3));
        Assert.True(service.RichScan("admin", "equip:1"));
        // guest has no GWUser row.
        Assert.False(service.RichScan("guest", "equip:1"));
    }

    [Fact]
    public void Login_needs_the_users_password()
    {
        Exec("insert into GWUser values('admin','pw','','')");
        Assert.Equal("true", service.Login("admin", "pw"));
        Assert.Equal("false", service.Login("admin", "no"));
        // The quotes in this text are doubled when the query is built, so it is compared as a
        // whole password and matches nothing.
        Assert.Equal("false", service.Login("admin", "' or '1'='1"));
    }

    [Fact]
    public void SysEvt_filters_and_counts_the_events_by_level()
    {
        Exec("insert into RealTimeEvent values(1,'10:00','Door open','','0','','')", "insert into RealTimeEvent values(2,'10:01','Smoke','','0','','')",
            "insert into RealTimeEvent values(3,'10:02','Fire','','0','','')");
        // Levels 1 and 2 keep the first two events; Fire, at level 3, is filtered out.
        Assert.Equal("Door open,Smoke", string.Join(",", service.SysEvt("1,2").ToDataTable().Rows.Cast<DataRow>().Select(row => row["Event"])));
        // The groups "1,2", "3" and the empty one after the last semicolon count 2, 1 and 0.
        Assert.Equal("2,1,0", service.SysEvtCount("1,2;3;"));
    }

    [Fact]
    public void AsysOKs_confirms_the_event_and_sends_the_messages_asked_for()
    {
        Exec("insert into RealTimeEvent values(1,'10:00','Door open','','0','','')");
        Assert.Equal("true", service.AsysOKs("checked", "true", "13800000000,13900000000", "Door open", "10:00", "admin"));
        Assert.Equal("1,checked,admin", Column("select Confirmed||','||ProcMsg||','||ProcUser from RealTimeEvent"));
        // One message is sent per number, each reading event: note.
        Assert.Equal("13800000000,13900000000", Column("select Tel from SentMsg where Msg='Door open: checked'"));
        // Confirming again with isMsg "false" still succeeds but sends nothing, so the two earlier
        // messages remain the only ones.
        Assert.Equal("true", service.AsysOKs("again", "false", "13800000000", "Door open", "10:00", "admin"));
        Assert.Equal("2", Column("select count(*) from SentMsg"));
        // No Fire event exists at 10:00, so nothing is confirmed and no message is sent.
        Assert.Equal("false", service.AsysOKs("checked", "true", "13800000000", "Fire", "10:00", "admin"));
    }

    [Fact]
    public void Alarm_tables_are_read_and_reset()
    {
        Exec("insert into Equip values(1,'Chiller','')", "insert into GWSnapshotConfig values(9,'Old',1,1,1,1,'')");
        // Results come back in the order of the names. The second is checked against GainAlarmTab
        // rather than against a literal.
        Assert.Equal(new[] { "[{\"equip_no\":\"1\",\"equip_nm\":\"Chiller\",\"equip_detail\":\"\"}]", service.GainAlarmTab("GWSnapshotConfig") },
            service.TableToJsonAlls("Equip,GWSnapshotConfig"));
        // The reset replaces the old row 9 with the single row sent.
        Assert.Equal("true", service.ResetAlarmTab("[{\"ID\":1,\"SnapshotName\":\"Alarm\",\"SnapshotLevelMin\":1,\"SnapshotLevelMax\":3,\"MaxCount\":100,\"IsShow\":1,\"IconRes\":\"\"}]", "GWSnapshotConfig"));
        // cut-off rows fail and leave the table as it was
        Assert.Equal("false", service.ResetAlarmTab("[{\"ID\":2,\"SnapshotName\":\"Fault\"", "GWSnapshotConfig"));
        Assert.Equal("[{\"ID\":\"1\",\"SnapshotName\":\"Alarm\",\"SnapshotLevelMin\":\"1\",\"SnapshotLevelMax\":\"3\",\"MaxCount\":\"100\",\"IsShow\":\"1\",\"IconRes\":\"\"}]",
            service.GainAlarmTab("GWSnapshotConfig"));
    }

    [Fact]
    public void Equipment_is_listed_in_order()
    {
        Plant();
        Assert.Equal(new[] { "1,Chiller", "2,Pump" }, service.GetEquipTreeLists());
        Assert.Equal("[{\"equip_no\":\"1\",\"equip_nm\":\"Chiller\",\"equip_detail\":\"\"},{\"equip_no\":\"2\",\"equip_nm\":\"Pump\",\"equip_detail\":\"\"}]", service.ConfList());
    }

    [Fact]
    public void SelectEqpYcpYxpConf_pages_the_points()
    {
        Plant();
        Assert.Equal("[{\"equip_no\":\"1\",\"yc_no\":\"3\",\"yc_nm\":\"Level\",\"unit\":\"m\",\"main_instruction\":\"W\",\"minor_instruction\":\"3\"}]",
            service.SelectEqpYcpYxpConf("ycp", "2", "2", "1", "false"));
        // With the last argument true, the answer is the page count: three points at size 2 round
        // up to 2.
        Assert.Equal("2", service.SelectEqpYcpYxpConf("ycp", "2", "2", "1", "true"));
    }

    [Fact]
    public void SetUpdateS_sets_the_point_and_Resetting_clears_it()
    {
        Plant();
        // Setpoint sits on equipment 1 at W/1, so its new value is stored under the same keys as
        // the Temp telemetry point.
        Assert.Equal("true", service.SetUpdateS("Setpoint", "W", "1", "23", "admin"));
        string data = service.RealTimeData("1", "ycp");
        Assert.Contains("\"minor_instruction\":\"1\",\"value\":\"23\"", data);
        // Point 2 was never set, so it reads empty.
        Assert.Contains("\"minor_instruction\":\"2\",\"value\":\"\"", data);
        Assert.Equal("23", service.selectycpyxpNums("1,1", "ycp"));
        // An unknown setting name answers false.
        Assert.Equal("false", service.SetUpdateS("Nothing", "W", "1", "23", "admin"));
        Assert.Equal("true", service.Resetting("1"));
        // Resetting equipment 1 clears its stored values, so point 1 reads empty again.
        Assert.Equal("", service.selectycpyxpNums("1,1", "ycp"));
    }

    [Fact]
    public void EqpSetSysEvt_selects_what_is_asked()
    {
        Plant();
        // The where text and the column list go into the SQL as written.
        Assert.Equal("[{\"yc_nm\":\"Press\",\"unit\":\"kPa\"}]", service.EqpSetSysEvt("ycp", "equip_no=1 and yc_no=2", "yc_nm,unit"));
    }

    [Fact]
    public void Updates_change_only_the_rows_named_by_their_keys()
    {
        Plant();
        Exec("insert into ycp values(2,2,'Speed','rpm','S','2')");
        // The update is keyed on equip_no and yc_no, so Speed, point 2 of equipment 2, keeps its
        // name.
        Assert.Equal("true", service.UpdateSystemSetParm("[{\"equip_no\":1,\"yc_no\":2,\"yc_nm\":\"Flow\"}]", "ycp"));
        Assert.Equal("Temp,Flow,Level,Speed", Column("select yc_nm from ycp order by equip_no, yc_no"));
        // Equip updates are keyed on the first column, equip_no.
        Assert.Equal("true", service.UpdateToStrF("[{\"equip_no\":2,\"equip_nm\":\"Fan\"}]", "Equip"));
        Assert.Equal("Chiller,Fan", Column("select equip_nm from Equip order by equip_no"));
        // a row's value is kept as sent, whatever the first row's type
        Exec("insert into SetParm values(1,2,'Limit','W','2','30')");
        Assert.Equal("true", service.UpdateSystemSetParm("[{\"equip_no\":1,\"set_no\":1,\"value\":21},{\"equip_no\":1,\"set_no\":2,\"value\":30.5}]", "SetParm"));
        Assert.Equal("21,30.5", Column("select value from SetParm order by set_no"));
    }

    [Fact]
    public void PageConfigLists_answers_the_web_pages()
    {
        Exec("insert into GWAddinModule values(1,'Curve','Curve.dll','',0,'1')", "insert into GWAddinModule values(2,'Report','Report.dll','',0,'0')",
            "insert into GWEquipPages values(1,'Plan','plan.html',0,'1')");
        string[] pages = service.pageConfigLists();
        Assert.Contains("Curve", pages[0]);
        Assert.DoesNotContain("Report", pages[0]);
        Assert.Contains("plan.html", pages[1]);
    }

    [Fact]
    public void TimedTaskSer_reads_adds_changes_and_deletes()
    {
        // Type 1 inserts the rows sent.
        Assert.Equal("true", service.TimedTaskSer("GWProcTimeTBL", "1", "[{\"TableID\":1,\"Proc_Code\":5,\"Time\":\"08:00\",\"Comment\":\"lights\"}]"));
        // Type 3 updates by the first column, TableID, and keeps the columns not sent.
        Assert.Equal("true", service.TimedTaskSer("GWProcTimeTBL", "3", "[{\"TableID\":1,\"Time\":\"09:00\"}]"));
        Assert.Equal("[{\"TableID\":\"1\",\"Proc_Code\":\"5\",\"Time\":\"09:00\",\"Comment\":\"lights\"}]", service.TimedTaskSer("GWProcTimeTBL", "0", ""));
        // Type 2 deletes by TableID, leaving the table empty.
        Assert.Equal("true", service.TimedTaskSer("GWProcTimeTBL", "2", "[{\"TableID\":1}]"));
        Assert.Equal("[]", service.TimedTaskSer("GWProcTimeTBL", "0", ""));
        // An unknown type answers false.
        Assert.Equal("false", service.TimedTaskSer("GWProcTimeTBL", "9", ""));
        Assert.Equal("true", service.TimedTaskSer("GWProcTimeTBL", "1", "[{\"TableID\":2,\"Proc_Code\":5,\"Time\":\"08:00\",\"Comment\":null}]"));
        // Only the row from the last insert remains.
        Assert.Equal("2", Column("select TableID from GWProcTimeTBL"));
    }

    [Fact]
    public void SceneSaveTab_replaces_a_scene_saved_again()
    {
        Assert.Equal("true", service.sceneSaveTab("GWScene", "[{\"ID\":1,\"SceneName\":\"Night\",\"equip_no\":1,\"set_no\":1}]"));
        // Saving ID 1 again deletes the first version before inserting, which leaves one row.
        Assert.Equal("true", service.sceneSaveTab("GWScene", "[{\"ID\":1,\"SceneName\":\"Day\",\"equip_no\":1,\"set_no\":1}]"));
        Assert.Equal("Day", Column("select SceneName from GWScene"));
    }

    [Fact]
    public void VideoConfigs_changes_the_camera()
    {
        Exec("insert into VideoConfig values(1,'Old','')");
        // The row is matched on ID, and both Name and Url are replaced.
        Assert.Equal("true", service.VideoConfigs("[{\"ID\":1,\"Name\":\"Gate\",\"Url\":\"rtsp://cam/1\"}]"));
        Assert.Equal("Gate rtsp://cam/1", Column("select Name||' '||Url from VideoConfig"));
    }

    [Fact]
    public void Access_control_members_cards_and_doors()
    {
        // Members and cards are sent as two JSON arrays joined by '|'.
        Assert.Equal("true", service.SQLAdd_Card_Members("[{\"MemberID\":1,\"Name\":\"Li\"}]|[{\"CardNo\":\"A1\",\"MemberID\":1}]"));
        Assert.Equal("true", service.UpdateCard_Members("[{\"MemberID\":1,\"Name\":\"Wang\"}]|[{\"CardNo\":\"A1\",\"MemberID\":1}]"));
        Assert.Equal("Wang", Column("select Name from GW_MJ_Member"));
        Assert.Equal("[{\"CardNo\":\"A1\",\"MemberID\":\"1\"}]", service.SetGW_MJ_tables("GW_MJ_Card"));
        Exec("insert into GW_MJ_CardDoor values('A1',1)", "insert into GW_MJ_CardDoor values('B2',1)");
        // Card A1's door 1 is replaced by doors 3 and 4; B2 keeps door 1 because it was not sent.
        Assert.Equal("true", service.UpdateCardAtDoors("[{\"CardNo\":\"A1\",\"DoorID\":3},{\"CardNo\":\"A1\",\"DoorID\":4}]"));
        Assert.Equal("A1 3,A1 4,B2 1", Column("select CardNo||' '||DoorID from GW_MJ_CardDoor order by CardNo, DoorID"));
        // Only one member exists, so this blob update touches exactly the one row Exec expects.
        Exec("update GW_MJ_Member set Photo=X'0102'");
        Assert.Equal(new byte[] { 1, 2 }, service.SetGW_MJ_MemberPhoto().Single());
        // Sends raw values in the table's column order, then a raw where clause.
        Assert.Equal("true", service.SQLAddDatas("GW_MJ_Card", "'B2',1"));
        Assert.Equal("true", service.SQLDeleteDatas("GW_MJ_Card", "CardNo='A1'"));
        Assert.Equal("B2", Column("select CardNo from GW_MJ_Card"));
    }

    [Fact]
    public void DoorInfoStatues_answers_the_doors_with_their_values()
    {
        // The door is a yxp point of equipment 2, with a live value stored under its instructions
        // D/1.
        Exec("insert into yxp values(2,1,'Door','closed','open','D','1')", "insert into RealTimeValue values('2','D','1','1')");
        Assert.Contains("\"yx_nm\":\"Door\",\"evt_01\":\"closed\",\"evt_10\":\"open\",\"main_instruction\":\"D\",\"minor_instruction\":\"1\",\"value\":\"1\"", service.DoorInfoStatues("2"));
    }

    [Fact]
    public void Holidays_are_added_and_changed()
    {
        Assert.Equal("true", service.SQLAdd_Holidays("[{\"ID\":1,\"Name\":\"New Year\",\"HolidayDate\":\"01-01\"}]"));
        // The update is keyed on ID, so the name survives while the date changes.
        Assert.Equal("true", service.UpdateHolidays("[{\"ID\":1,\"HolidayDate\":\"01-02\"}]"));
        Assert.Equal("New Year 01-02", Column("select Name||' '||HolidayDate from GW_MJ_Holiday"));
    }
}
