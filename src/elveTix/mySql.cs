/*
 * Reads device rows and the viewed variables of one device from MySQL, upserts each variable's
 * latest value with an alarm flag and a timestamp, and polls the data_exchange table for one-shot
 * requests (row id 1 for a restart, row id 2 for manual writes). mySqlConnect must succeed first:
 * while m_isConnected is false, every other method returns false and leaves its out table empty.
 * Each query method opens the shared connection, runs its commands and closes it again, on success
 * and in its catch block alike.
 */
using System;
using System.Data;
using System.Runtime.CompilerServices;
using MySql.Data.MySqlClient;

namespace elveTix
{
    class mySql
    {
        // The bus threads and the main thread share this connection: the methods that use it are Synchronized.
        private MySqlConnection m_myConn;   //连接
        private static string m_connectStr = "Server=localhost;Database=yun;Uid=root;Pwd=<password>;";

        /// <summary>
        /// Set only by mySqlConnect and never cleared by the other methods, so a later failed query
        /// still leaves it true.
        /// </summary>
        private bool m_isConnected;         //连接成功

        private static string m_readDevice = "SELECT * FROM device;";
        /// <summary>
        /// Keeps only variables whose ids also appear in view_var, ordered by ascending frequency.
        /// </summary>
        private static string m_readVariable = "SELECT * FROM variable WHERE device_id=@deviceId AND variable_id IN (SELECT variable_id FROM view_var) ORDER BY frequency ASC;";
        /// <summary>
        /// {0} takes the quoted table name; when the insert hits a duplicate key, the existing
        /// row's value, alarm and time are overwritten.
        /// </summary>
        private static string m_writeValue = "INSERT INTO {0} (variable_id, value, is_alarm, time) VALUES (@varId,@value,@alarm,@time) ON DUPLICATE KEY UPDATE value=@value,is_alarm=@alarm,time=@time;";
        /// <summary>
        /// The count is read as a scalar, so the caller only learns whether a row with id 1 exists.
        /// </summary>
        private static string m_getCfgInfo = "SELECT COUNT(*) as totle FROM data_exchange WHERE id=1;";
        private static string m_delCfgInfo = "DELETE FROM data_exchange WHERE id=1;";
        private static string m_getWriteInfo = "SELECT * FROM data_exchange WHERE id=2;";
        private static string m_delWriteInfo = "DELETE FROM data_exchange WHERE id=2;";

        /// <summary>
        /// 数据库是否已连接
        /// </summary>
        public bool mySqlIsConnected()
        {
            return m_isConnected;
        }

        /// <summary>
        /// 连接数据库
        /// </summary>
        public bool mySqlConnect()
        {
            try
            {
                // Replaces the connection object that the synchronized methods later open and
                // close.
                m_myConn = new MySqlConnection(m_connectStr);
                m_myConn.Open();
                // Opening and closing again only checks that the server is reachable; the query
                // methods reopen the connection for each call.
                m_myConn.Close();
                m_isConnected = true;
            }
            catch (Exception)
            {
                m_isConnected = false;
            }
            return m_isConnected;
        }

        /// <summary>
        /// 从MySQL读取设备信息
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool mySqlReadDevice(out DataTable devTable)
        {
            // The out table is assigned before the early return, so callers get an empty table
            // instead of null.
            devTable = new DataTable();
            if (!m_isConnected)
                return false;

            try
            {
                m_myConn.Open();
                MySqlCommand Cmd = m_myConn.CreateCommand();
                Cmd.CommandText = m_readDevice;
                MySqlDataAdapter comDapter = new MySqlDataAdapter(Cmd);
                comDapter.Fill(devTable);
                m_myConn.Close();
                return true;
            }
            catch (Exception)
            {
                // Any failure, including in Open, ends here, so the method returns false instead
                // of throwing.
                m_myConn.Close();
                return false;
            }
        }

