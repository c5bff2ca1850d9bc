/*
 * Exposes the service settings as static properties. The logging, sender account, SMTP, SFTP, Bcc
 * and key values come from appSettings, and the EmailConnection string comes from
 * connectionStrings. Each property reads its key again on every access. String properties return
 * null when their key is absent.
 */
using System;
using System.Configuration;

namespace MSMQEmailService_Belverex.Utility
{
    public static class Config
    {
        public static string Islogging
        {
            get
            {
                return ConfigurationManager.AppSettings["islogging"];
            }
        }
        public static string LogFolderName
        {
            get
            {
                return ConfigurationManager.AppSettings["logFolderName"];
            }
        }

        public static string LogPath
        {
            get
            {
                return ConfigurationManager.AppSettings["logPath"];
            }
        }

        public static string SenderEmail
        {
            get
            {
                return ConfigurationManager.AppSettings["senderEmail"];
            }
        }

        public static string SenderName
        {
            get
            {
                return ConfigurationManager.AppSettings["senderName"];
            }
        }

        public static string SenderPassword
        {
            get
            {
                return ConfigurationManager.AppSettings["senderPassword"];
            }
        }

        public static string Host
        {
            get
            {
                return ConfigurationManager.AppSettings["host"];
            }
        }

        /// <summary>
        /// Convert.ToInt32 returns 0 for a missing key, because the value is null, and throws
        /// FormatException for non-numeric text such as "abc".
        /// </summary>
        public static int Port
        {
            get
            {
                return System.Convert.ToInt32(ConfigurationManager.AppSettings["port"]);
            }
        }

        /// <summary>
        /// Convert.ToBoolean returns false for a missing key. It accepts "true" or "false" in any
        /// letter case and throws FormatException for any other text.
        /// </summary>
        public static bool EnableSsl
        {
            get
            {
                return System.Convert.ToBoolean(ConfigurationManager.AppSettings["enableSsl"]);
            }
        }
        public static string Ftp
        {
            get
            {
                return ConfigurationManager.AppSettings["ftp"];
            }
        }

        /// <summary>
        /// Follows the same conversion rules as Port: 0 when the key is missing, and
        /// FormatException for non-numeric text.
        /// </summary>
        public static int FtpPort
        {
            get
            {
                return System.Convert.ToInt32(ConfigurationManager.AppSettings["ftpPort"]);
            }
        }

        public static string FtpUserName
        {
            get
            {
                return ConfigurationManager.AppSettings["ftpUserName"];
            }
        }

        public static string FtpPassword
        {
            get
            {
                return ConfigurationManager.AppSettings["ftpPassword"];
            }
        }

        /// <summary>
        /// Can hold several addresses separated by ';', which Email.SendEmail splits and adds to
        /// every outgoing message.
        /// </summary>
        public static string Bcc
        {
            get
            {
                return ConfigurationManager.AppSettings["Bcc"];
            }
        }

        public static string CryptoKey
        {
            get
            {
                return ConfigurationManager.AppSettings["cryptoKey"];
            }
        }

        /// <summary>
        /// Indexing ConnectionStrings with an absent name returns null, so reading ConnectionString
        /// then throws NullReferenceException.
        /// </summary>
        public static string EmailConnection
        {
            get
            {
                return ConfigurationManager.ConnectionStrings["EmailConnection"].ConnectionString;
            }
        }
    }
}
