/*
 * Runs SQL against SQL Server, opening a fresh connection per call from the configured connection
 * string and closing it when the using block ends. The ExecuteNonQuery overloads wrap their
 * statements in one transaction, commit after the last statement succeeds, and on any exception
 * roll back and rethrow. The list and dictionary overloads therefore apply all their statements or
 * none. ExecuteScalar, the dataset methods and the procedure methods run without a transaction.
 * Several methods clear the caller's parameters from the command once they finish.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using Common.SysEncrypt;
using Common.SysConfig;

namespace Common.SysDataBase
{
    public class SqlServerHelper
    {
        /// <summary>
        /// The connection string comes from the "ConString" setting. It is decrypted with
        /// DESEncrypt's built-in key only when "ConStringEncrypt" is exactly "true"; "True" or any
        /// other text leaves it as stored.
        /// </summary>
        public static string GetConnectString()
        {
            string connectString = ConfigHelper.GetAppSettings("ConString");
            if (ConfigHelper.GetAppSettings("ConStringEncrypt") == "true")
            {
                // The stored value must be the hex output of the one-argument DESEncrypt.Encrypt,
                // because this call decrypts with the same built-in key.
                connectString = DESEncrypt.Decrypt(connectString);
            }
            return connectString;
        }

        public static int ExecuteNonQuery(string sql)
        {
            int count = 0;
            using (SqlConnection conn = new SqlConnection(GetConnectString()))
            {
                conn.Open();
                SqlTransaction trans = conn.BeginTransaction();
                SqlCommand cmd = new SqlCommand(sql, conn, trans);
                try
                {
                    // Returns the number of rows affected by INSERT, UPDATE and DELETE, and -1 for
                    // statements such as a plain SELECT.
                    count = cmd.ExecuteNonQuery();
                    trans.Commit();

                }
                catch (Exception ex)
                {
                    // The rollback runs before the exception leaves the using block, so the
                    // connection is disposed only after the transaction is undone.
                    trans.Rollback();
                    throw ex;
                }
            }
            return count;
        }

        public static int ExecuteNonQuery(List<string> sqlList)
        {
            int count = 0;
            using (SqlConnection conn = new SqlConnection(GetConnectString()))
            {
                conn.Open();
                SqlTransaction trans = conn.BeginTransaction();
                SqlCommand cmd = new SqlCommand()
                {
                    Connection = conn,
                    Transaction = trans
                };
                try
                {
                    // One command is reused and only its text changes. Counts are summed, so
                    // statements affecting 2 and 3 rows return 5, and an empty list commits
                    // nothing and returns 0.
                    foreach (var item in sqlList)
                    {
                        cmd.CommandText = item;
                        count += cmd.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    count = 0;
                    throw ex;
                }
            }
            return count;
        }

        public static int ExecuteNonQuery(string sql, System.Data.CommandType type, params SqlParameter[] parms)
        {
            int count = 0;
            using (SqlConnection conn = new SqlConnection(GetConnectString()))
            {
                conn.Open();
                SqlTransaction trans = conn.BeginTransaction();
                SqlCommand cmd = new SqlCommand()
                {
                    Connection = conn,
                    Transaction = trans,
                    CommandType = type,
                    CommandText = sql
                };
                try
                {
                    if (parms != null && parms.Length > 0)
                    {
                        // A null or empty parameter array is allowed and simply adds nothing.
                        cmd.Parameters.AddRange(parms);
                    }
                    count = cmd.ExecuteNonQuery();
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    throw ex;
                }
                finally
                {
                    // Clearing detaches the caller's SqlParameter objects, since a parameter held
                    // in one command's collection cannot be added to another command.
                    cmd.Parameters.Clear();
                }
            }

            return count;
        }

        public static int ExecuteNonQuery(Dictionary<StringBuilder, SqlParameter[]> dic)
        {
            int count = 0;
            using (SqlConnection conn = new SqlConnection(GetConnectString()))
            {
                conn.Open();
                SqlTransaction trans = conn.BeginTransaction();
                try
                {
                    // Keys are StringBuilder instances compared by reference, so two builders with
                    // the same SQL text are separate entries. Statements run in the dictionary's
                    // enumeration order, which Dictionary does not promise to be insertion order.
                    foreach (KeyValuePair<StringBuilder, SqlParameter[]> item in dic)
                    {
                        // A new command per entry lets each statement carry its own parameter
                        // array.
                        SqlCommand cmd = new SqlCommand()
                        {
                            Connection = conn,
                            Transaction = trans,
                            CommandText = item.Key.ToString()
                        };
                        if (item.Value != null && item.Value.Length > 0)
                        {
                            cmd.Parameters.AddRange(item.Value);
                        }
                        count += cmd.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    count = 0;
                    trans.Rollback();
                    throw ex;
                }
            }
            return count;
        }

        public static object ExecuteScalar(string sql, System.Data.CommandType type, params SqlParameter[] parms)
        {
            object obj = null;
            using (SqlConnection conn = new SqlConnection(GetConnectString()))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand()
                {
                    Connection = conn,
                    CommandType = type,
                    CommandText = sql
                };
                try
                {
                    if (parms != null && parms.Length > 0)
                    {
                        cmd.Parameters.AddRange(parms);
                    }
                    // Yields the first column of the first row: null when the query returns no
                    // rows, and DBNull.Value when that cell is NULL.
                    obj = cmd.ExecuteScalar();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    cmd.Parameters.Clear();
                }
            }

            return obj;
        }

        public static DataSet GetDataSet(string sql)
        {
            using (SqlConnection conn = new SqlConnection(GetConnectString()))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(sql, conn);
                SqlDataAdapter sda = new SqlDataAdapter(cmd);
                DataSet ds = new DataSet();
                // Fill adds one DataTable per result set, so a batch of two SELECTs yields
                // Tables[0] and Tables[1]. The DataSet keeps its rows after the connection closes.
                sda.Fill(ds);
                return ds;
            }
        }

        public static DataSet GetDataSet(string sql, params SqlParameter[] parms)
        {
            using (SqlConnection conn = new SqlConnection(GetConnectString()))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(sql, conn);
                if (parms != null && parms.Length > 0)
                {
                    cmd.Parameters.AddRange(parms);
                }
                SqlDataAdapter sda = new SqlDataAdapter(cmd);
                DataSet ds = new DataSet();
                sda.Fill(ds);
                cmd.Parameters.Clear();
                return ds;
            }
        }

        public static int ExecuteProcHaveReturn(string procName, params SqlParameter[] parms)
        {
            using (SqlConnection conn = new SqlConnection(GetConnectString()))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand()
                {
                    Connection = conn,
                    CommandType = System.Data.CommandType.StoredProcedure,
                    CommandText = procName
                };
                if (parms != null && parms.Length > 0)
                {
                    cmd.Parameters.AddRange(parms);
                }
                // The return-value parameter is appended after the caller's parameters. With
                // ParameterDirection.ReturnValue its name is not sent to the server, and a
                // procedure that ends without RETURN yields 0.
                SqlParameter returnParam = cmd.Parameters.Add("returnValue", SqlDbType.Int);
                returnParam.Direction = ParameterDirection.ReturnValue;
                cmd.ExecuteNonQuery();
                return Convert.ToInt32(returnParam.Value);
            }
        }

        public static string ExecuteFunction(string funcName, params SqlParameter[] parms)
        {
            using (SqlConnection conn = new SqlConnection(GetConnectString()))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand()
                {
                    Connection = conn,
                    CommandType = System.Data.CommandType.StoredProcedure,
                    CommandText = funcName
                };
                if (parms != null && parms.Length > 0)
                {
                    cmd.Parameters.AddRange(parms);
                }
                // A scalar function is called as a stored-procedure command whose result lands in
                // this nvarchar parameter of size 100. A NULL result becomes DBNull.Value, whose
                // ToString gives "".
                SqlParameter returnParam = cmd.Parameters.Add("returnValue", SqlDbType.NVarChar, 100);
                returnParam.Direction = ParameterDirection.ReturnValue;
                cmd.ExecuteNonQuery();
                return returnParam.Value.ToString();
            }
        }

    }
}
