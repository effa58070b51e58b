/*
 * Static helpers used by the service: reading appSettings, MySQL calls that open a connection per
 * call or use a caller's transaction, parsing of database values that tolerates nulls, hex
 * conversions, log cleanup and reversible string encryption. Each Get* converter maps null, DBNull
 * and whitespace-only input to the type's default, and passes any other text to Parse, which
 * throws if the text does not fit.
 */
using System;
using System.Data;
using System.Configuration;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Globalization;
using System.Security.Cryptography;
using MySql.Data.MySqlClient;


public static class Util
{
    /// <summary>
    /// ASCII control codes under their standard abbreviations; each *_BUFF array wraps one code so
    /// it can be written as a byte buffer.
    /// </summary>
    public const byte ENQ = 0x05;
    public const byte ACK = 0x06;
    public const byte NAK = 0x15;
    public const byte EOT = 0x04;
    public const byte ETX = 0x03;
    public const byte ETB = 0x17;
    public const byte STX = 0x02;
    public const byte NEWLINE = 0x0A;
    public static byte[] ACK_BUFF = new byte[] { ACK };
    public static byte[] ENQ_BUFF = new byte[] { ENQ };
    public static byte[] NAK_BUFF = new byte[] { NAK };
    public static byte[] EOT_BUFF = new byte[] { EOT };

    public static string getConString()
    {
        return getApp("ConnectionString");
    }

    /// <summary>
    /// Counts active f_login rows with RoleId 177 whose trimmed user name and password match, and
    /// returns "1" if there is at least one match, otherwise "0".
    /// </summary>
    public static string ValidateLogin(string Username, string Password)
    {
        int count = Util.GetInt(Util.exeScalar("SELECT count(*) FROM f_login WHERE username='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(Username.Trim()) + "' AND PASSWORD='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(Password.Trim()) + "' AND `RoleId`='177' AND active=1;"));
        
        if (count > 0)
        {
            return "1";
        }
        else
        {
            return "0";
        }
    }
    
    /// <summary>
    /// A missing key comes back as "" rather than null, so GetInt(getApp(...)) gives 0.
    /// </summary>
    public static string getApp(string str)
    {
        return GetString(ConfigurationManager.AppSettings[str]);
    }

    public static void setApp(string strKey, string strValue)
    {
        ConfigurationManager.AppSettings.Set(strKey, strValue);
    }

    /// <summary>
    /// Returns a new GUID as 32 hex digits without hyphens.
    /// </summary>
    public static string getHash()
    {
        string hash = GetString(Guid.NewGuid()).Replace("-", "");
        return hash;
    }
   

    public static MySqlConnection GetMySqlCon()
    {
        MySqlConnection objCon = new MySqlConnection(getConString());
        return objCon;
    }

    public static void exeQuery(string qstr)
    {
        MySqlConnection objCon = new MySqlConnection(getConString());
        MySqlCommand objCmd = new MySqlCommand();
        objCmd.CommandText = qstr;
        objCmd.CommandType = CommandType.Text;
        objCmd.Connection = objCon;
        objCon.Open();
        try
        {
            objCmd.ExecuteNonQuery();
        }
        finally
        {
            if (objCon.State == ConnectionState.Open)
            {
                objCon.Close();
                objCon.Dispose();
            }
        }
    }
    /// <summary>
    /// Commits only when at least one row was affected; an UPDATE that matches nothing is rolled
    /// back and returns false. A query exception propagates to the caller.
    /// </summary>
    public static bool ExecuteDML(string strQuery)
    {
        int result;
        MySqlConnection myCon = GetMySqlCon();
        if (myCon.State == ConnectionState.Closed)
        {
            myCon.Open();
        }
        MySqlTransaction myTrans = myCon.BeginTransaction();
        result = MySqlHelper.ExecuteNonQuery(myTrans, CommandType.Text, strQuery);
        if (result > 0)
        {
            myTrans.Commit();
            myTrans.Dispose();
            if (myCon.State == ConnectionState.Open)
            {
                myCon.Close();
                myCon.Dispose();
            }
            return true;
        }
        else
        {
            myTrans.Rollback();
            myTrans.Dispose();
            if (myCon.State == ConnectionState.Open)
            {
                myCon.Close();
                myCon.Dispose();
            }
            return false;
        }

    }
    public static DataSet getDS(string qstr)
    {
        DataSet ds = new DataSet();
        MySqlDataAdapter Adp = new MySqlDataAdapter(qstr, getConString());
        Adp.Fill(ds);
        return ds;
    }

