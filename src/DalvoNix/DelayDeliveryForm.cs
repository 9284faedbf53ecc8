using System;
using System.Drawing;
using System.Windows.Forms;

namespace DalvoNix
{
    /// <summary>
    /// Asks for the local date and time at which the gateway should deliver the message. OK
    /// turns the owner's delayed delivery on with that time; any other close turns it off.
    /// </summary>
    public class DelayDeliveryForm : Form
    {
        private readonly MailItemMngr owner;
        private readonly DateTimePicker datePicker = new DateTimePicker { Format = DateTimePickerFormat.Short, Location = new Point(60, 12), Width = 130 };
        private readonly DateTimePicker timePicker = new DateTimePicker { Format = DateTimePickerFormat.Time, ShowUpDown = true, Location = new Point(60, 44), Width = 130 };

        public DelayDeliveryForm(MailItemMngr owner)
        {
            this.owner = owner;
            Text = TM.Config.OutlookOnlySettings.InspectorSettings.DelayDeliveryLabel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(210, 116);

            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(30, 80) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(115, 80) };
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] {
                new Label { Text = "Date:", Location = new Point(12, 15), AutoSize = true }, datePicker,
                new Label { Text = "Time:", Location = new Point(12, 47), AutoSize = true }, timePicker,
                ok, cancel });
        }

        /// <summary>
        /// Runs before FormClosed is raised, so the owner's closed-handler sees the new state.
        /// Cancel, Esc and the close box all clear the schedule.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            owner.DelayDeliveryEnabled = DialogResult == DialogResult.OK;
            owner.dtDeliverDateTime = owner.DelayDeliveryEnabled ? owner.MergeDateTime(datePicker.Value, timePicker.Value) : DateTime.MinValue;
            TM.LoggerClass.LoggerObj.user(owner.DelayDeliveryEnabled
                ? "user set delayed delivery to " + owner.dtDeliverDateTime.ToString("g")
                : "user cancelled delayed delivery");
            base.OnFormClosed(e);
        }
    }
}
