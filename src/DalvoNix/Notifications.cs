/*
 * Turns new mail and fired reminders into an SMS to the account's own mobile number.
 * processNewMail and processReminder each check their toggle and the registration state, build a
 * subject and body, and pass them to SendToOwner. SendToOwner refreshes the user settings when
 * needed, fills an XMLMessageClass addressed to that number and sends it. forwardedItems is static
 * and only grows, so each EntryID is forwarded at most once per process.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;
using TM;
using TM.Config;

namespace DalvoNix
{
    /// <summary>
    /// Forwards new mail (Email Forwarding toggle) and fired reminders (Calendar Reminders toggle)
    /// to the account owner's phone as an SMS through the gateway.
    /// </summary>
    internal static class Notifications
    {
        // A mail delivered to the Inbox comes both through the folder's ItemAdd and through
        // NewMailEx; it is forwarded only the first time.
        private static HashSet<string> forwardedItems = new HashSet<string>();

        internal static void processNewMail(object Item)
        {
            MailItem mail = Item as MailItem;
            // The cast drops non-mail items such as meeting requests without logging. Both the
            // toolbar toggle and the flag set from the folder chooser must be on.
            if (mail == null || !Connect.CheckForward || !Connect.TheConnect._EnableEmailForwarding || !IsLoggedIn())
                return;
            // HashSet.Add returns false for an EntryID already seen, so checking for a duplicate
            // and recording the item happen in one step.
            if (!forwardedItems.Add(mail.EntryID))
            {
                LoggerClass.LoggerObj.debug("Mail \"" + mail.Subject + "\" was already forwarded");
                return;
            }
            LoggerClass.LoggerObj.info("Forwarding new mail \"" + mail.Subject + "\" from " + mail.SenderName);
            SendToOwner(mail.Subject, "From: " + mail.SenderName + " <" + mail.SenderEmailAddress + ">\n" + mail.Body);
        }

        internal static void processReminder(object Item)
        {
            if (!Connect.CheckReminder || !IsLoggedIn())
                return;
            string subject, body;
            AppointmentItem appointment = Item as AppointmentItem;
            MailItem mail = Item as MailItem;
            // Appointments are tested before mail; a reminder on any other item type, such as a
            // task, reaches the last branch and is not sent.
            if (appointment != null)
            {
                subject = appointment.Subject;
                body = "Reminder: " + appointment.Subject + "\nStart: " + appointment.Start.ToString("g");
            }
            else if (mail != null)
            {
                subject = mail.Subject;
                body = "Reminder: " + mail.Subject;
            }
            else
            {
                LoggerClass.LoggerObj.debug("Reminder of an unsupported item type, not forwarded");
                return;
            }
            LoggerClass.LoggerObj.info("Forwarding reminder \"" + subject + "\"");
            SendToOwner(subject, body);
        }

        /// <summary>
        /// Checked without prompting: these run from background events, so no login dialog.
        /// </summary>
        private static bool IsLoggedIn()
        {
            if (Globals.GeneralSettings.isUserRegistered)
                return true;
            LoggerClass.LoggerObj.debug("User is not logged in, notification not sent");
            return false;
        }

        private static void SendToOwner(string subject, string body)
        {
            // The settings are fetched from the server only when the last result was not Success;
            // otherwise the cached mobile number is reused.
            if (Globals.UserInternetSettings.Error != "Success")
                Globals.UserInternetSettings.GetUserSettingsFromServer();
            string mobile = Globals.UserInternetSettings.MobileNumber;
            if (string.IsNullOrEmpty(mobile))
            {
                LoggerClass.LoggerObj.warn("The account has no mobile number, notification not sent");
                return;
            }
            XMLMessageLib.XMLMessageClass message = new XMLMessageLib.XMLMessageClass();
            message.URLPost = Globals.GeneralSettings.XmlMessagePostUrl;
            message.ClientType = "OUTLOOK.EXE";
            message.UserName = Globals.GeneralSettings.UserName;
            message.Password = Globals.GeneralSettings.Password;
            message.RecipientOwner.LoginName = Globals.GeneralSettings.UserName;
            message.RecipientOwner.Password = Globals.GeneralSettings.Password;
            message.Subject = subject ?? "";
            message.Body = body ?? "";
            message.BodyType = XMLMessageLib.tBodyType.btText;
            // The only recipient is the owner's mobile, sent as an SMS device.
            message.RecipientsTo.Add(mobile, XMLMessageLib.tDeviceType.deviceSMS, Globals.GeneralSettings.UserName);
            message.SilentMode = 1;
            // PrepareRequest runs after every field is set and before sending; the response is
            // read only after SendWithProgressDlg returns.
            message.PrepareRequest();
            message.SendWithProgressDlg();
            TMSender.TMResponse response = new TMSender.TMResponse(message.Responce);
            LoggerClass.LoggerObj.info("Notification to " + mobile + ": gateway answered " + (int)response.ResponseStatus + " " + response.ResponseDescription);
        }
    }
}
