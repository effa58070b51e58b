/*
 * Runs a statement on an open transaction's connection inside that transaction, returning the
 * affected-row count.
 */
using System.Data;
using MySql.Data.MySqlClient;

public static class MySqlHelper
{
    public static int ExecuteNonQuery(MySqlTransaction myTrans, CommandType cmdType, string strQuery)
    {
        MySqlCommand objCmd = new MySqlCommand(strQuery, myTrans.Connection, myTrans);
        objCmd.CommandType = cmdType;
        return objCmd.ExecuteNonQuery();
    }
}
