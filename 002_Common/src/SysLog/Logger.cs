/*
 * Appends timestamped lines to a per-day text file in the site's ~/Log/ folder, creating the
 * folder and the file when missing. Both writers resolve the path through GetLogPath inside their
 * try block. Any error there, including the absence of an HTTP context, is swallowed, and the
 * entry is silently lost.
 */
using System;
using System.IO;
using System.Web;

namespace Common.SysLog
{
    public class Logger
    {
        /// <summary>
        /// 写进日志
        /// </summary>
        /// <param name="content"></param>
        public static void WriteLog(string content)
        {
            FileStream fs = null;
            StreamWriter sw = null;

            try
            {
                string fullName = GetLogPath();
                fs = File.Open(fullName, FileMode.Append, FileAccess.Write);
                sw = new StreamWriter(fs);

                // Each line starts with the local time as yyyy-MM-dd HH:mm:ss followed by two
                // spaces.
                sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + content);
                
            }
            catch (Exception)
            {

            }
            finally
            {
                if (sw != null)
                {
                    // Closing the writer flushes the buffered text and also closes fs, so the
                    // second Close on fs has no further effect.
                    sw.Close();
                }
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        private static string GetLogPath()
        {
            string path = HttpContext.Current.Server.MapPath("~/Log/");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // The name uses the local date, so a new file begins each day at midnight.
            string name = DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            string fullName = path + name;
            if (!File.Exists(fullName))
            {
                FileStream fs = new FileStream(fullName, FileMode.Create, FileAccess.ReadWrite);
                fs.Close();
            }

            return fullName;
        }

        /// <summary>
        /// 保存异常日志
        /// </summary>
        /// <param name="e"></param>
        public static void WriteExceptionLog(Exception e)
        {
            FileStream fs = null;
            StreamWriter sw = null;
            try
            {

                string fullName = GetLogPath();
                fs = File.Open(fullName, FileMode.Append, FileAccess.Write);
                sw = new StreamWriter(fs);
                sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + e.Message);
                // The message and the stack trace go on separate lines, each with its own
                // timestamp.
                sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + e.StackTrace);
            }
            catch (Exception)
            {

            }
            finally
            {
                if (sw != null)
                {
                    sw.Close();
                }
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }
    }
}
