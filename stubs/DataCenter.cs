// Stand-in for the AlarmCenter server's client library AlarmCenter.DataCenter (the maker's
// product, not to be had): the links to the server and to its database, and the web users.
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Data;
using System.IO;
using Mono.Data.Sqlite;

namespace AlarmCenter.DataCenter
{
    public static class DataCenter
    {
        public static ServerProxy proxy;
        public static DataBaseProxy db_proxy;

        public static UserItem GetUserItem(string name)
        {
            DataTable dt = db_proxy.GetDataTableFromSQL("select * from GWUser where UserName=" + DataBaseProxy.Quote(name));
            if (dt.Rows.Count == 0)
            {
                return null;
            }
            DataRow row = dt.Rows[0];
            return new UserItem { UserName = row["UserName"].ToString(), AddinModules = row["AddinModules"].ToString(), EquipPages = row["EquipPages"].ToString() };
        }
    }

    public class UserItem
    {
        public string UserName;
        public string AddinModules;
        public string EquipPages;
    }

    public static class WebUserDictionary
    {
        private static readonly ConcurrentDictionary<string, UserItem> users = new ConcurrentDictionary<string, UserItem>();

        public static UserItem GetWebUser(string name)
        {
            UserItem item;
            users.TryGetValue(name, out item);
            return item;
        }

        public static void AddUser(string name)
        {
            users[name] = DataCenter.GetUserItem(name);
        }

        public static void RemoveUser(string name)
        {
            UserItem item;
            users.TryRemove(name, out item);
        }
    }

    /// <summary>
    /// The server's database: the SQLite file named by the DataBase setting, made from the schema beside it when missing.
    /// </summary>
    public class DataBaseProxy
    {
        private readonly string connection;

        public DataBaseProxy(string serverIP)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["DataBase"]);
            connection = "Data Source=" + file;
            if (!File.Exists(file))
            {
                ExecuteSQL(File.ReadAllText(Path.Combine(Path.GetDirectoryName(file), "AlarmCenter.sql")));
            }
        }

        public DataTable GetDataTableFromSQL(string sql)
        {
            DataTable dt = new DataTable("Table");
            new SqliteDataAdapter(sql, connection).Fill(dt);
            return dt;
        }

        internal static string Quote(object value)
        {
            return "'" + value.ToString().Replace("'", "''") + "'";
        }

        public int ExecuteSQL(string sql)
        {
            using (SqliteConnection conn = new SqliteConnection(connection))
            using (SqliteCommand command = new SqliteCommand(sql, conn))
            {
                conn.Open();
                return command.ExecuteNonQuery();
            }
        }
    }
}
