using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Collections;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ConvertJsonDb
{
    public class clsConvertJsonDb
    {
        /// <summary>
        /// Convert  a  DataTable  to  JSON
        /// </summary>
        /// <param name="table">The DataTable you need to convert.</param>
        /// <returns>A String formatted in JSON format.</returns>
        /// <remarks>This is for convert tables with thousand of rows to a JSON array.</remarks>
        public static object dataTableToJSON(DataTable table)
        {
            List<Dictionary<string, object>> oRetorno = new List<Dictionary<string, object>>();

            foreach (DataRow dtrow in table.Rows) //each row wil be a JSON object
            {
                Dictionary<string, object> dtable = new Dictionary<string, object>();
                foreach (DataColumn dtcol in table.Columns) //add each row's col data
                {
                    // Every value becomes a string; DBNull turns into an empty string.
                    dtable[dtcol.ColumnName] = Convert.ToString(dtrow[dtcol]);
                }
                oRetorno.Add(dtable); 
            }

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // The JSON text is returned typed as object.
            return serializer.Serialize(oRetorno);

        }

        /// <summary>
        /// Converst a DataSet to JSON
        /// </summary>
        /// <param name="ds">The DataSet you need to convert to JSON</param>
        /// <returns>A string formmatted in JSON format</returns>
        /// <remarks>This is for convert DataSet with a lot of DataTable with thousand of rows to a JSON array.</remarks>
        public static object dataSetToJsonTable(DataSet ds)
        {
            ArrayList oRetorno = new ArrayList();

            foreach (DataTable dt in ds.Tables)
            {
                List<Dictionary<string, object>> childRow = new List<Dictionary<string, object>>();

                // An empty table still yields one row of empty strings, so its column names appear
                // in the output.
                if (dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        Dictionary<string, object> childRows = new Dictionary<string, object>();
                        foreach (DataColumn col in dt.Columns)
                        {
                            childRows.Add(col.ColumnName, dr[col]);
                        }
                        childRow.Add(childRows);
                    }
                }
                else
                {
                    Dictionary<string, object> childRows = new Dictionary<string, object>();
                    foreach (DataColumn col in dt.Columns)
                    {
                        childRows.Add(col.ColumnName, "");
                    }
                    childRow.Add(childRows);
                }
                oRetorno.Add(childRow);
            }

            // Output is an array holding one inner array per table, in table order. Values keep
            // their native types here.
            return JsonConvert.SerializeObject(oRetorno);

        }

        /// <summary>
        /// Converts a standard JSON array to a DataTable.
        /// </summary>
        /// <param name="jsonString">The JSON array you need to convert to a DataTable.</param>
        /// <returns>A DataTable.</returns>
        /// <remarks>This method is used to convert JSON arrays, this is useful for building a standard JavaScript JSON array to DataTable.</remarks>
        //Needs Newtonsoft.Json.Linq
        //http://www.newtonsoft.com/json
        public static DataTable jsonToDataTable(string jsonString)
        {
            // The input must be a JSON object at the top level; a bare array fails to parse here.
            JObject jOb = JObject.Parse(jsonString);
            //find the first array using Linq
            JArray a = (from x in jOb.Descendants() where x is JArray select (JArray)x).First();
            //build a new JArrary out of that table
            JArray a2 = new JArray();
            // Only the first array in document order is used, and First() throws if there is none.
            // Array elements that are not objects are skipped.
            foreach (JObject o in a.Children<JObject>())
            {
                JObject o2 = new JObject();
                foreach (JProperty p in o.Properties())
                {
                    // Nested objects and arrays are dropped, so each column holds a scalar.
                    if (p.Value is JValue)
                    {
                        o2.Add(p.Name, p.Value);
                    }
                }
                a2.Add(o2);
            }
            DataTable dt = Newtonsoft.Json.JsonConvert.DeserializeObject<DataTable>(a2.ToString());
            return dt;
        }

        /// <summary>
        /// Converts a JSON String to a DataTable
        /// </summary>
        /// <param name="jsonString">JSON String to convert</param>
        public static DataTable JsonStringToDataTable(string jsonString)
        {
            DataTable dt = new DataTable();
            // Every bracket is removed and rows are split on "},{". Values must not contain
            // brackets, braces, commas or quotes, or rows and fields split in the wrong place.
            string[] jsonStringArray = Regex.Split(jsonString.Replace("[", "").Replace("]", ""), "},{");
            List<string> ColumnsName = new List<string>();

            foreach (string jSA in jsonStringArray)
            {
                string[] jsonStringData = Regex.Split(jSA.Replace("{", "").Replace("}", ""), ",");

                foreach (string ColumnsNameData in jsonStringData)
                {
                    try
                    {
                        int idx = ColumnsNameData.IndexOf(":");
                        // idx - 1 stops before the closing quote of the key, as in "Placa":. A
                        // field with no colon gives idx -1 and throws here.
                        string ColumnsNameString = ColumnsNameData.Substring(0, idx - 1).Replace("\"", "");
                        if (!ColumnsName.Contains(ColumnsNameString))
                        {
                            ColumnsName.Add(ColumnsNameString);
                        }
                    }
                    catch (Exception ex)
                    {

                        Console.WriteLine(ex.Message);
                        throw new Exception(string.Format("Error Parsing Column Name : {0}", ColumnsNameData));
                    }

                }
                // Column names come from the first object only.
                break;
            }



            foreach (string AddColumnName in ColumnsName)
            {

                dt.Columns.Add(AddColumnName);
            }
            foreach (string jSA in jsonStringArray)
            {
                string[] jsonStringData = Regex.Split(jSA.Replace("{", "").Replace("}", ""), ",");
                DataRow nr = dt.NewRow();
                foreach (string rowData in jsonStringData)
                {
                    try
                    {
                        int idx = rowData.IndexOf(":");
                        string rowColumnName = rowData.Substring(0, idx - 1).Replace("\"", "");
                        string rowColumnData = rowData.Substring(idx + 1).Replace("\"", "");
                        // A key missing from the first object has no column; the catch below logs
                        // it and the field is skipped.
                        nr[rowColumnName] = rowColumnData;
                    }
                    catch (Exception ex)
                    {

                        Console.WriteLine(ex.Message);
                    }
                }
                dt.Rows.Add(nr);
            }
            return dt;
        }

        /// <summary>
        /// Converts a JSON string to a DataSet
        /// </summary>
        /// <param name="jsonString">JSON String to Convert</param>
        /// <returns>A DataSet</returns>
        public static DataSet jsonTableToDataSet(string jsonString)
        {
            DataSet dataSetList = new DataSet();
            // Merge copies the parsed table into a new DataSet as its only table.
            dataSetList.Merge(JsonStringToDataTable(jsonString));

            return dataSetList;
        }

        public static DataSet jsonToDataSet(string jsonString)
        {
            try
            {
                XmlDocument xd = new XmlDocument();
                // The outer braces are stripped and the content is wrapped under rootNode, so the
                // XML gets a single root element.
                jsonString = "{ \"rootNode\": {" + jsonString.Trim().TrimStart('{').TrimEnd('}') + "} }";
                xd = JsonConvert.DeserializeXmlNode(jsonString);
                System.Data.DataSet ds = new System.Data.DataSet();
                ds.ReadXml(new XmlNodeReader(xd));
                return ds;
            }
            catch (Exception ex)
            {
                // Any conversion failure surfaces as ArgumentException carrying the inner message.
                throw new ArgumentException(ex.Message);
            }
        }

    }
}