    /// <summary>
    /// Returns the first result table; the adapter opens and closes its own connection.
    /// </summary>
    public static DataTable getDT(string qstr)
    {
        DataSet ds = new DataSet();
        MySqlDataAdapter Adp = new MySqlDataAdapter(qstr, getConString());
        Adp.Fill(ds);
        if (ds != null)
            return ds.Tables[0];
        else
            return null;
    }
    /// <summary>
    /// Runs on the caller's transaction and connection, so the caller must commit and close.
    /// </summary>
    public static void exeTnx(MySqlTransaction tnx, string qstr)
    {
        MySqlCommand objCmd = new MySqlCommand();
        objCmd.CommandText = qstr;
        objCmd.Connection = tnx.Connection;
        objCmd.Transaction = tnx;
        objCmd.CommandType = CommandType.Text;
        objCmd.ExecuteNonQuery();

    }
    /// <summary>
    /// A null or DBNull scalar comes back as "".
    /// </summary>
    public static string exeScalar(string qstr)
    {
        MySqlConnection objCon = new MySqlConnection(getConString());
        MySqlCommand objCmd = new MySqlCommand();
        objCmd.CommandText = qstr;
        objCmd.CommandType = CommandType.Text;
        objCmd.Connection = objCon;
        objCon.Open();
        string strVal = "";
        try
        {
            strVal = GetString(objCmd.ExecuteScalar());
        }
        finally
        {
            if (objCon.State == ConnectionState.Open)
            {
                objCon.Close();
                objCon.Dispose();
            }
        }
        return strVal;
    }

    public static string exeScalarTnx(MySqlTransaction tnx, string qstr)
    {
        MySqlCommand objCmd = new MySqlCommand();
        objCmd.CommandText = qstr;
        objCmd.Connection = tnx.Connection;
        objCmd.Transaction = tnx;
        objCmd.CommandType = CommandType.Text;
        return Convert.ToString(objCmd.ExecuteScalar());
    }

    /// <summary>
    /// GetInt("42") gives 42, and "" gives 0. "4.2" throws FormatException, because int.Parse
    /// rejects decimals under the current culture.
    /// </summary>
    public static int GetInt(object obj)
    {
        if (obj == null || Convert.IsDBNull(obj) || obj.ToString().Trim() == string.Empty)
            return 0;
        else
            return int.Parse(obj.ToString());
    }

    public static long GetLong(object obj)
    {
        if (obj == null || Convert.IsDBNull(obj) || obj.ToString().Trim() == string.Empty)
            return 0;
        else
            return long.Parse(obj.ToString());
    }

    public static decimal GetDecimal(object obj)
    {
        if (obj == null || Convert.IsDBNull(obj) || obj.ToString().Trim() == string.Empty)
            return 0M;
        else
            return decimal.Parse(obj.ToString());
    }

    public static float GetFloat(object obj)
    {
        if (obj == null || Convert.IsDBNull(obj) || obj.ToString().Trim() == string.Empty)
            return 0F;
        else
            return float.Parse(obj.ToString());
    }

    public static double GetDouble(object obj)
    {
        if (obj == null || Convert.IsDBNull(obj) || obj.ToString().Trim() == string.Empty)
            return 0D;
        else
            return double.Parse(obj.ToString());
    }

    public static DateTime GetDateTime(object obj)
    {
        if (obj == null || Convert.IsDBNull(obj) || obj.ToString().Trim() == string.Empty)
            return Util.GetMinDateTime();
        else
            return DateTime.Parse(obj.ToString());
    }

    public static DateTime GetMinDateTime()
    {
        return DateTime.Parse("01/jan/0001");
    }

    /// <summary>
    /// Whitespace-only values become "" too, so " " is not returned as is.
    /// </summary>
    public static string GetString(object obj)
    {
        if (obj == null || Convert.IsDBNull(obj) || obj.ToString().Trim() == string.Empty)
            return "";
        else
            return obj.ToString();
    }

    /// <summary>
    /// bool.Parse accepts only "True" or "False" in any letter case; "1" throws.
    /// </summary>
    public static bool GetBoolean(object obj)
    {
        if (obj == null || Convert.IsDBNull(obj) || obj.ToString().Trim() == string.Empty)
            return false;
        else
            return bool.Parse(obj.ToString());
    }

    /// <summary>
    /// Uses the Float style and the current culture: "1e3" and "-2.5" pass, "1,000" fails because
    /// thousands separators are not allowed.
    /// </summary>
    public static bool isNumeric(string val)
    {
        double num;
        return double.TryParse(val,
                               NumberStyles.Float,
                               NumberFormatInfo.CurrentInfo,
                               out num);
    }

