// Replacement of the gateway vendor's MMSSenderLib COM library: the MMS composer dialog and
// the voice recorder dialog the add-in opens from the compose window. The recorder is a
// device, so this one writes a generated tone (a valid PCM WAV file) of the recorded length.
// Each dialog runs on a UI thread of its own: the add-in waits for it by polling
// IsVisible()/IsOpen(), and the composer's caller does so without pumping messages.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace MMSSenderLib
{
    public interface IMMSDialogWrapper
    {
        void Open(int hwnd);
        int IsVisible();
        int GetSlideCount();
        void Load(string file);
        void SaveToFile(string file);
        void Save(string dir, int flag, string smil);
        void Close();
        void CloseAndQuit();
    }

    public interface IRecorderDialogWrapper
    {
        void Open(string soundFile, int hwnd);
        int IsOpen();
        string GetSoundFile();
        void Close();
        void CloseAndQuit();
    }

    // One slide of the composition; Image and Sound are file paths, "" for none.
    class Slide
    {
        public string Text = "", Image = "", Sound = "";
    }

    public class MMSDialogWrapperClass : IMMSDialogWrapper
    {
        List<Slide> slides = new List<Slide>();
        string mediaDir; // where Load put the media of the loaded composition
        volatile bool visible;
        Form form;

        // Shows the composer without blocking and returns once it is on screen (the owner
        // window handle is not used). OK keeps the edited slides, Discard removes them all,
        // Cancel leaves the composition as it was.
        public void Open(int hwnd)
        {
            if (visible)
                return;
            visible = true;
            form = Dialog.Show(() =>
            {
                Form f = new ComposerForm(slides, result => slides = result);
                f.FormClosed += (s, e) => visible = false;
                return f;
            });
        }

        public int IsVisible()
        {
            return visible ? 1 : 0;
        }

        public int GetSlideCount()
        {
            return slides.Count;
        }

        // The composition file (.tmmms) is XML with the media embedded:
        // <mms><slide><text>..</text><image name="a.jpg">base64</image><sound name="b.wav">base64</sound></slide>..</mms>
        public void SaveToFile(string file)
        {
            using (XmlWriter w = XmlWriter.Create(file, new XmlWriterSettings { Indent = true }))
            {
                w.WriteStartElement("mms");
                foreach (Slide s in slides)
                {
                    w.WriteStartElement("slide");
                    w.WriteElementString("text", s.Text);
                    WriteMedia(w, "image", s.Image);
                    WriteMedia(w, "sound", s.Sound);
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
        }

        static void WriteMedia(XmlWriter w, string element, string file)
        {
            if (file == "")
                return;
            byte[] data = File.ReadAllBytes(file);
            w.WriteStartElement(element);
            w.WriteAttributeString("name", Path.GetFileName(file));
            w.WriteBase64(data, 0, data.Length);
            w.WriteEndElement();
        }

        // Reads a file written by SaveToFile; its media go to a temporary folder of their own.
        public void Load(string file)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            DeleteMedia();
            mediaDir = Path.Combine(Path.GetTempPath(), "MMSComposer-" + Guid.NewGuid());
            List<Slide> list = new List<Slide>();
            foreach (XmlElement e in doc.DocumentElement.SelectNodes("slide"))
            {
                string dir = Directory.CreateDirectory(Path.Combine(mediaDir, (list.Count + 1).ToString())).FullName;
                list.Add(new Slide
                {
                    Text = e["text"] == null ? "" : e["text"].InnerText,
                    Image = ReadMedia(e["image"], dir),
                    Sound = ReadMedia(e["sound"], dir)
                });
            }
            slides = list;
        }

        static string ReadMedia(XmlElement e, string dir)
        {
            if (e == null)
                return "";
            string path = Path.Combine(dir, Path.GetFileName(e.GetAttribute("name")));
            File.WriteAllBytes(path, Convert.FromBase64String(e.InnerText));
            return path;
        }

        // Writes the MMS parts into dir: slide<n>.txt for each text, the image and sound files
        // as <n>_<name>, and, when flag is not 0, the SMIL presentation (smil, or
        // "multimedia.smil" when empty) that shows them slide by slide.
        public void Save(string dir, int flag, string smil)
        {
            StringBuilder body = new StringBuilder();
            for (int n = 1; n <= slides.Count; n++)
            {
                Slide s = slides[n - 1];
                body.Append("<par dur=\"5000ms\">");
                if (s.Image != "")
                    body.Append("<img src=\"" + CopyPart(dir, n, s.Image) + "\" region=\"Image\"/>");
                if (s.Text != "")
                {
                    File.WriteAllText(Path.Combine(dir, "slide" + n + ".txt"), s.Text, new UTF8Encoding(false));
                    body.Append("<text src=\"slide" + n + ".txt\" region=\"Text\"/>");
                }
                if (s.Sound != "")
                    body.Append("<audio src=\"" + CopyPart(dir, n, s.Sound) + "\"/>");
                body.Append("</par>");
            }
            if (flag != 0)
                File.WriteAllText(Path.Combine(dir, smil == "" ? "multimedia.smil" : smil),
                    "<smil><head><layout><root-layout width=\"176\" height=\"208\"/>" +
                    "<region id=\"Image\" top=\"0\" left=\"0\" width=\"176\" height=\"144\"/>" +
                    "<region id=\"Text\" top=\"144\" left=\"0\" width=\"176\" height=\"64\"/>" +
                    "</layout></head><body>" + body + "</body></smil>");
        }

        static string CopyPart(string dir, int n, string file)
        {
            string name = n + "_" + Path.GetFileName(file);
            File.Copy(file, Path.Combine(dir, name), true);
            return SecurityElement.Escape(name);
        }

        public void Close()
        {
            Dialog.Close(form);
        }

        // The dialog's thread ends with its window; quitting also removes the loaded media.
        public void CloseAndQuit()
        {
            Close();
            DeleteMedia();
        }

        void DeleteMedia()
        {
            if (mediaDir != null && Directory.Exists(mediaDir))
                Directory.Delete(mediaDir, true);
        }
    }

    public class RecorderDialogWrapperClass : IRecorderDialogWrapper
    {
        string soundFile = "";
        volatile bool open;
        Form form;

        // Shows the recorder without blocking; a recording is written to soundFile, which is
        // taken relative to the temporary folder (the add-in passes a bare file name).
        public void Open(string soundFile, int hwnd)
        {
            if (open)
                return;
            this.soundFile = Path.GetFullPath(Path.Combine(Path.GetTempPath(), soundFile));
            open = true;
            form = Dialog.Show(() =>
            {
                Form f = new RecorderForm(this.soundFile);
                f.FormClosed += (s, e) => open = false;
                return f;
            });
        }

        public int IsOpen()
        {
            return open ? 1 : 0;
        }

        // In Windows form (backslashes): the add-in takes the file name after the last '\'.
        public string GetSoundFile()
        {
            return soundFile.Replace('/', '\\');
        }

        public void Close()
        {
            Dialog.Close(form);
        }

        // The dialog's thread ends with its window, so there is nothing more to quit.
        public void CloseAndQuit()
        {
            Close();
        }
    }

    static class Dialog
    {
        // Makes the form on a new UI thread, runs it there and returns once it is shown.
        internal static Form Show(Func<Form> make)
        {
            Form form = null;
            ManualResetEvent shown = new ManualResetEvent(false);
            Thread t = new Thread(() =>
            {
                form = make();
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            shown.WaitOne();
            return form;
        }

        internal static void Close(Form form)
        {
            try
            {
                if (form != null && !form.IsDisposed)
                    form.Invoke((MethodInvoker)form.Close);
            }
            catch (InvalidOperationException)
            {
                // the user closed it meanwhile
            }
        }

        internal static Button AddButton(Form f, string name, string text, int x, int y, EventHandler click)
        {
            Button b = new Button { Name = name, Text = text, Location = new Point(x, y), Width = 75 };
            b.Click += click;
            f.Controls.Add(b);
            return b;
        }

        internal static T Add<T>(Form f, T c, int x, int y, int width) where T : Control
        {
            c.Location = new Point(x, y);
            c.Width = width;
            f.Controls.Add(c);
            return c;
        }
    }

    // The composer: a list of slides, and the text, image file and sound file of the selected one.
    class ComposerForm : Form
    {
        readonly List<Slide> work = new List<Slide>();
        readonly Action<List<Slide>> done;
        readonly ListBox list;
        readonly TextBox slideText, imageFile, soundFile;
        bool showing;

        public ComposerForm(List<Slide> slides, Action<List<Slide>> done)
        {
            this.done = done;
            foreach (Slide s in slides)
                work.Add(new Slide { Text = s.Text, Image = s.Image, Sound = s.Sound });
            if (work.Count == 0)
                work.Add(new Slide());

            Text = "MMS Composer";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(520, 330);

            Dialog.Add(this, new Label { Text = "Slides:" }, 12, 12, 140);
            list = Dialog.Add(this, new ListBox { Name = "Slides", Height = 220 }, 12, 30, 156);
            Dialog.AddButton(this, "AddSlide", "Add", 12, 256, (s, e) => { work.Add(new Slide()); Fill(work.Count - 1); });
            Dialog.AddButton(this, "RemoveSlide", "Remove", 93, 256, (s, e) => Remove());

            Dialog.Add(this, new Label { Text = "Text:" }, 180, 12, 300);
            slideText = Dialog.Add(this, new TextBox { Name = "SlideText", Multiline = true, Height = 120 }, 180, 30, 328);
            Dialog.Add(this, new Label { Text = "Image file:" }, 180, 160, 300);
            imageFile = Dialog.Add(this, new TextBox { Name = "ImageFile" }, 180, 178, 328);
            Dialog.Add(this, new Label { Text = "Sound file:" }, 180, 208, 300);
            soundFile = Dialog.Add(this, new TextBox { Name = "SoundFile" }, 180, 226, 328);

            AcceptButton = Dialog.AddButton(this, "OK", "OK", 271, 295, (s, e) => Finish());
            Dialog.AddButton(this, "Discard", "Discard", 352, 295, (s, e) => { done(new List<Slide>()); Close(); });
            CancelButton = Dialog.AddButton(this, "Cancel", "Cancel", 433, 295, (s, e) => Close());

            list.SelectedIndexChanged += (s, e) => ShowSlide();
            slideText.TextChanged += (s, e) => { if (!showing) work[list.SelectedIndex].Text = slideText.Text; };
            imageFile.TextChanged += (s, e) => { if (!showing) work[list.SelectedIndex].Image = imageFile.Text.Trim(); };
            soundFile.TextChanged += (s, e) => { if (!showing) work[list.SelectedIndex].Sound = soundFile.Text.Trim(); };
            Fill(0);
        }

        void Fill(int selected)
        {
            list.Items.Clear();
            for (int i = 1; i <= work.Count; i++)
                list.Items.Add("Slide " + i);
            list.SelectedIndex = Math.Min(selected, work.Count - 1);
            ShowSlide();
        }

        void ShowSlide()
        {
            Slide s = list.SelectedIndex < 0 ? new Slide() : work[list.SelectedIndex];
            showing = true;
            slideText.Text = s.Text;
            imageFile.Text = s.Image;
            soundFile.Text = s.Sound;
            showing = false;
            slideText.Enabled = imageFile.Enabled = soundFile.Enabled = list.SelectedIndex >= 0;
        }

        void Remove()
        {
            if (list.SelectedIndex < 0)
                return;
            int i = list.SelectedIndex;
            work.RemoveAt(i);
            Fill(i);
        }

        // Keeps the slides that have something on them, once every named file exists.
        void Finish()
        {
            foreach (Slide s in work)
                foreach (string file in new string[] { s.Image, s.Sound })
                    if (file != "" && !File.Exists(file))
                    {
                        MessageBox.Show(this, "File not found: " + file, Text);
                        return;
                    }
            done(work.FindAll(s => s.Text != "" || s.Image != "" || s.Sound != ""));
            Close();
        }
    }

    // The recorder: Record starts, Stop writes the recording; OK keeps it, Cancel deletes it.
    class RecorderForm : Form
    {
        readonly string file;
        readonly Label status;
        readonly Button record, stop;
        DateTime started;
        bool recorded;

        public RecorderForm(string file)
        {
            this.file = file;
            Text = "Voice Recorder";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(342, 80);

            status = Dialog.Add(this, new Label { Name = "Status", Text = "Press Record to start recording." }, 12, 14, 318);
            record = Dialog.AddButton(this, "Record", "Record", 12, 44, (s, e) => Record());
            stop = Dialog.AddButton(this, "Stop", "Stop", 93, 44, (s, e) => Stop());
            stop.Enabled = false;
            AcceptButton = Dialog.AddButton(this, "OK", "OK", 174, 44, (s, e) => { Stop(); Close(); });
            CancelButton = Dialog.AddButton(this, "Cancel", "Cancel", 255, 44, (s, e) =>
            {
                if (recorded)
                    File.Delete(file);
                Close();
            });
        }

        void Record()
        {
            started = DateTime.Now;
            record.Enabled = false;
            stop.Enabled = true;
            status.Text = "Recording...";
        }

        // Writes the stand-in recording: 8 kHz 8-bit mono PCM, a 440 Hz tone lasting as long as
        // the recording did (1 to 60 seconds).
        void Stop()
        {
            if (!stop.Enabled)
                return;
            double seconds = Math.Max(1, Math.Min(60, (DateTime.Now - started).TotalSeconds));
            const int rate = 8000;
            int n = (int)(rate * seconds);
            using (BinaryWriter w = new BinaryWriter(File.Create(file)))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                w.Write(36 + n);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16);
                w.Write((short)1); // PCM
                w.Write((short)1); // mono
                w.Write(rate);
                w.Write(rate);     // bytes per second
                w.Write((short)1); // block align
                w.Write((short)8); // bits per sample
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(n);
                for (int i = 0; i < n; i++)
                    w.Write((byte)(128 + 40 * Math.Sin(2 * Math.PI * 440 * i / rate)));
            }
            recorded = true;
            record.Enabled = true;
            stop.Enabled = false;
            status.Text = string.Format("Recorded {0:0} s. OK attaches it, Record records again.", seconds);
        }
    }
}
