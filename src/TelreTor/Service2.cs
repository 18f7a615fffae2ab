/*
 * A SOAP web service that saves uploaded XML text to disk, hands out update files by version or
 * last-write time, relays mail records and their attachments through the Pochta table and a
 * WebMail folder, runs caller-supplied SQL against two MySQL databases, and collects and archives
 * per-code error and confirmation XML files. The file-handling methods first call ReadINI, which
 * loads folder paths from an INI file into private fields and creates the base folders. The mail
 * methods and FetchData3 authenticate by comparing the caller's secret with the MD5 of the stored
 * password. The instance fields connection, dataAdapter and dataSet are reassigned or cleared on
 * each call. Query results pass through SetUtcDateTime before they are returned.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Web;
using System.Web.Services;
using MySql.Data.MySqlClient;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Text;
using System.Configuration;
using MySql.Data.Helper;

namespace TelreTor
{
    [WebService(Namespace = "TelreTor")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class Service2 : System.Web.Services.WebService
    {
        /// <summary>
        /// Shared by the query and mail methods; each call creates a new connection and adapter
        /// here instead of reusing earlier ones.
        /// </summary>
        public MySqlConnection connection;
        public MySqlDataAdapter dataAdapter;
        /// <summary>
        /// Used only by Insert, Update and RefreshTable, which get a fresh unopened connection
        /// through SetConnection.
        /// </summary>
        public MySqlConnection sql_con;
        public MySqlCommand sql_cmd;
        public MySqlDataAdapter DB;

        /// <summary>
        /// Reused across calls: every method clears its Tables before Fill, so Tables[0] always
        /// holds the latest result.
        /// </summary>
        public DataSet dataSet = new DataSet();
        public DataTable DT = null;
        public DataSet DS1 = null;

        /// <summary>
        /// These paths stay empty until ReadINI succeeds, so methods that use them call ReadINI
        /// first.
        /// </summary>
        private IniFile INI = null;
        private string pathDir = string.Empty;
        private string pathErr = string.Empty;
        private string pathArx = string.Empty;
        private string pathPotv = string.Empty;
        public string Emb_Kod = string.Empty;
        public string pathWebMail = string.Empty;
        public string pathInBox = string.Empty;
        public string pathOutBox = string.Empty;

        public FileInfo[] files = null;
        public DirectoryInfo dir = null;

        /// <summary>
        /// Both strings are read when the service is constructed; connectstr serves FetchData and
        /// UpdateStatus, and connectstr1 serves the mail methods, FetchData3, FetchData4 and
        /// SetConnection.
        /// </summary>
        public string connectstr =  ConfigurationManager.ConnectionStrings["MySQLConsulConnString"].ConnectionString;

        public string connectstr1 = ConfigurationManager.ConnectionStrings["MySQLWebMailConnString"].ConnectionString;

        [WebMethod]
        public string KU(string str, string tname)
        {
            // Returns "0" on success, "-1" if the INI file is missing, or "-1 | " followed by a
            // reason.
            string answer = "0";
            if (ReadINI() == -1) return "-1";
            try
            {
                // A GUID in "N" form (32 hex digits) makes each name unique, so repeated uploads
                // with the same tname never overwrite each other; tname "123" gives "123-<32
                // hex>.xml".
                string file = pathDir + tname + "-" + Guid.NewGuid().ToString("N") + ".xml";
                // Rejects a tname whose resolved path leaves pathDir, for example one containing
                // "..\".
                if (!InFolder(file, pathDir)) return "-1 | Не могу сохранить!";
                FileStream filestream = new FileStream(file, FileMode.Create, FileAccess.Write);

                // Encoding.UTF8.GetBytes emits no byte-order mark, so the file holds exactly the
                // encoded text.
                byte[] bytes_in_file = System.Text.Encoding.UTF8.GetBytes(str);
                filestream.Write(bytes_in_file, 0, bytes_in_file.Length);

                filestream.Close();
                if (!File.Exists(file)) answer = "-1 | Не могу сохранить!";
            }
            catch (Exception ex1)
            {
                answer = "-1 | " + ex1.Message;
            }
            return answer;
        }

        [WebMethod]
        public DataTable Version(DataTable DT)
        {
            string str_fnm = string.Empty;
            string str_ver = string.Empty;

            // Returns null rather than the table when the INI file is missing.
            if (ReadINI() == -1) return null;
            string dir_name = pathDir + "\\UpDate\\";
            CheckAndCreate(dir_name);

            // The caller's table must have FileName, FileVersion, FileNewVersion and File columns;
            // rows are changed in place and the same table is returned.
            foreach (DataRow dr in DT.Rows)
            {
                str_fnm = dir_name + dr["FileName"];
                if (File.Exists(str_fnm) && InFolder(str_fnm, dir_name))
                {
                    str_ver = FileVersionInfo.GetVersionInfo(str_fnm).ProductVersion;
                    // An exact string comparison, so any difference, older or newer, makes the
                    // server send its copy; rows whose file is absent come back unchanged.
                    if (str_ver != dr["FileVersion"].ToString())
                    {
                        dr["FileNewVersion"] = str_ver;
                        FileStream fs_fnm = File.OpenRead(str_fnm);
                        byte[] bytes = new byte[fs_fnm.Length];
                        // A single Read fills the buffer sized to the whole file.
                        fs_fnm.Read(bytes, 0, bytes.Length);
                        fs_fnm.Close();
                        dr["File"] = bytes;
                    }
                }
            }
            return DT;
        }

        [WebMethod]
        public DataTable LastWrite(DataTable DT1)
        {
            string str_fnm = string.Empty;
            if (ReadINI() == -1) return null;

            // Unlike Version, the result is a new table held in the shared DT field, containing
            // only the files that are newer than the caller's copy.
            DT = new DataTable("DIC1");
            DT.Columns.Add(new DataColumn("FileName", Type.GetType("System.String")));
            DT.Columns.Add(new DataColumn("FileLastWrite", Type.GetType("System.DateTime")));
            DT.Columns.Add(new DataColumn("File", Type.GetType("System.Byte[]")));

            string dir_name = pathDir + "\\UpDate\\";
            CheckAndCreate(dir_name);

            foreach (DataRow dr in DT1.Rows)
            {
                str_fnm = dir_name + dr["FileName"].ToString();
                if (File.Exists(str_fnm) && InFolder(str_fnm, dir_name))
                {
                    DateTime lastwrite = File.GetLastWriteTimeUtc(str_fnm);
                    // The server time is UTC, and Convert.ToDateTime does not convert the caller's
                    // value, so the comparison only holds when FileLastWrite is also UTC; for
                    // example, a caller at 10:00 UTC and a file written at 10:05 UTC means the
                    // file is sent.
                    if (lastwrite > Convert.ToDateTime(dr["FileLastWrite"]))
                    {
                        DataRow dr1 = DT.NewRow();
                        dr1["FileName"] = dr["FileName"].ToString();
                        dr1["FileLastWrite"] = lastwrite;

                        FileStream fs_fnm = File.OpenRead(str_fnm);
                        byte[] bytes = new byte[fs_fnm.Length];
                        fs_fnm.Read(bytes, 0, bytes.Length);
                        fs_fnm.Close();
                        dr1["File"] = bytes;
                        DT.Rows.Add(dr1);
                    }
                }
            }
            return DT;
        }

        [WebMethod]
        public string WM_Sent(DataTable dtb, string name, string secr)
        {
            string answer = "0";
            if (ReadINI() == -1) return "-1";

            connection = new MySqlConnection(connectstr1);
            dataAdapter = new MySqlDataAdapter("", connection);
            dataAdapter.SelectCommand.CommandText = "select password from users where name=@name";
            dataAdapter.SelectCommand.Parameters.AddWithValue("@name", name);
            dataSet.Tables.Clear();
            dataAdapter.Fill(dataSet);

            // An unknown user ends the call with an error text that names the user.
            if (dataSet.Tables[0].Rows.Count == 0) return "Фойдаланувчи" + name + " топилмади!";
            // The secret must equal the lowercase hex MD5 of the stored password value, not the
            // password itself.
            string str_pass = GetMD5Hash(dataSet.Tables[0].Rows[0]["password"].ToString());
            if (str_pass != secr) return name + " фойдаланувчисига рухсат ёпилган";
            try
            {
                Dictionary<string, object> dic = new Dictionary<string, object>();
                foreach (DataRow dr in dtb.Rows)
                {
                    // One dictionary is reused for each row; its keys are the Pochta column names
                    // passed to Insert.
                    dic.Clear();
                    dic["Qaerdan"] = dr["from"];
                    dic["Qaerga"] = dr["to"];
                    dic["Subject"] = dr["Subject"];
                    string ext = Path.GetExtension(dr["filename"].ToString());
                    string fn = Path.GetFileNameWithoutExtension(dr["filename"].ToString());
                    // A file named "report.pdf" is stored as "report==<32 hex>.pdf"; WM_Get later
                    // reads the file back through this stored name.
                    fn = fn + "==" + Guid.NewGuid().ToString("N") + ext;
                    dic["filename"] = fn;
                    fn = pathWebMail + "\\" + fn;
                    dic["create_date"] = dr["create_date"];
                    dic["file_size"] = dr["file_size"];
                    // sent_date is the server's local time, and status 0 marks the record until
                    // WM_Update sets it to 1.
                    dic["sent_date"] = DateTime.Now;
                    dic["status"] = 0;

                    // Insert returns 0 when its transaction was rolled back, so the call stops
                    // with "-2", while rows inserted earlier in the loop stay in place.
                    if (Insert("Pochta", dic) == 0) return "-2";
                    
                    // Rows named TASDIQ carry no attachment; WM_Get recognises them by the same
                    // word.
                    if (dr["filename"].ToString() != "TASDIQ")
                    {
                        // A null b01 still leaves the inserted row, but no file is written for it.
                        byte[] bytes = dr["b01"] as byte[];
                        if (bytes != null)
                        {
                            FileStream fileStream = File.Open(fn, FileMode.Create);
                            fileStream.Write(bytes, 0, bytes.Length);
                            fileStream.Close();
                        }
                    }
                }
            }
            catch (Exception ex1)
            {
                // Only the message survives; the original exception type and stack are replaced.
                throw new Exception(ex1.Message);
            }
            return answer;
        }

        [WebMethod]
        public DataTable WM_Get(string str_id, string name, string secr)
        {
            // The result is ignored, but the call is still needed to set pathWebMail.
            ReadINI();
            connection = new MySqlConnection(connectstr1);
            dataAdapter = new MySqlDataAdapter("", connection);
            dataAdapter.SelectCommand.CommandText = "select password from users where name=@name";
            dataAdapter.SelectCommand.Parameters.AddWithValue("@name", name);
            dataSet.Tables.Clear();
            dataAdapter.Fill(dataSet);
            // An unknown user and a wrong secret both return null, with no reason given.
            if (dataSet.Tables[0].Rows.Count == 0) return null;
            string str_pass = GetMD5Hash(dataSet.Tables[0].Rows[0]["password"].ToString());
            if (str_pass != secr) return null;

            DT = new DataTable("data");
            DT.Columns.Add(new DataColumn("Id", Type.GetType("System.Int32")));
            DT.Columns.Add(new DataColumn("B01", Type.GetType("System.Byte[]")));

            string file_name = string.Empty;
            // SafeIdList keeps only digits and commas, so "12, 15;x" becomes "12,15".
            string Query = "select id,filename from Pochta where id in (" + SafeIdList(str_id) + ")";
            try
            {
                connection = new MySqlConnection(connectstr1);
                dataAdapter = new MySqlDataAdapter("", connection);
                dataAdapter.SelectCommand.CommandText = Query;
                dataSet.Tables.Clear();
                dataAdapter.Fill(dataSet);

                foreach (DataRow dr in dataSet.Tables[0].Rows)
                {
                    file_name = pathWebMail + "\\" + dr["filename"].ToString();
                    // Tested on the whole path, so any stored name containing TASDIQ gets a row
                    // with its Id and a null B01.
                    if (file_name.IndexOf("TASDIQ") == -1)
                    {
                        // File.OpenRead throws when the stored file is gone, and the catch below
                        // rethrows that as a plain Exception.
                        FileStream fs_fnm = File.OpenRead(file_name);
                        byte[] bytes = new byte[fs_fnm.Length];
                        fs_fnm.Read(bytes, 0, bytes.Length);
                        fs_fnm.Close();

                        DataRow dr1 = DT.NewRow();
                        dr1["Id"] = dr["Id"];
                        dr1["B01"] = bytes;
                        DT.Rows.Add(dr1);
                    }
                    else
                    {
                        DataRow dr1 = DT.NewRow();
                        dr1["Id"] = dr["Id"];
                        DT.Rows.Add(dr1);
                    }
                }
                return DT;
            }
            catch (Exception ex1)
            {
                throw new Exception(ex1.Message);
            }
            finally
            {
                if (connection != null) connection.Close();
            }
        }

        [WebMethod]
        public void WM_Update(string str_id)
        {
            // Marks the listed records with status 1, the opposite of the 0 that WM_Sent stores;
            // no login or INI is involved.
            string Query = "update Pochta set status = 1 where id in (" + SafeIdList(str_id) + ")";
            connection = new MySqlConnection(connectstr1);
            MySqlCommand command = connection.CreateCommand();
            command.CommandText = Query;
            try
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
            finally
            {
                connection.Close();
            }
        }

        private static string SafeIdList(string str_id)
        {
            // A null input yields an empty string; otherwise every character other than a digit or
            // a comma is dropped.
            if (str_id == null) return string.Empty;
            return new string(str_id.Where(ch => (ch >= '0' && ch <= '9') || ch == ',').ToArray());
        }

        [WebMethod]
        public DataSet FetchData(string Query)
        {
            try
            {
                // Runs the caller's SQL text as given on the connectstr database.
                connection = new MySqlConnection(connectstr);
                dataAdapter = new MySqlDataAdapter("", connection);
                dataAdapter.SelectCommand.CommandText = Query;
                dataSet.Tables.Clear();
                dataAdapter.Fill(dataSet);
            }
            catch (Exception ex1)
            {
                throw new Exception(ex1.Message);
            }
            finally
            {
                if (connection != null) connection.Close();
            }
            // Only the first result table is returned, re-wrapped by SetUtcDateTime.
            return SetUtcDateTime(dataSet.Tables[0]);
        }

        [WebMethod]
        public DataTable FetchData2(int kod)
        {
            DataTable dtb = new DataTable();
            DataSet DS = new DataSet();
            try
            {
                if (ReadINI() == -1) return null;
                dir = new DirectoryInfo(pathPotv);

                // For kod 7 the pattern is "7-*.xml" in the pathPotv folder.
                files = dir.GetFiles(kod + "-*.xml");
                foreach (FileInfo f in files)
                {
                    // Each file is read into the same table, so rows from all matching files end
                    // up together.
                    dtb.ReadXml(f.FullName);
                }
            }
            catch (Exception ex1)
            {
                throw new Exception(ex1.Message);
            }
            finally
            {
                if (connection != null) connection.Close();
                // No matching files turns the result into null.
                if (files == null || files.Length == 0) dtb = null;
            }
            if (dtb != null)
            {
                foreach (FileInfo f in files)
                {
                    // Files are deleted only after every one has been read, so a batch is
                    // delivered once; a read failure leaves them all in place.
                    File.Delete(f.FullName);
                }
                DS = SetUtcDateTime(dtb);
            }
            if (dtb == null) return null;
            else
                return DS.Tables[0];
        }

        [WebMethod]
        public DataSet FetchData3(string Query, string str, string str1)
        {
            try
            {
                connection = new MySqlConnection(connectstr1);
                dataAdapter = new MySqlDataAdapter("", connection);
                // Authenticates against the users table in the connectstr1 database before the
                // caller's query runs.
                dataAdapter.SelectCommand.CommandText = "select password from users where name=@name";
                dataAdapter.SelectCommand.Parameters.AddWithValue("@name", str);
                dataSet.Tables.Clear();
                dataAdapter.Fill(dataSet);

                if (dataSet.Tables[0].Rows.Count == 0) return null;
                string str_pass = GetMD5Hash(dataSet.Tables[0].Rows[0]["password"].ToString());
                if (str_pass != str1) return null;

                // The @name parameter is cleared so that it is not sent with the caller's query on
                // the same adapter.
                dataAdapter.SelectCommand.Parameters.Clear();
                dataAdapter.SelectCommand.CommandText = Query;
                dataSet.Tables.Clear();
                dataAdapter.Fill(dataSet);
            }
            catch (Exception ex1)
            {
                throw new Exception(ex1.Message);
            }
            finally
            {
                if (connection != null) connection.Close();
            }
            return SetUtcDateTime(dataSet.Tables[0]);
        }

        [WebMethod]
        public DataSet FetchData4(string Query)
        {
            try
            {
                // Same as FetchData but on the connectstr1 database, with no login check.
                connection = new MySqlConnection(connectstr1);
                dataAdapter = new MySqlDataAdapter("", connection);
                dataAdapter.SelectCommand.CommandText = Query;
                dataSet.Tables.Clear();
                dataAdapter.Fill(dataSet);
            }
            catch (Exception ex1)
            {
                throw new Exception(ex1.Message);
            }
            finally
            {
                if (connection != null) connection.Close();
            }
            return SetUtcDateTime(dataSet.Tables[0]);
        }

        [WebMethod]
        public string UpdateStatus(int id,int kod)
        {
            string answer = "0";
            try
            {
                connection = new MySqlConnection(connectstr);
                MySqlCommand command = connection.CreateCommand();

                // Both values are ints, written as quoted literals into the statement.
                command.CommandText = "Update anketa_new set p_status ='" + kod + "' where p_id='" + id + "'";
                connection.Open();
                command.ExecuteNonQuery();
                // "1" means the statement ran; failures are thrown, not returned as a code.
                answer = "1";
               }
            catch (Exception ex1)
            {
                throw new Exception(ex1.Message);
            }
            finally
            {
                if (connection != null) connection.Close();
            }
            return answer;
        }

        [WebMethod]
        public DataSet GetErrAndPotv(string ekod)
        {
            // Path.GetFileName(ekod) differs from ekod whenever ekod contains a directory part, so
            // "..\x" returns null before any file is touched.
            if (ReadINI() == -1 || Path.GetFileName(ekod) != ekod) return null;
            // A fresh DataSet is needed because Get_ErrorFile_PotvLich adds its two tables to DS1.
            DS1 = new DataSet();
            return Get_ErrorFile_PotvLich(ekod);
        }

        private DataSet Get_ErrorFile_PotvLich(string emb_kod)
        {
            string file;
            DataTable dtbErr = new DataTable("Err");
            DataTable dtbPotv = new DataTable();

            string pathArxSub = pathArx + "errors\\";
            CheckAndCreate(pathArx);
            CheckAndCreate(pathArxSub);
            try
            {
                // Matches error files whose names begin with emb_kod followed by a dot.
                string filter = emb_kod + ".???*.xml";
                string[] files = Directory.GetFiles(pathErr, filter);

                dtbErr.Clear();
                for (int i = 0; i < files.Length; i++)
                {
                    dtbErr.ReadXml(files[i]);
                    file = emb_kod + "-Err-" + Guid.NewGuid().ToString("N") + ".xml";
                    // Moving each file under a GUID name in arx\errors means it is returned once
                    // and never overwrites an earlier archive copy.
                    File.Move(files[i], pathArxSub + file);
                }
                // The caller gets the "Err" table first and the confirmation table second, the
                // latter added without a name.
                DS1.Tables.Add(dtbErr);

                pathArxSub = pathArx + "potv_lich\\";
                CheckAndCreate(pathArxSub);

                // This is the same pathPotv pattern that FetchData2 uses, so the two methods take
                // files from the same pool and whichever runs first gets them.
                filter = emb_kod + "-*.xml";
                files = Directory.GetFiles(pathPotv, filter);

                dtbPotv.Clear();
                for (int i = 0; i < files.Length; i++)
                {
                    dtbPotv.ReadXml(files[i]);
                    file = emb_kod + "-Potv-" + Guid.NewGuid().ToString("N") + ".xml";
                    File.Move(files[i], pathArxSub + file);
                }
                DS1.Tables.Add(dtbPotv);
            }
            catch (Exception ex1)
            {
                // Files moved before a failure stay archived, and their rows are lost with the
                // exception.
                throw new Exception(ex1.Message);
            }
            return DS1;
        }

        public int ReadINI()
        {
            // Reads the fixed path c:\MyKU.ini; keys dir, err, arx and potv in section path_test
            // supply the folders.
            string inipath = "c:\\MyKU.ini";
            if (!File.Exists(inipath)) return -1;
            INI = new IniFile(inipath);
            pathDir = INI.IniReadValue("path_test", "dir");
            pathErr = INI.IniReadValue("path_test", "err");
            pathArx = INI.IniReadValue("path_test", "arx");
            pathPotv = INI.IniReadValue("path_test", "potv");

            // Only pathDir and its WebMail subfolder are created here; the other folders are
            // created, if at all, by the methods that use them.
            CheckAndCreate(pathDir);
            pathWebMail = pathDir + "\\WebMail";
            CheckAndCreate(pathWebMail);
            return 0;
        }

        private void CheckAndCreate(string path)
        {
            // Creates the folder only if it is absent; a failure is rethrown carrying only its
            // message.
            if (!Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }
        }

        private static bool InFolder(string file, string folder)
        {
            // An ordinal prefix test on full paths: with folder "C:\data\", "C:\data\a.xml"
            // passes, but "C:\data\..\x.xml" resolves to "C:\x.xml" and fails.
            return Path.GetFullPath(file).StartsWith(Path.GetFullPath(folder), StringComparison.Ordinal);
        }

        private DataSet SetUtcDateTime(DataTable sr)
        {
            DataSet dts = new DataSet();
            dts.Locale = CultureInfo.InvariantCulture;

            // The mode is set on the empty clone and the rows are imported afterwards, because
            // DateTimeMode is restricted once a table holds rows.
            DataTable DT = sr.Clone();
            bool containDateTime = false;
            foreach (DataColumn dc in DT.Columns)
            {
                if (dc.DataType == Type.GetType("System.DateTime"))
                {
                    dc.DateTimeMode = DataSetDateTime.Utc;
                    containDateTime = true;
                }
            }

            if (containDateTime)
            {
                foreach (DataRow dr in sr.Rows)
                {
                    DT.ImportRow(dr);
                }
                dts.Tables.Add(DT);
            }
            else
            {
                // With no DateTime columns, a plain copy of the table is enough.
                dts.Tables.Add(sr.Copy());
            }
            return dts;
        }

        private string GetMD5Hash(string input)
        {
            // Hashes the UTF-8 bytes and formats each byte as two lowercase hex digits, giving a
            // 32-character string.
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] bs = Encoding.UTF8.GetBytes(input);
            bs = md5.ComputeHash(bs);
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            foreach (byte b in bs)
            {
                s.Append(b.ToString("x2"));
            }
            return s.ToString();
        }

        public void SetConnection()
        {
            // Gives a new, not yet opened connection to the connectstr1 database.
            sql_con = new MySqlConnection(connectstr1);
        }

        public long Insert(string TableName, Dictionary<string, object> dic)
        {
            long LastInsertRowId = 0;
            SetConnection();
            using (MySqlCommand cmd = new MySqlCommand())
            {
                cmd.Connection = sql_con;
                sql_con.Open();

                MySql.Data.Helper.MySqlHelper helper = new MySql.Data.Helper.MySqlHelper(cmd);
                helper.BeginTransaction();
                try
                {
                    helper.Insert(TableName, dic);
                    helper.Commit();
                    // The id is read after commit; any failure before that rolls back and leaves 0
                    // as the result.
                    LastInsertRowId = helper.LastInsertRowId();
                }
                catch
                {
                    helper.Rollback();
                }
                sql_con.Close();
            }
            return LastInsertRowId;
        }

        public void Update(string TableName, Dictionary<string, object> dic, Dictionary<string, object> dicCondition)
        {
            SetConnection();
            using (MySqlCommand cmd = new MySqlCommand())
            {
                cmd.Connection = sql_con;
                sql_con.Open();

                MySql.Data.Helper.MySqlHelper helper = new MySql.Data.Helper.MySqlHelper(cmd);
                helper.BeginTransaction();
                try
                {
                    helper.Update(TableName, dic, dicCondition);
                    helper.Commit();
                }
                catch (Exception ex)
                {
                    // A failure is shown in a message box and rolled back, and nothing reports it
                    // to the caller.
                    MessageBox.Show(ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    helper.Rollback();
                }
                sql_con.Close();
            }
        }

        public int RefreshTable(string TableName, DataTable dtb)
        {
            int result = 0;
            try
            {
                SetConnection();
                MySqlCommand cmd = new MySqlCommand("select * from " + TableName, sql_con);
                MySqlDataAdapter adapter = new MySqlDataAdapter(cmd);

                // The builder derives the UPDATE statement from the select on TableName; Update
                // then applies the rows in dtb that were changed. The method returns 0 on success
                // and -1 on failure.
                MySqlCommandBuilder cb = new MySqlCommandBuilder(adapter);
                adapter.UpdateCommand = cb.GetUpdateCommand();
                sql_con.Open();
                adapter.Update(dtb);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                result = -1;
            }
            finally
            {
                if (sql_con != null) sql_con.Close();
            }
            return result;
        }
    }
}
