/*
 * Polls the sms_whatsapp table and sends each pending row as a WhatsApp message, through an HTTP
 * GET built from the first active sms_whatsapp_setup row. load arms a timer whose ticks start
 * sendSMS on a BackgroundWorker, one run at a time. For each row, sendSMS checks the mobile and
 * lab numbers, finds an approved test, downloads the report, saves it as a PDF under SavingPath,
 * fills the URL template and calls the API. Rows that fail a check are updated at once with a
 * negative IsSend code. Successes and exceptions are collected as comma-separated IDs and updated
 * in two statements after the loop.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Data;
using MySql.Data.MySqlClient;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Net.Mail;
using System.Net.Sockets;
using RestSharp;
using System.ComponentModel;
using System.Timers;
using System.Data.SqlClient;

public class SMSSender
{
    DBmanager db = new DBmanager();
    DataLog dl = new DataLog();
    /// <summary>
    /// Runs sendSMS off the timer thread; time_Elapsed checks its IsBusy flag so that runs do not
    /// overlap.
    /// </summary>
    BackgroundWorker bwWork = new BackgroundWorker();
    System.Timers.Timer timer1 = new System.Timers.Timer();
    public SMSSender()
    {
    }

    private void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {

        sendSMS();

    }

    /// <summary>
    /// Returns true only when one ping to a fixed public host gets a Success reply within 10 ms.
    /// Any exception, such as a host that cannot be resolved, goes to GeneralLog under the Internet
    /// prefix and yields false.
    /// </summary>
    public bool checkInternetConnection()
    {
        bool check;
        try
        {
            Ping myPing = new Ping();
            String host = "google.com";
            // The timeout is in milliseconds, so a slow but working link can still come back
            // false.
            int timeout = 10;
            PingReply reply = myPing.Send(host, timeout);
            check = (reply.Status == IPStatus.Success);
        }
        catch (Exception ex)
        {
            DataLog internetLog = new DataLog();
            internetLog.strPrefix = "Internet";
            internetLog.GeneralLog(DateTime.Now + "  " + ex.GetBaseException().ToString());
            check = false;
        }
        return check;
    }
    /// <summary>
    /// Downloads Path through GetImage and returns the bytes as Base64. On failure the exception
    /// goes to GeneralLog and is rethrown, so sendSMS's per-row catch puts that row in the failed
    /// list.
    /// </summary>
    public string getBase64Report(string Path)
    {
        StringBuilder sb = new StringBuilder();
        try
        {
            byte[] bytes = GetImage(Path);
            sb.Append(Convert.ToBase64String(bytes, 0, bytes.Length));
        }
        catch (Exception ex)
        {
            dl.strPrefix = "Error_WhenDwnloadingBse64";
            dl.GeneralLog(ex.ToString() + "  " + DateTime.Now.ToString());
            throw ex;

        }
        return sb.ToString();
    }
    /// <summary>
    /// Reads the whole response body into memory. A non-success HTTP status surfaces as a
    /// WebException from GetResponse, not as a short buffer.
    /// </summary>
    private byte[] GetImage(string url)
    {
        Stream stream = null;
        byte[] buf;

        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        HttpWebResponse response = (HttpWebResponse)req.GetResponse();
        stream = response.GetResponseStream();

        using (BinaryReader br = new BinaryReader(stream))
        {
            // ContentLength is -1 when the server sends no length, for example a chunked reply, so
            // the body is copied to the end. Otherwise that many bytes are requested, and
            // ReadBytes returns fewer if the stream ends early.
            int len = (int)response.ContentLength;
            if (len < 0)
            {
                MemoryStream ms = new MemoryStream();
                stream.CopyTo(ms);
                buf = ms.ToArray();
            }
            else
                buf = br.ReadBytes(len);
            br.Close();
        }
        stream.Close();
        response.Close();
        return (buf);
    }
    /// <summary>
    /// Takes at most 30 unsent rows (IsSend=0) whose HOUR(timediff) is 5 or less: a row 5:59 old
    /// qualifies, one 6:00 old does not. Rows that grow older while still unsent are no longer
    /// selected by this query.
    /// </summary>
    public DataTable getSMSList()
    {
        return db.GetDataTable(" Select * from sms_whatsapp where IsSend=0  and hour(timediff(now(),EntDate))<=5 Limit 30 ");
    }

    /// <summary>
    /// Arms the timer, attaches sendSMS to the worker and starts a first run at once instead of
    /// waiting one interval.
    /// </summary>
    public void load()
    {
        // The interval is in milliseconds. A missing SyncInterval gives 0, which
        // System.Timers.Timer rejects with ArgumentException; Service1.OnStart catches that
        // exception.
        timer1.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        timer1.Elapsed += new ElapsedEventHandler(time_Elapsed);
        timer1.Enabled = true;
        timer1.Start();
        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        bwWork.RunWorkerAsync();

    }

    /// <summary>
    /// Writes the decoded bytes to SavingPath/PdfName.pdf, replacing any file of that name, and
    /// returns only the file name, not the path. Invalid Base64 throws FormatException, which is
    /// rethrown.
    /// </summary>
    public string SaveReport(string base64String, string PdfName)
    {
        string fileName;
        try
        {
            string path = Util.getApp("SavingPath") + "/" + PdfName + ".pdf";
            File.WriteAllBytes(path, Convert.FromBase64String(base64String));
            fileName = PdfName + ".pdf";



        }
        catch (Exception ex)
        {
            throw ex;
        }
        return fileName;
    }
    public void sendSMS()
    {
        string str;
        try
        {
            string[] log;
            string fileName = "";
            DataTable dtSMSList = getSMSList();
            string SMS_ID_SUCCESS_List = string.Empty;
            string SMS_ID_Failed_List = string.Empty;
            DataLog smsLog = new DataLog();
            string APIResponse = "";
            // An empty batch ends the run before the setup table is read.
            if (dtSMSList == null || dtSMSList.Rows.Count <= 0)
            {

                dl.strPrefix = "No Data Found";
                dl.GeneralLog(" **** No Data Found ****  >>" + DateTime.Now.ToString());
                return;
            }
            // If no setup row is active, every dtAPI.Rows[0] access below throws inside the
            // per-row try, so every row ends up in the failed list.
            DataTable dtAPI = db.GetDataTable(" SELECT * from sms_whatsapp_setup where IsActive=1 limit 1");

            foreach (DataRow dr in dtSMSList.Rows)
            {
                // Each row has its own try, so one bad message does not stop the rest of the
                // batch.
                try
                {


                    string RAWString = Util.GetString(dtAPI.Rows[0]["APILink"]);

                    // MOBILE_NO must be exactly 10 characters; null or DBNull becomes "" through
                    // GetString and fails too.
                    if (Util.GetString(dr["MOBILE_NO"]).Length != 10)
                    {

                        str = " update sms_whatsapp set IsSend=-1, remark='Invalid Mobile No.', dtSent=NOW() where SMS_ID='" + Util.GetString(dr["SMS_ID"]) + "' ";
                        db.ExecuteDML(str);
                        smsLog.strPrefix = "Wrong Mobile No";
                        log = new String[] { "Wrong Mobile No : MobileNo > ", dr["MOBILE_NO"].ToString(), ", SMS_ID > ", Util.GetString(dr["SMS_ID"]), "  ", DateTime.Now.ToString() };
                        smsLog.GeneralLog(String.Concat(log));
                        continue;

                    }
                    // Tokens are replaced in order on the growing string, so a later token such as
                    // USERNAME that appears in the inserted message text is replaced as well.
                    RAWString = RAWString.Replace("MOBILENO", Util.GetString(dr["MOBILE_NO"]));
                    RAWString = RAWString.Replace("SMSTEXT", Util.GetString(dr["SMS_TEXT"]));
                    RAWString = RAWString.Replace("USERNAME", Util.GetString(dtAPI.Rows[0]["UserName"]));
                    RAWString = RAWString.Replace("PASSWORD", Util.GetString(dtAPI.Rows[0]["UserPassword"]));

                    // Because this runs after substitution, a ~ inside the message text or the
                    // credentials also becomes &.
                    RAWString = RAWString.Replace("~", "&");
                    if (dr["LabNo"].ToString() == "")
                    {

                        str = " update sms_whatsapp set IsSend=-2,  remark='Lab No not Found', dtSent=NOW() where SMS_ID='" + Util.GetString(dr["SMS_ID"]) + "' ";
                        db.ExecuteDML(str);
                        smsLog.strPrefix = "No Lab No. Found";
                        log = new String[] { "No Lab No. Found :  MobileNo > ", dr["MOBILE_NO"].ToString(), ", SMS_ID > ", Util.GetString(dr["SMS_ID"]), "  ", DateTime.Now.ToString() };
                        smsLog.GeneralLog(String.Concat(log));
                        continue;
                    }

                    // The first row of the procedure's result supplies Test_ID; an empty result
                    // closes the row with IsSend=-3.
                    DataTable dtTest = db.GetDataTable(" CALL Get_WhatsApp_TestId('" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(dr["LabNo"].ToString()) + "') ");

                    string testID = dtTest.Rows.Count > 0 ? dtTest.Rows[0]["Test_ID"].ToString() : "";
                    string PdfURL = "";
                    if (testID == "")
                    {

                        str = " update sms_whatsapp set IsSend=-3,  remark='No Approve Test Found', dtSent=NOW() where SMS_ID='" + Util.GetString(dr["SMS_ID"]) + "' ";
                        db.ExecuteDML(str);
                        smsLog.strPrefix = "No Test ID Found";
                        log = new String[] { "No Test ID Found :  MobileNo > ", dr["MOBILE_NO"].ToString(), ", LabNo > ", dr["LabNo"].ToString(), ",  SMS_ID > ", Util.GetString(dr["SMS_ID"]), "  ", DateTime.Now.ToString() };
                        smsLog.GeneralLog(String.Concat(log));
                        continue;
                    }
                    PdfURL = Util.GetString(dtAPI.Rows[0]["ReportLink"]);
                    PdfURL = PdfURL.Replace("~", "&");
                    PdfURL = PdfURL.Replace("TEST_ID", testID);
                    dl.strPrefix = "Beforersavepdf";
                    dl.GeneralLog(PdfURL + "  " + DateTime.Now.ToString());
                    // The saved name is LabNo, an underscore, the setup prefix and .pdf: LabNo
                    // 1001 with prefix WA gives 1001_WA.pdf.
                    fileName = SaveReport(getBase64Report(PdfURL), Util.GetString(dr["LabNo"]) + "_" + Util.GetString(dtAPI.Rows[0]["prefix"]));
                    dl.strPrefix = "Aftersavepdf";
                    // fileName is then replaced by the PDFLink template, with PDFLINK swapped for
                    // the saved name.
                    dl.GeneralLog(fileName + "  " + DateTime.Now.ToString()); fileName = dtAPI.Rows[0]["PDFLink"].ToString().Replace("PDFLINK", fileName);
                    // The saved name always ends in .pdf, so this branch runs only when PDFLink
                    // has no PDFLINK token and no .pdf of its own.
                    if (!fileName.ToUpper().Contains(".PDF"))
                    {

                        str = " update sms_whatsapp set IsSend=-4, remark='Lab Report not found', dtSent=NOW() where SMS_ID='" + Util.GetString(dr["SMS_ID"]) + "' ";
                        db.ExecuteDML(str);
                        smsLog.strPrefix = "Lab Report not found'";
                        log = new String[] { "Lab Report not found' :  MobileNo > ", dr["MOBILE_NO"].ToString(), ", LabNo > ", dr["LabNo"].ToString(), ", TestID > ", testID, ",  SMS_ID > ", Util.GetString(dr["SMS_ID"]), "  ", DateTime.Now.ToString() };
                        smsLog.GeneralLog(String.Concat(log));
                        continue;

                    }

                    RAWString = RAWString.Replace("LabReport", fileName);

                    // Reads the title and name of the patient whose ledger transaction number
                    // equals LabNo, to fill the PName token.
                    string PName = db.ExecuteScalar(@" SELECT CONCAT(pm.Title,pm.PName)PName FROM patient_master pm INNER JOIN `f_ledgertransaction`  lt ON pm.Patient_ID=lt.Patient_ID WHERE lt.ledgertransactionNo='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(Util.GetString(dr["LabNo"])) + "'");
                    RAWString = RAWString.Replace("PName", PName);
                    APIResponse = SendSMSNEW(RAWString);



                    // "-1" means SendSMSNEW got no successful response, or the API body itself was
                    // "-1". Such a row is closed here with IsSend=-5 instead of through the batch
                    // update.
                    if (APIResponse == "-1")
                    {
                        str = " update sms_whatsapp set IsSend=-5, remark='Error in API Response', dtSent=NOW() where SMS_ID='" + Util.GetString(dr["SMS_ID"]) + "' ";
                        db.ExecuteDML(str);
                        smsLog.strPrefix = "Failure API";
                        smsLog.GeneralLog("Error in API Response Please Check Error file. : " + Util.GetString(dr["MOBILE_NO"]) + "  " + DateTime.Now.ToString());
                        continue;
                    }
                    else
                    {
                        smsLog.strPrefix = "Success";

                        // The password is masked before the URL is logged. String.Replace throws
                        // on an empty search string, so an empty password logs the URL unchanged.
                        string apiPassword = Util.GetString(dtAPI.Rows[0]["UserPassword"]);
                        string loggedRequest = apiPassword == "" ? RAWString : RAWString.Replace(apiPassword, "****");
                        log = new String[] { "  MobileNo > ", dr["MOBILE_NO"].ToString(), ", LabNo > ", dr["LabNo"].ToString(), ", TestID > ", testID, ", SMS_ID > ", Util.GetString(dr["SMS_ID"]), " --- ", loggedRequest, " --  APIResonse > ", APIResponse, " :: ", DateTime.Now.ToString() };
                        smsLog.GeneralLog(String.Concat(log));
                        // Builds the IN list: IDs 12 then 15 give "12,15". These rows stay
                        // IsSend=0 until UpdateSMSStatus runs after the loop.
                        SMS_ID_SUCCESS_List = (SMS_ID_SUCCESS_List != string.Empty) ? SMS_ID_SUCCESS_List + "," + Util.GetString(dr["SMS_ID"]) : SMS_ID_SUCCESS_List + Util.GetString(dr["SMS_ID"]);
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    SMS_ID_Failed_List = (SMS_ID_Failed_List != string.Empty) ? SMS_ID_Failed_List + "," + Util.GetString(dr["SMS_ID"]) : SMS_ID_Failed_List + Util.GetString(dr["SMS_ID"]);

                    smsLog.strPrefix = "Failure";
                    log = new String[] { ex.ToString(), ",SMSID-", Util.GetString(dr["SMS_ID"]), "  ", DateTime.Now.ToString() };
                    smsLog.GeneralLog(String.Concat(log));



                }


            }





            // If this batch update fails, the rows stay IsSend=0 and can be sent again on a later
            // tick while they are inside the six-hour window.
            if (SMS_ID_SUCCESS_List != string.Empty)
            {
                UpdateSMSStatus(SMS_ID_SUCCESS_List);
            }

            // Rows that threw get IsSend=-1, the same code as an invalid mobile number but with
            // the remark Failed.
            if (SMS_ID_Failed_List != string.Empty)
            {
                UpdateSMSError(SMS_ID_Failed_List);
            }



        }
        catch (Exception ex)
        {
            // Reached when getSMSList or the setup query throws, or when the per-row catch itself
            // throws; rows already updated keep their status.
            dl.strPrefix = "Error_database";
            dl.GeneralLog(ex.ToString() + "  " + DateTime.Now.ToString());

        }
    }

    /// <summary>
    /// Sends the whole filled URL as a GET with a 100000 ms timeout. It returns the body when
    /// RestSharp reports success; timeouts and non-2xx statuses give "-1".
    /// </summary>
    public string SendSMSNEW(string Path)
    {
        IRestResponse response = null;
        try
        {
            var client = new RestClient(Path);
            client.Timeout = 100000;
            var request = new RestRequest(Method.GET);
            response = client.Execute(request);


        }
        catch (Exception ex)
        {
            throw ex;
        }
        return response.IsSuccessful ? response.Content : "-1";
    }

    /// <summary>
    /// Stops further ticks only; a sendSMS run already under way finishes.
    /// </summary>
    public void stop_App()
    {
        timer1.Stop();

    }

    private void time_Elapsed(Object sender, ElapsedEventArgs e)
    {
        // A tick that arrives during a run is dropped, not queued, so a long run pushes the next
        // start to a later tick.
        if (!bwWork.IsBusy)
        {
            bwWork.RunWorkerAsync();
        }
    }

    /// <summary>
    /// Marks every listed ID as IsSend=-1 with the remark Failed; an error is sent to GeneralLog
    /// and not retried.
    /// </summary>
    public void UpdateSMSError(string Error_List)
    {

        try
        {
            string str;
            str = "update sms_whatsapp set IsSend=-1 , remark='Failed', dtSent=NOW() where SMS_ID in (" + Error_List + ")";
            db.ExecuteDML(str);
        }
        catch (Exception ex)
        {
            dl.strPrefix = "Error_UpdateError";
            dl.GeneralLog(ex.ToString() + "  " + DateTime.Now.ToString());
        }
    }



    /// <summary>
    /// Marks every listed ID as sent (IsSend=1) with the send time; an error is sent to GeneralLog,
    /// and those rows stay unsent.
    /// </summary>
    public void UpdateSMSStatus(string SMSID_List)
    {

        try
        {
            string str;
            str = "update sms_whatsapp set IsSend=1, remark='Success', dtSent=NOW() where SMS_ID in (" + SMSID_List + ")";
            db.ExecuteDML(str);
        }
        catch (Exception ex)
        {
            dl.strPrefix = "Error_UpdateSuccess";
            dl.GeneralLog(ex.ToString() + "  " + DateTime.Now.ToString());
        }
    }

}