        /// <summary>
        /// 从MySQL读取设备变量信息
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool mySqlReadVariable(string deviceId, out DataTable varTable)
        {
            varTable = new DataTable();
            if (!m_isConnected)
                return false;

            try
            {
                m_myConn.Open();
                MySqlCommand Cmd = m_myConn.CreateCommand();
                Cmd.CommandText = m_readVariable;
                Cmd.Parameters.AddWithValue("@deviceId", deviceId);
                MySqlDataAdapter comDapter = new MySqlDataAdapter(Cmd);
                comDapter.Fill(varTable);
                m_myConn.Close();
                return true;
            }
            catch (Exception)
            {
                m_myConn.Close();
                return false;
            }
        }

        /// <summary>
        /// 将设备的变量结果写入数据库
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool mySqlWriteValue(string tableName, string varId, string value, bool isAlarm)
        {
            if (!m_isConnected)
                return false;

            try
            {
                // Whole seconds elapsed since 1970-1-1 08:00:00 on the local clock: at 08:01:40
                // local time on that day, ts_UTC would be 100.
                TimeSpan ts = DateTime.Now - DateTime.Parse("1970-1-1 08:00:00");
                UInt32 ts_UTC = (UInt32)ts.TotalSeconds;
                Byte alarm = 0;
                if (isAlarm)
                    alarm = 1;

                m_myConn.Open();
                MySqlCommand Cmd = m_myConn.CreateCommand();
                // A table name can't be a parameter, so it is put in backticks with any backtick
                // doubled: a`b becomes `a``b`.
                Cmd.CommandText = String.Format(m_writeValue, "`" + tableName.Replace("`", "``") + "`");
                Cmd.Parameters.AddWithValue("@varId", varId);
                Cmd.Parameters.AddWithValue("@value", value);
                Cmd.Parameters.AddWithValue("@alarm", alarm);
                Cmd.Parameters.AddWithValue("@time", ts_UTC);
                Cmd.ExecuteNonQuery();
                m_myConn.Close();
                return true;
            }
            catch (Exception)
            {
                m_myConn.Close();
                return false;
            }
        }

        /// <summary>
        /// 查询是否有service要重启
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool mySqlIsConfigUpdate()
        {
            Boolean reStart = false;
            if (!m_isConnected)
                return reStart;

            try
            {
                m_myConn.Open();
                MySqlCommand Cmd = m_myConn.CreateCommand();
                Cmd.CommandText = m_getCfgInfo;
                // The request is consumed by deleting its row, so the next poll returns false
                // unless a new row with id 1 has been added.
                if (Convert.ToInt32(Cmd.ExecuteScalar()) > 0)
                {
                    Cmd.CommandText = m_delCfgInfo;
                    Cmd.ExecuteNonQuery();
                    reStart = true;
                }
                m_myConn.Close();
                return reStart;
            }
            catch (Exception)
            {
                m_myConn.Close();
                return reStart;
            }
        }

        /// <summary>
        /// 查询是否有手工写数据
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool mySqlGetWriteInfo(out DataTable infoTable)
        {
            Boolean isWrite = false;
            infoTable = new DataTable();
            if (!m_isConnected)
                return isWrite;

            try
            {
                m_myConn.Open();
                MySqlCommand Cmd = m_myConn.CreateCommand();
                Cmd.CommandText = m_getWriteInfo;
                MySqlDataAdapter comDapter = new MySqlDataAdapter(Cmd);
                comDapter.Fill(infoTable);
                // The row with id 2 is deleted only after Fill has copied it into infoTable, so
                // the caller still gets its contents.
                if (infoTable.Rows.Count > 0)
                {
                    Cmd.CommandText = m_delWriteInfo;
                    Cmd.ExecuteNonQuery();
                    isWrite = true;
                }
                m_myConn.Close();
                return isWrite;
            }
            catch (Exception)
            {
                m_myConn.Close();
                return isWrite;
            }
        }
    }
}