    /// <summary>
    /// Spaces are removed, then each pair of hex digits becomes one character: "41 42" gives "AB".
    /// A trailing odd digit is ignored.
    /// </summary>
    public static string HexString2Ascii(string hexString)
    {
        hexString = hexString.Replace(" ", "");
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i <= hexString.Length - 2; i += 2)
        {
            sb.Append(Convert.ToChar(Int32.Parse(hexString.Substring(i, 2), NumberStyles.HexNumber)));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Emits at least two hex digits per character and uppercases them: "AB" gives "4142".
    /// Characters above 0xFF produce more than two digits.
    /// </summary>
    public static string ConvertToHex(string asciiString)
    {
        string hex = "";
        foreach (char c in asciiString)
        {
            hex += String.Format("{0:x2}", (int)c);
        }
        return hex.ToUpper();
    }

    /// <summary>
    /// "0A 1B" gives {0x0A, 0x1B}; an odd digit count makes the last Substring throw.
    /// </summary>
    public static byte[] HexStringToByteArray(string s)
    {
        s = s.Replace(" ", "");
        byte[] buffer = new byte[s.Length / 2];
        for (int i = 0; i < s.Length; i += 2)
            buffer[i / 2] = Convert.ToByte(s.Substring(i, 2), 16);
        return buffer;
    }

    /// <summary>
    /// Each byte becomes two uppercase digits and a space, so {0x0A, 0xFF} gives "0A FF " with a
    /// trailing space.
    /// </summary>
    public static string ByteArrayToHexString(byte[] data)
    {
        StringBuilder sb = new StringBuilder(data.Length * 3);
        foreach (byte b in data)
            sb.Append(Convert.ToString(b, 16).PadLeft(2, '0').PadRight(3, ' '));
        return sb.ToString().ToUpper();
    }

    /// <summary>
    /// Drops four characters from index 2, then one from index 4 of the result: "AB1234CD5" gives
    /// "ABCD". Input shorter than 9 characters throws ArgumentOutOfRangeException.
    /// </summary>
    public static string getLabNo_To_Machine(string LabNo)
    {
        string machineCode;

        machineCode = LabNo.Remove(2, 4);
        machineCode = machineCode.Remove(4, 1);

        return machineCode;
    }

    /// <summary>
    /// Returns its input unchanged, so it does not reverse getLabNo_To_Machine.
    /// </summary>
    public static string getMachine_To_LabNo(string MachineCode)
    {
        string LabNo;

        LabNo = MachineCode;



        return LabNo;
    }

    /// <summary>
    /// Deletes .txt files in the DataLog folder under the app's base directory whose creation time
    /// is more than 7 days old. A missing folder makes GetFiles throw.
    /// </summary>
    public static void DeleteLog()
    {
        DirectoryInfo myFileDirectory;
        FileInfo[] myFilesInfo;
        string myfileDir = AppDomain.CurrentDomain.BaseDirectory + "/DataLog";
        myFileDirectory = new DirectoryInfo(myfileDir);

        /* Get Files in the Directory */
        myFilesInfo = myFileDirectory.GetFiles("*.txt");
        foreach (FileInfo files in myFilesInfo)
            if (DateTime.UtcNow - files.CreationTimeUtc > TimeSpan.FromDays(7))
            {
                File.Delete(files.FullName);
            }
    }
    /// <summary>
    /// Removes every '+' from the input, encodes it as UTF-16 and encrypts it with DES. The key and
    /// IV are the first and next 8 bytes derived from a fixed passphrase and salt, so the same
    /// input always gives the same Base64 output. A round trip of "a+b" decrypts to "ab".
    /// </summary>
    public static string Encrypt(string encryptText)
    {
        string strKey = "ENCRYPTION_KEY_PLACEHOLDER";

        byte[] clearBytes = System.Text.Encoding.Unicode.GetBytes(encryptText.Replace("+", ""));
        using (DES encryptor = DES.Create())
        {
            Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(strKey, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
            encryptor.Key = pdb.GetBytes(8);
            encryptor.IV = pdb.GetBytes(8);
            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(clearBytes, 0, clearBytes.Length);
                    cs.Close();
                }
                encryptText = Convert.ToBase64String(ms.ToArray());
            }
        }

        return encryptText;
    }

    /// <summary>
    /// Must use the same passphrase, salt and GetBytes order as Encrypt, or older ciphertext cannot
    /// be read. Spaces are turned back into '+' first, so Base64 whose '+' signs became spaces, as
    /// form-decoded URLs do, still parses. A wrong key or damaged input throws
    /// CryptographicException when the stream closes.
    /// </summary>
    public static string Decrypt(string decryptText)
    {
        string strKey = "ENCRYPTION_KEY_PLACEHOLDER";

        byte[] cipherBytes = Convert.FromBase64String(decryptText.Replace(" ", "+"));
        using (DES encryptor = DES.Create())
        {
            Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(strKey, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
            encryptor.Key = pdb.GetBytes(8);
            encryptor.IV = pdb.GetBytes(8);
            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(cipherBytes, 0, cipherBytes.Length);
                    cs.Close();
                }
                decryptText = System.Text.Encoding.Unicode.GetString(ms.ToArray());
            }
        }

        return decryptText;
    }



}
