/*
 * Appends text lines to a per-prefix daily file in the DataLog folder under the application base
 * directory, creating the folder when it is missing.
 */
using System;
using System.IO;

public class DataLog
{
    public string strPrefix;
    /// <summary>
    /// Static, so appends from every instance in the process take the same lock and lines never
    /// interleave.
    /// </summary>
    static readonly object fileLock = new object();

    public void GeneralLog(string strText)
    {
        string strDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataLog");
        lock (fileLock)
        {
            Directory.CreateDirectory(strDir);
            File.AppendAllText(Path.Combine(strDir, strPrefix + "_" + DateTime.Now.ToString("yyyyMMdd") + ".txt"), strText + Environment.NewLine);
        }
    }
}
