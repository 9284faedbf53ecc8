/*
 * Writes the record of a sent mail to a new temporary file and returns its path: thirteen "Name:
 * value" header lines, a blank line, then the body, saved under the first name in the
 * AllSecurityAttachmentNames setting.
 */
using System;
using System.IO;
using System.Text;
using DalvoNix.Properties;

namespace DalvoNix
{
    /// <summary>
    /// The security attachment that goes with a mail sent through the gateway: a plain
    /// "Name: value" record of what was sent, under the first of the security attachment names.
    /// </summary>
    internal static class TMSecurityAttachment
    {
        public static string GetSecurityFileName()
        {
            // The setting is a ';'-separated list; Split always yields at least one element, so a
            // value with no ';' is used whole and "a;b" gives "a".
            return Settings.Default.AllSecurityAttachmentNames.Split(';')[0];
        }

        public static string CreateSecurityAttachments(string subject, string body, string senderName, string to, string cc, string bcc,
            bool fromOutlook, bool fromWeb, bool isMultiple, bool isBroadcast, bool isForward, string messageId, XMLMessageLib.tReplyTo replyTo, int scheduleTime)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Subject: " + subject);
            sb.AppendLine("Sender: " + senderName);
            sb.AppendLine("To: " + to);
            sb.AppendLine("CC: " + cc);
            sb.AppendLine("BCC: " + bcc);
            // Booleans are written by their ToString, as True or False.
            sb.AppendLine("FromOutlook: " + fromOutlook);
            sb.AppendLine("FromWeb: " + fromWeb);
            sb.AppendLine("Multiple: " + isMultiple);
            sb.AppendLine("Broadcast: " + isBroadcast);
            sb.AppendLine("Forward: " + isForward);
            sb.AppendLine("MessageID: " + messageId);
            sb.AppendLine("ReplyTo: " + replyTo);
            sb.AppendLine("ScheduleTime: " + scheduleTime);
            // The empty line ends the header lines; everything after it is the body as given.
            sb.AppendLine();
            sb.Append(body);
            // Every call uses the same file name, so each call gets its own GUID-named folder
            // under the temp directory and cannot overwrite another call's file; the folder is not
            // removed here.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, GetSecurityFileName());
            File.WriteAllText(file, sb.ToString());
            return file;
        }
    }
}
