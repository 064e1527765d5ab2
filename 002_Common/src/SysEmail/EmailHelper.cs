/*
 * Sends error reports by SMTP: both public SendMail overloads feed one text body into
 * SendMailHelper, and the exception overload joins the message and stack trace with a newline.
 * Recipient, subject, host, port, SSL flag and password come from app settings. A failure while
 * building or sending the mail, from a non-numeric port to a refused login, is swallowed and does
 * not reach the caller.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Net;
using Common.SysConfig;
using System.Net.Mail;

namespace Common.SysEmail
{
    public class EmailHelper
    {
        public static void SendMail(string sendMsg)
        {
            SendMailHelper(sendMsg);
        }

        public static void SendMail(Exception ex)
        {
            SendMailHelper(ex.Message + "\n" + ex.StackTrace);
        }

        private static void SendMailHelper(string msg)
        {

            try
            {
                string To = ConfigHelper.GetAppSettings("ErrorReportMailUserName");
                string title = ConfigHelper.GetAppSettings("SoftName");
                MailAddress from = new MailAddress("error.reporter@mail.example");
                MailMessage m;
                m = new MailMessage();
                m.From = from;
                m.Subject = title;
                m.Body = msg;
                m.Priority = MailPriority.High;
                // MailAddressCollection.Add accepts a comma-separated list, so the setting may
                // name several recipients.
                m.To.Add(To);
                SmtpClient mc = new SmtpClient();
                mc.Host = ConfigHelper.GetAppSettings("SmtpHost");
                mc.Port = Convert.ToInt32(ConfigHelper.GetAppSettings("SmtpPort"));
                // SSL stays on unless the setting reads exactly "false".
                mc.EnableSsl = ConfigHelper.GetAppSettings("SmtpEnableSsl") != "false";
                NetworkCredential nc = new NetworkCredential();
                nc.UserName = "error.reporter@mail.example";
                nc.Password = ConfigHelper.GetAppSettings("SmtpPassword");
                mc.Credentials = nc;
                mc.Send(m);
            }
            catch 
            { }

        }

    }
}
