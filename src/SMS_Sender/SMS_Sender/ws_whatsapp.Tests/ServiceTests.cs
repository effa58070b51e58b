/*
 * Runs the Windows service's start and stop hooks and checks its installer settings. Evidence
 * comes from the daily files in the DataLog folder.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using ws_whatsapp;
using Xunit;

/// <summary>
/// Turns off parallel runs for every class in this collection, because they share the same tables
/// and log files.
/// </summary>
[CollectionDefinition("Database", DisableParallelization = true)]
public class DatabaseCollection { }

public class TestService : Service1
{
    /// <summary>
    /// OnStart and OnStop are protected, so this subclass exposes them to the test.
    /// </summary>
    public void StartService() { OnStart(null); }
    public void StopService() { OnStop(); }
}

[Collection("Database")]
public class ServiceTests
{
    [Fact]
    public void StartRunsAPassAndStopIsLogged()
    {
        Db.Reset();
        int passes = Logs.Lines("No Data Found").Length;
        var service = new TestService();
        service.StartService();
        // Polls for up to 100 × 100 ms, about 10 seconds, until the started service logs a new
        // idle pass.
        for (int i = 0; i < 100 && Logs.Lines("No Data Found").Length == passes; i++)
            Thread.Sleep(100);
        service.StopService();

        Assert.True(Logs.Lines("No Data Found").Length > passes);
        string[] status = Logs.Lines("Status");
        // The start and stop lines are compared by prefix because each ends with a timestamp.
        Assert.StartsWith("Application Statred on", status[status.Length - 2]);
        Assert.StartsWith("Application Stoped on", status[status.Length - 1]);
    }

    [Fact]
    public void InstallerRegistersAutomaticLocalService()
    {
        var installers = new ProjectInstaller().Installers;
        var service = installers.OfType<ServiceInstaller>().Single();
        Assert.Equal("ws_whatsapp_6.0", service.ServiceName);
        Assert.Equal(ServiceStartMode.Automatic, service.StartType);
        Assert.Equal(ServiceAccount.LocalService, installers.OfType<ServiceProcessInstaller>().Single().Account);
    }
}

public static class Logs
{
    public static string Dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataLog");

    public static string[] Lines(string prefix)
    {
        // The file name uses today's date, so a test that spans midnight reads a different file.
        string file = Path.Combine(Dir, prefix + "_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
        return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
    }
}
