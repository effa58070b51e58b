/*
 * Tests one sending pass of SMSSender end to end against a seeded database, a local HTTP server on
 * port 8089 and an outbox file. Db reseeds the tables before each test, queues rows through
 * Pending and reads outcomes back through Status. The other tests cover setup-row changes, the
 * idle pass, login checks and the DML helpers. All of them share the "Database" collection, so
 * they never run in parallel.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using Xunit;

public static class Db
{
    public const string Outbox = "/tmp/ws_whatsapp/outbox.txt";

    /// <summary>
    /// Seeds patient P1 with lab numbers LAB1 and LAB2. LAB1 has tests 11 and 12 flagged 1 and test
    /// 13 flagged 0. LAB2 has only test 21, flagged 0. The tests expect LAB1 to report TestID=11,12
    /// and LAB2 to fail with "No Approve Test Found".
    /// </summary>
    public static void Reset()
    {
        Util.exeQuery("DELETE FROM sms_whatsapp; DELETE FROM patient_master; DELETE FROM f_ledgertransaction; DELETE FROM patient_labinvestigation_opd; DELETE FROM f_login;"
            + " INSERT INTO patient_master VALUES ('P1','Mrs. ','Asha Rao');"
            + " INSERT INTO f_ledgertransaction VALUES ('LAB1','P1'),('LAB2','P1');"
            + " INSERT INTO patient_labinvestigation_opd VALUES ('LAB1','11',1),('LAB1','12',1),('LAB1','13',0),('LAB2','21',0);");
    }

    public static int Pending(string mobile, string text, string labNo)
    {
        Util.exeQuery("INSERT INTO sms_whatsapp (MOBILE_NO, SMS_TEXT, LabNo) VALUES ('" + mobile + "','" + text + "','" + labNo + "')");
        // MAX(SMS_ID) is taken as the new row's id, which holds only because no other insert runs
        // between the two statements.
        return Util.GetInt(Util.exeScalar("SELECT MAX(SMS_ID) FROM sms_whatsapp"));
    }

    public static string Status(int smsId)
    {
        DataRow row = Util.getDT("SELECT IsSend, remark FROM sms_whatsapp WHERE SMS_ID=" + smsId).Rows[0];
        // Gives "IsSend remark" joined by one space, so an untouched row with an empty remark
        // reads "0 ".
        return Util.GetString(row["IsSend"]) + " " + Util.GetString(row["remark"]);
    }
}

[Collection("Database")]
public class SenderTests
{
    public SenderTests() { Db.Reset(); }

    [Fact]
    public void OnePassGivesEachRowItsOutcome()
    {
        int sent = Db.Pending("9876543210", "Your report is ready", "LAB1");
        int shortMobile = Db.Pending("98765", "Your report is ready", "LAB1");
        int noLabNo = Db.Pending("9876543210", "Your report is ready", "");
        int notApproved = Db.Pending("9876543210", "Your report is ready", "LAB2");
        int noText = Db.Pending("9876543211", "", "LAB1");
        // Outbox text from before the pass is saved so that only lines appended by this pass are
        // compared.
        string outboxBefore = File.Exists(Db.Outbox) ? File.ReadAllText(Db.Outbox) : "";

        new SMSSender().sendSMS();

        Assert.Equal("1 Success", Db.Status(sent));
        Assert.Equal("-1 Invalid Mobile No.", Db.Status(shortMobile));
        Assert.Equal("-2 Lab No not Found", Db.Status(noLabNo));
        Assert.Equal("-3 No Approve Test Found", Db.Status(notApproved));
        // The empty-text row ends at -5 and adds no outbox line, since the outbox check expects
        // exactly one message.
        Assert.Equal("-5 Error in API Response", Db.Status(noText));
        byte[] report = new WebClient().DownloadData("http://127.0.0.1:8089/report?TestID=11,12");
        // The saved PDF, named LabNo + "_LIS.pdf", must match byte for byte the server's report
        // for the flag-1 tests 11 and 12 only.
        Assert.Equal(report, File.ReadAllBytes(Path.Combine(Util.getApp("SavingPath"), "LAB1_LIS.pdf")));
        string[] messages = File.ReadAllText(Db.Outbox).Substring(outboxBefore.Length).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        // Each message is tab-separated: mobile, text, PDF link under the reports path, then title
        // and name joined ("Mrs. " + "Asha Rao").
        Assert.Equal(new[] { "9876543210\tYour report is ready\thttp://127.0.0.1:8089/reports/LAB1_LIS.pdf\tMrs. Asha Rao" }, messages);
    }

    [Fact]
    public void SetupRowAndServerRepliesMarkTheRow()
    {
        // The active setup row is saved first so the finally block can restore it, since each
        // change below persists into the later passes.
        DataRow setup = Util.getDT("SELECT APILink, ReportLink, PDFLink FROM sms_whatsapp_setup WHERE IsActive=1").Rows[0];
        try
        {
            // A chunked reply on the report link must still produce an identical PDF.
            Util.exeQuery("UPDATE sms_whatsapp_setup SET ReportLink='http://127.0.0.1:8089/report?chunked=1~TestID=TEST_ID' WHERE IsActive=1");
            int chunkedReport = Db.Pending("9876543210", "Your report is ready", "LAB1");
            new SMSSender().sendSMS();
            Assert.Equal("1 Success", Db.Status(chunkedReport));
            byte[] report = new WebClient().DownloadData("http://127.0.0.1:8089/report?TestID=11,12");
            Assert.Equal(report, File.ReadAllBytes(Path.Combine(Util.getApp("SavingPath"), "LAB1_LIS.pdf")));

            Util.exeQuery("UPDATE sms_whatsapp_setup SET APILink=REPLACE(APILink, '/api/send', '/api/missing') WHERE IsActive=1");
            int apiErrorPage = Db.Pending("9876543210", "Your report is ready", "LAB1");
            new SMSSender().sendSMS();
            // APILink stays broken for the rest of the test, so the later rows fail before or at
            // the API call.
            Assert.Equal("-5 Error in API Response", Db.Status(apiErrorPage));

            Util.exeQuery("UPDATE sms_whatsapp_setup SET PDFLink='http://127.0.0.1:8089/reports/' WHERE IsActive=1");
            int noPdfLink = Db.Pending("9876543210", "Your report is ready", "LAB1");
            new SMSSender().sendSMS();
            Assert.Equal("-4 Lab Report not found", Db.Status(noPdfLink));

            Util.exeQuery("UPDATE sms_whatsapp_setup SET ReportLink='http://127.0.0.1:8089/missing?TestID=TEST_ID' WHERE IsActive=1");
            int badReportLink = Db.Pending("9876543210", "Your report is ready", "LAB1");
            new SMSSender().sendSMS();
            // A report link that finds nothing marks the row "-1 Failed", which is distinct from
            // "-1 Invalid Mobile No.".
            Assert.Equal("-1 Failed", Db.Status(badReportLink));
        }
        finally
        {
            Util.exeQuery("UPDATE sms_whatsapp_setup SET APILink='" + setup["APILink"] + "', ReportLink='" + setup["ReportLink"] + "', PDFLink='" + setup["PDFLink"] + "' WHERE IsActive=1");
        }
    }

    [Fact]
    public void NothingPendingLogsNoDataFound()
    {
        int old = Db.Pending("9876543210", "Your report is ready", "LAB1");
        // Backdating the row by 10 hours keeps it out of the pass's pending selection.
        Util.exeQuery("UPDATE sms_whatsapp SET EntDate=NOW() - INTERVAL 10 HOUR WHERE SMS_ID=" + old);
        int passes = Logs.Lines("No Data Found").Length;

        new SMSSender().sendSMS();

        // An idle pass writes exactly one "No Data Found" line and leaves the row at IsSend 0 with
        // no remark.
        Assert.Equal(passes + 1, Logs.Lines("No Data Found").Length);
        Assert.Equal("0 ", Db.Status(old));
    }

    [Fact]
    public void ValidateLoginNeedsActiveRole177AndPassword()
    {
        Util.exeQuery("INSERT INTO f_login VALUES ('asha','pw1','177',1),('ravi','pw2','12',1),('old','pw3','177',0)");
        // The username is trimmed. Only an active ('1') login with role '177' and the matching
        // password returns "1".
        Assert.Equal("1", Util.ValidateLogin(" asha ", "pw1"));
        Assert.Equal("0", Util.ValidateLogin("asha", "wrong"));
        Assert.Equal("0", Util.ValidateLogin("ravi", "pw2"));
        Assert.Equal("0", Util.ValidateLogin("old", "pw3"));
    }

    [Fact]
    public void TransactionHelpersHandleNoRows()
    {
        int id = Db.Pending("9876543210", "Your report is ready", "LAB1");
        Assert.True(Util.ExecuteDML("UPDATE sms_whatsapp SET remark='checked' WHERE SMS_ID=" + id));
        Assert.Equal("0 checked", Db.Status(id));
        // ExecuteDML reports false when the statement changes no row.
        Assert.False(Util.ExecuteDML("UPDATE sms_whatsapp SET remark='none' WHERE SMS_ID=-1"));
        using (MySql.Data.MySqlClient.MySqlConnection con = Util.GetMySqlCon())
        {
            con.Open();
            // A scalar query with no row yields "" rather than null. The transaction is never
            // committed and is disposed with the connection.
            Assert.Equal("", Util.exeScalarTnx(con.BeginTransaction(), "SELECT remark FROM sms_whatsapp WHERE SMS_ID=-1"));
        }
    }
}
