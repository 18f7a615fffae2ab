/*
 * xUnit tests that run Service2 against two live databases, reached through the
 * MySQLConsulConnString and MySQLWebMailConnString connection strings, and against folders listed
 * in the copied ini file. The constructor runs before each test: it copies the ini file, reads the
 * four path_test folders and creates them. Helpers insert users and mails with parameterized
 * queries and build the DataTables that the service takes as input. Each test then calls one
 * Service2 method and checks the rows or files it leaves behind. GUID-based names and random ids
 * keep a test's rows and files apart from those left by other tests or earlier runs.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MySql.Data.MySqlClient;
using Xunit;

namespace TelreTor.Tests
{
    // Runs against the MariaDB databases of src/schema.sql and the folders of MyKU.ini, copied to c:\MyKU.ini.
    public class Service2Tests
    {
        /// <summary>
        /// Both strings are read once when the class is first used, so a missing entry fails every
        /// test in the class.
        /// </summary>
        private static readonly string Consul = ConfigurationManager.ConnectionStrings["MySQLConsulConnString"].ConnectionString;
        private static readonly string WebMail = ConfigurationManager.ConnectionStrings["MySQLWebMailConnString"].ConnectionString;
        private static readonly Random random = new Random();
        /// <summary>
        /// The tests join err and potv to file names by plain concatenation, so those two values
        /// must end in a path separator for the files to land inside their folders.
        /// </summary>
        private readonly string dir, err, arx, potv;

        public Service2Tests()
        {
            // xUnit makes a new instance for each test, so this overwrite and the folder setup
            // below repeat before every test.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MyKU.ini"), "c:\\MyKU.ini", true);
            IniFile ini = new IniFile("c:\\MyKU.ini");
            dir = ini.IniReadValue("path_test", "dir");
            err = ini.IniReadValue("path_test", "err");
            arx = ini.IniReadValue("path_test", "arx");
            potv = ini.IniReadValue("path_test", "potv");
            foreach (string path in new[] { dir, err, arx, potv })
            {
                // CreateDirectory does nothing when the folder already exists, so repeated runs do
                // not fail here.
                Directory.CreateDirectory(path);
            }
        }

        private static object Sql(string connectstr, string query, params object[] values)
        {
            using (MySqlConnection connection = new MySqlConnection(connectstr))
            {
                MySqlCommand command = new MySqlCommand(query, connection);
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        private static string Md5(string text)
        {
            // Produces 32 lowercase hex digits of the MD5 of the UTF-8 text. The tests pass
            // Md5("pw-" + name) as the secret that matches the password NewUser stores.
            return string.Concat(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        private static string NewUser()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each user name has 33
            // characters and is unique.
            string name = "u" + Guid.NewGuid().ToString("N");
            Sql(WebMail, "insert into users (name, password) values (@p0, @p1)", name, "pw-" + name);
            return name;
        }

        private static long NewMail(string from, string subject)
        {
            // The fixed create_date lets FetchData4_ReturnsDateTimesAsUtc compare an exact value,
            // and status 0 is the starting value that the WM_Update and Update tests check stays
            // unchanged.
            Sql(WebMail, "insert into Pochta (Qaerdan, Subject, create_date, status) values (@p0, @p1, @p2, 0)", from, subject, new DateTime(2026, 1, 2, 3, 4, 5));
            // Sql opens a new connection for each call, so the command's LastInsertedId is not
            // available here. Because the sender name is unique to the test, max(id) is the row
            // that was just inserted.
            return Convert.ToInt64(Sql(WebMail, "select max(id) from Pochta where Qaerdan = @p0", from));
        }

        /// <summary>
        /// Builds the two outgoing mails that WM_Sent takes: one with attachment a.txt and its
        /// bytes in b01, and one TASDIQ entry with size 0 and no bytes. Columns added without a
        /// type hold strings, so the size and date go in as text.
        /// </summary>
        private static DataTable Mails(string from, byte[] file)
        {
            DataTable dtb = new DataTable("mail");
            foreach (string column in new[] { "from", "to", "Subject", "filename", "create_date", "file_size" })
            {
                dtb.Columns.Add(column);
            }
            dtb.Columns.Add("b01", typeof(byte[]));
            // For "xat", file.Length is 3, which WM_Sent_StoresEachMailAndItsAttachment later
            // reads back as file_size.
            dtb.Rows.Add(from, "consul", "hujjat", "a.txt", "2026-05-06 07:08:09", file.Length, file);
            dtb.Rows.Add(from, "consul", "tasdiq", "TASDIQ", "2026-05-06 07:08:09", 0, null);
            return dtb;
        }

        /// <summary>
        /// Writes a table with one int row and embeds its schema, so a reader can restore both the
        /// table name and the int column type.
        /// </summary>
        private static void WriteTable(string file, string name, int value)
        {
            DataTable dtb = new DataTable(name);
            dtb.Columns.Add("num", typeof(int));
            dtb.Rows.Add(value);
            dtb.WriteXml(file, XmlWriteMode.WriteSchema);
        }

        [Fact]
        public void KU_SavesTheXmlTextUnderTheTableName()
        {
            string tname = "t" + Guid.NewGuid().ToString("N");
            // "0" is the result the test treats as success.
            Assert.Equal("0", new Service2().KU("<a>1</a>", tname));
            // Assert.Single fails on zero or several matches, and the unique table name makes sure
            // the file found is the one this call wrote.
            string file = Assert.Single(Directory.GetFiles(dir, tname + "-*.xml"));
            Assert.Equal("<a>1</a>", File.ReadAllText(file));
        }

        [Fact]
        public void ReadINI_FailsWithoutTheIniFile()
        {
            string cwd = Environment.CurrentDirectory;
            // Moves the working directory to a new empty temp folder, where the test expects
            // ReadINI to return -1 and KU to return "-1".
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                Assert.Equal(-1, new Service2().ReadINI());
                Assert.Equal("-1", new Service2().KU("<a>1</a>", "55"));
            }
            finally
            {
                // Restoring the directory in finally keeps a failed assertion from leaving later
                // tests in the temp folder.
                Environment.CurrentDirectory = cwd;
            }
        }

        [Fact]
        public void Version_SendsOnlyFilesOfAnotherVersion()
        {
            string name = Guid.NewGuid().ToString("N") + ".dll";
            string dll = typeof(Service2).Assembly.Location;
            new Service2().ReadINI();
            // File.Copy needs dir\UpDate to exist already, and the constructor creates only dir
            // itself.
            File.Copy(dll, dir + "\\UpDate\\" + name);
            string version = FileVersionInfo.GetVersionInfo(dll).ProductVersion;
            DataTable dt = new DataTable("files");
            dt.Columns.Add("FileName");
            dt.Columns.Add("FileVersion");
            dt.Columns.Add("FileNewVersion");
            dt.Columns.Add("File", typeof(byte[]));
            // This row claims an old version, so the service fills in the server's version and
            // file bytes. The next row claims the current ProductVersion, so its File stays
            // DBNull.
            dt.Rows.Add(name, "0.0.0.1");
            dt.Rows.Add(name, version);

            DataTable result = new Service2().Version(dt);

            Assert.Equal(version, result.Rows[0]["FileNewVersion"]);
            Assert.Equal(File.ReadAllBytes(dll), result.Rows[0]["File"]);
            Assert.Equal(DBNull.Value, result.Rows[1]["File"]);
        }

        [Fact]
        public void LastWrite_SendsFilesWrittenAfterTheClientsCopy()
        {
            string name = Guid.NewGuid().ToString("N") + ".txt";
            new Service2().ReadINI();
            File.WriteAllText(dir + "\\UpDate\\" + name, "new");
            DataTable dt1 = new DataTable("files");
            dt1.Columns.Add("FileName");
            dt1.Columns.Add("FileLastWrite", typeof(DateTime));
            // The client copy dated an hour ago is older than the server file, so that file is
            // sent. The copy dated an hour ahead is not, which leaves exactly one row.
            dt1.Rows.Add(name, DateTime.UtcNow.AddHours(-1));
            dt1.Rows.Add(name, DateTime.UtcNow.AddHours(1));

            DataTable result = new Service2().LastWrite(dt1);

            Assert.Equal("DIC1", result.TableName);
            DataRow row = Assert.Single(result.Rows.Cast<DataRow>());
            Assert.Equal(name, row["FileName"]);
            Assert.Equal(Encoding.UTF8.GetBytes("new"), row["File"]);
        }

        [Fact]
        public void WM_Sent_StoresEachMailAndItsAttachment()
        {
            string name = NewUser();
            byte[] file = Encoding.UTF8.GetBytes("xat");

            // The secret is the MD5 of the password that NewUser stored, and "0" means both mails
            // were accepted.
            Assert.Equal("0", new Service2().WM_Sent(Mails(name, file), name, Md5("pw-" + name)));

            // Ordering by id puts the stored rows in the same order as the DataTable rows.
            DataSet stored = new Service2().FetchData4("select * from Pochta where Qaerdan = '" + name + "' order by id");
            Assert.Equal(2, stored.Tables[0].Rows.Count);
            DataRow row = stored.Tables[0].Rows[0];
            // The input column "to" ends up in Qaerga, and "from" ends up in Qaerdan.
            Assert.Equal("consul", row["Qaerga"]);
            Assert.Equal("hujjat", row["Subject"]);
            Assert.Equal(new DateTime(2026, 5, 6, 7, 8, 9), row["create_date"]);
            Assert.Equal(3, row["file_size"]);
            Assert.Equal(0, row["status"]);
            // The stored name starts with the attachment's base name followed by "==". The
            // attachment bytes are written under dir\WebMail with that exact name.
            Assert.StartsWith("a==", row["filename"].ToString());
            Assert.Equal(file, File.ReadAllBytes(dir + "\\WebMail\\" + row["filename"]));
            Assert.StartsWith("TASDIQ==", stored.Tables[0].Rows[1]["filename"].ToString());
        }

        [Fact]
        public void WM_Get_ReturnsTheStoredAttachments()
        {
            string name = NewUser();
            byte[] file = Encoding.UTF8.GetBytes("xat");
            new Service2().WM_Sent(Mails(name, file), name, Md5("pw-" + name));
            List<int> ids = new Service2().FetchData4("select id from Pochta where Qaerdan = '" + name + "' order by id")
                .Tables[0].Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["id"])).ToList();

            // The ids go in as a comma-separated list, such as "12,13".
            DataTable result = new Service2().WM_Get(string.Join(",", ids), name, Md5("pw-" + name));

            // Rows come back in the requested id order: the attachment bytes are in B01, and B01
            // is DBNull for the TASDIQ entry.
            Assert.Equal(ids, result.Rows.Cast<DataRow>().Select(r => (int)r["Id"]));
            Assert.Equal(file, result.Rows[0]["B01"]);
            Assert.Equal(DBNull.Value, result.Rows[1]["B01"]);
        }

        [Fact]
        public void CheckedCalls_RefuseAWrongUserOrSecret()
        {
            string name = NewUser();
            string from = "f" + Guid.NewGuid().ToString("N");
            long id = NewMail(from, "s");

            // The first call names a registered user with a wrong secret; the second names a
            // sender that was never registered. The two expected strings are different messages.
            Assert.Equal(name + " фойдаланувчисига рухсат ёпилган", new Service2().WM_Sent(Mails(from, new byte[1]), name, Md5("wrong")));
            Assert.Equal("Фойдаланувчи" + from + " топилмади!", new Service2().WM_Sent(Mails(from, new byte[1]), from, Md5("wrong")));
            // The count is still 1 (only the row NewMail inserted), which shows that neither
            // refused call stored anything.
            Assert.Equal(1L, Sql(WebMail, "select count(*) from Pochta where Qaerdan = @p0", from));
            // On a refused check, WM_Get and FetchData3 return null instead of data.
            Assert.Null(new Service2().WM_Get(id.ToString(), name, Md5("wrong")));
            Assert.Null(new Service2().FetchData3("select * from users", name, Md5("wrong")));
        }

        [Fact]
        public void WM_Update_MarksTheListedMailsRead()
        {
            string from = "f" + Guid.NewGuid().ToString("N");
            long id = NewMail(from, "a");
            long other = NewMail(from, "b");

            // Only the id passed in changes: its status becomes 1, and the other mail keeps 0.
            new Service2().WM_Update(id.ToString());

            Assert.Equal(1, Sql(WebMail, "select status from Pochta where id = @p0", id));
            Assert.Equal(0, Sql(WebMail, "select status from Pochta where id = @p0", other));
        }

        [Fact]
        public void FetchData_QueriesTheConsulDatabase()
        {
            // A random p_id keeps this row from clashing with rows left by earlier runs.
            int id = random.Next(1, int.MaxValue);
            Sql(Consul, "insert into anketa_new (p_id, p_status) values (@p0, 4)", id);

            DataTable result = new Service2().FetchData("select p_id, p_status from anketa_new where p_id = " + id).Tables[0];

            Assert.Equal(4, Assert.Single(result.Rows.Cast<DataRow>())["p_status"]);
        }

        [Fact]
        public void FetchData2_ReturnsAndDeletesTheConfirmationFiles()
        {
            int kod = random.Next(1, int.MaxValue);
            // FetchData2 picks up files named with the code followed by "-". It returns their
            // table and deletes them, so a second call with no files left returns null.
            string file = potv + kod + "-a.xml";
            WriteTable(file, "Potv", 7);

            DataTable result = new Service2().FetchData2(kod);

            Assert.Equal(7, Assert.Single(result.Rows.Cast<DataRow>())["num"]);
            Assert.False(File.Exists(file));
            Assert.Null(new Service2().FetchData2(kod));
        }

        [Fact]
        public void FetchData3_QueriesTheWebMailDatabaseForACheckedUser()
        {
            string name = NewUser();

            // The query runs on the WebMail database only after the user and secret pass the
            // check.
            DataSet result = new Service2().FetchData3("select name from users where name = '" + name + "'", name, Md5("pw-" + name));

            Assert.Equal(name, Assert.Single(result.Tables[0].Rows.Cast<DataRow>())["name"]);
        }

        [Fact]
        public void FetchData4_ReturnsDateTimesAsUtc()
        {
            string from = "f" + Guid.NewGuid().ToString("N");
            NewMail(from, "a");

            DataTable result = new Service2().FetchData4("select create_date from Pochta where Qaerdan = '" + from + "'").Tables[0];

            // The column is marked Utc while its value stays 03:04:05, the same as stored, so no
            // offset is applied.
            Assert.Equal(DataSetDateTime.Utc, result.Columns["create_date"].DateTimeMode);
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), Assert.Single(result.Rows.Cast<DataRow>())["create_date"]);
        }

        [Fact]
        public void UpdateStatus_SetsTheStatusOfOneForm()
        {
            int id = random.Next(1, int.MaxValue);
            Sql(Consul, "insert into anketa_new (p_id, p_status) values (@p0, 0)", id);

            // The service returns "1" for the single updated form.
            Assert.Equal("1", new Service2().UpdateStatus(id, 3));
            Assert.Equal(3, Sql(Consul, "select p_status from anketa_new where p_id = @p0", id));
        }

        [Fact]
        public void GetErrAndPotv_ReturnsAndArchivesBothKindsOfFile()
        {
            // One code names both files: the err file as code.001.xml and the potv file as
            // code-x.xml.
            string ekod = random.Next(1, int.MaxValue).ToString();
            WriteTable(err + ekod + ".001.xml", "Err", 1);
            WriteTable(potv + ekod + "-x.xml", "Potv", 2);

            DataSet result = new Service2().GetErrAndPotv(ekod);

            // The Err table is looked up by name, and the potv table is the second table in the
            // set.
            Assert.Equal(1, Assert.Single(result.Tables["Err"].Rows.Cast<DataRow>())["num"]);
            Assert.Equal(2, Assert.Single(result.Tables[1].Rows.Cast<DataRow>())["num"]);
            // Both source files are gone, and each was moved into its arx subfolder and renamed
            // code-TableName-*.xml.
            Assert.Empty(Directory.GetFiles(err, ekod + ".*"));
            Assert.Empty(Directory.GetFiles(potv, ekod + "-*"));
            Assert.Single(Directory.GetFiles(arx, "errors\\" + ekod + "-Err-*.xml"));
            Assert.Single(Directory.GetFiles(arx, "potv_lich\\" + ekod + "-Potv-*.xml"));
        }

        [Fact]
        public void Update_ChangesOnlyTheMatchingRows()
        {
            string from = "f" + Guid.NewGuid().ToString("N");
            long id = NewMail(from, "a");
            long other = NewMail(from, "b");

            // Only the first mail matches both conditions (the sender and Subject "a"), so only
            // that row gets status 2 and Qaerga "arx".
            new Service2().Update("Pochta", new Dictionary<string, object> { { "status", 2 }, { "Qaerga", "arx" } },
                new Dictionary<string, object> { { "Qaerdan", from }, { "Subject", "a" } });

            Assert.Equal("arx", Sql(WebMail, "select Qaerga from Pochta where id = @p0 and status = 2", id));
            Assert.Equal(0, Sql(WebMail, "select status from Pochta where id = @p0", other));
        }

        [Fact]
        public void RefreshTable_WritesTheChangedRowsBack()
        {
            string from = "f" + Guid.NewGuid().ToString("N");
            long id = NewMail(from, "a");
            // The table loaded through FetchData4 carries the row's current values, and one cell
            // is edited before the table goes back to the service.
            DataTable dtb = new Service2().FetchData4("select * from Pochta where id = " + id).Tables[0];
            dtb.Rows[0]["Subject"] = "b";

            // 0 is the result the test treats as success, and the edited Subject must then be in
            // the database.
            Assert.Equal(0, new Service2().RefreshTable("Pochta", dtb));
            Assert.Equal("b", Sql(WebMail, "select Subject from Pochta where id = @p0", id));
        }
    }
}
