/*
 * Converts between DataTable and JSON with JavaScriptSerializer, with its length limit raised to
 * Int32.MaxValue. ToJson emits an array of objects with every cell as a string; ToDataTable
 * rebuilds a table of object-typed columns from such an array.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Script.Serialization;
using System.Collections;
namespace AlarmCenterWeb.Data
{
    public static class DatatableAndJson
    {
        public static string ToJson(this DataTable dt)
        {
            JavaScriptSerializer jss = new JavaScriptSerializer();
            jss.MaxJsonLength = Int32.MaxValue;
            ArrayList arrayList = new ArrayList();
            foreach (DataRow dataRow in dt.Rows)
            {
                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                foreach (DataColumn dataColumn in dt.Columns)
                {
                    // Each cell is turned into a string, so DBNull becomes "" and numbers lose
                    // their type in the JSON.
                    dictionary.Add(dataColumn.ColumnName, dataRow[dataColumn.ColumnName].ToString());
                }
                arrayList.Add(dictionary);
            }
            return jss.Serialize(arrayList);
        }
        public static DataTable ToDataTable(this string json)
        {
            DataTable dataTable = new DataTable();    //实例化
            JavaScriptSerializer js = new JavaScriptSerializer();
            js.MaxJsonLength = Int32.MaxValue;
            ArrayList arrayList = js.Deserialize<ArrayList>(json);
            if (arrayList?.Count > 0)
            {
                // Each array element must deserialize as an object; any other element causes an
                // invalid cast.
                foreach (Dictionary<string, object> dictionary in arrayList)
                {
                    // An empty object ends the loop and returns only the rows read before it.
                    if (dictionary.Count == 0)
                    {
                        return dataTable;
                    }
                    // Columns come from the first object's keys; a later object with a key the
                    // first lacked makes the row assignment throw.
                    if (dataTable.Columns.Count == 0)
                    {
                        foreach (string key in dictionary.Keys)
                        {
                            dataTable.Columns.Add(key, typeof(object));
                        }
                    }
                    DataRow dataRow = dataTable.NewRow();
                    foreach (string key in dictionary.Keys)
                    {
                        dataRow[key] = dictionary[key];
                    }
                    dataTable.Rows.Add(dataRow);
                }
            }
            return dataTable;
        }
    }
}
