/*
 * An instance wrapper that passes each query to the matching static Util method and returns its
 * result unchanged.
 */
using System.Data;

public class DBmanager
{
    public DataTable GetDataTable(string strQuery)
    {
        return Util.getDT(strQuery);
    }

    public bool ExecuteDML(string strQuery)
    {
        return Util.ExecuteDML(strQuery);
    }

    public string ExecuteScalar(string strQuery)
    {
        return Util.exeScalar(strQuery);
    }
}
