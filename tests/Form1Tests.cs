namespace AlvaVan.poke_Editor.Tests {

    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows.Forms;
    using Xunit;

    /// <summary>
    /// Drives the real Form1 as a user does: presses its buttons and answers the file dialogs
    /// and message boxes, which under Mono are forms of their own. All tests sit in this one
    /// class, so xunit runs them one at a time.
    /// </summary>
    public class Form1Tests : IDisposable {
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly Form1 form = new Form1();
        // The 708-byte layout: a 164-byte header, 32 rows of 16 pixel bytes, 16 palette words.
        readonly byte[] header = Enumerable.Range(0, 164).Select(i => (byte)(i * 13 + 1)).ToArray();
        readonly byte[] pixels = Enumerable.Range(0, 512).Select(i => (byte)(i * 37)).ToArray();
        readonly ushort[] palette = Enumerable.Range(0, 16).Select(k => Word(k)).ToArray();

        public Form1Tests() {
            Directory.CreateDirectory(dir);
            // Bit 15 is not part of a colour.
            palette[15] |= 0x8000;
            form.Show();
        }

        public void Dispose() {
            if (!form.IsDisposed) {
                form.Close();
            }
            Directory.Delete(dir, true);
        }

        // Palette word k: red k, green 31 - k, blue 2 * k.
        static ushort Word(int k) {
            return (ushort)(k | (31 - k) << 5 | (2 * k) << 10);
        }

        static Color Decoded(ushort word) {
            return Color.FromArgb((word & 0x1F) * 8, (word >> 5 & 0x1F) * 8, (word >> 10 & 0x1F) * 8);
        }

        static IEnumerable<Control> Descendants(Control parent) {
            foreach (Control c in parent.Controls) {
                yield return c;
                foreach (Control d in Descendants(c)) {
                    yield return d;
                }
            }
        }

        string WriteBtx(byte[] data) {
            string path = Path.Combine(dir, "in.btx");
            File.WriteAllBytes(path, data);
            return path;
        }

        string WriteValidBtx() {
            return WriteBtx(header.Concat(pixels).Concat(palette.SelectMany(BitConverter.GetBytes)).ToArray());
        }

        // Presses the named button and answers, in turn, each form it opens: finds it by its
        // title, types the path into its file name box, if it has one, and clicks the named
        // button. A form that does not come fails the test; one still open after 10 s is closed,
        // so no test hangs.
        void Press(string name, params (string title, string path, string button)[] answers) {
            int answered = 0;
            DateTime deadline = DateTime.Now.AddSeconds(10);
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 }) {
                timer.Tick += delegate {
                    Form dialog = answered < answers.Length ? Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == answers[answered].title) : null;
                    if (dialog != null) {
                        var answer = answers[answered++];
                        foreach (ComboBox box in Descendants(dialog).OfType<ComboBox>().Where(b => b.DropDownStyle == ComboBoxStyle.DropDown)) {
                            box.Text = answer.path;
                        }
                        // The click runs after this tick, so a form that it opens finds the timer free.
                        form.BeginInvoke((Action)Descendants(dialog).OfType<Button>().First(b => b.Text == answer.button).PerformClick);
                    } else if (DateTime.Now > deadline) {
                        timer.Stop();
                        foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) {
                            open.Close();
                        }
                    }
                };
                timer.Start();
                ((Button)form.Controls[name]).PerformClick();
            }
            Assert.True(answered == answers.Length, "\"" + answers[Math.Min(answered, answers.Length - 1)].title + "\" was not answered");
        }

        // Lets the pending window events run, then reads the 32 x 32 pixels that the form shows
        // below its buttons.
        Bitmap Shown() {
            for (int i = 0; i < 20; i++) {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            Bitmap shot = new Bitmap(32, 32);
            using (Graphics g = Graphics.FromImage(shot)) {
                g.CopyFromScreen(form.PointToScreen(new Point(12, 152)), Point.Empty, shot.Size);
            }
            return shot;
        }

        static void AssertSame(Func<int, int, Color> expected, Bitmap actual, string what) {
            for (int y = 0; y < 32; y++) {
                for (int x = 0; x < 32; x++) {
                    Assert.True(expected(x, y).ToArgb() == actual.GetPixel(x, y).ToArgb(), what + " differs at (" + x + ", " + y + ")");
                }
            }
        }

        [Fact]
        public void OpenBtxDrawsAndSavePngWritesThePaletteColourOfEachNibble() {
            Press("Open_btx", ("Open BTX File", WriteValidBtx(), "Open"));
            // The low nibble is the left pixel of each byte.
            Func<int, int, Color> expected = (x, y) => {
                byte b = pixels[y * 16 + x / 2];
                return Decoded(palette[x % 2 == 0 ? b & 15 : b >> 4]);
            };
            AssertSame(expected, Shown(), "the image on screen");

            string png = Path.Combine(dir, "out.png");
            Press("Save_png", ("Save PNG Image as...", png, "Save"));
            using (Bitmap saved = new Bitmap(png)) {
                Assert.Equal(new Size(32, 32), saved.Size);
                AssertSame(expected, saved, "the saved PNG");
            }
        }

        [Fact]
        public void OpenPngThenSaveBtxKeepsTheHeaderAndRebuildsThePalette() {
            string opened = WriteValidBtx();
            Press("Open_btx", ("Open BTX File", opened, "Open"));
            // Seventeen colours whose channels carry low bits that packing drops: colour k packs
            // to Word(k). The first row shows colours 0 to 16 in order, so the seventeenth finds
            // no free slot.
            Func<int, int, int> colourAt = (x, y) => y == 0 && x <= 16 ? x : (x + y) % 16;
            Func<int, Color> colour = k => Color.FromArgb(8 * k + 3, 255 - 8 * k, 16 * (k % 16) + 5);
            string png = Path.Combine(dir, "in.png");
            using (Bitmap image = new Bitmap(32, 32)) {
                for (int y = 0; y < 32; y++) {
                    for (int x = 0; x < 32; x++) {
                        image.SetPixel(x, y, colour(colourAt(x, y)));
                    }
                }
                image.Save(png);
            }
            Press("Open_png", ("Open PNG Image File", png, "Open"));
            Assert.True(form.ClientSize.Height >= 152 + 32, "the window cuts off the imported image");
            AssertSame((x, y) => colour(colourAt(x, y)), Shown(), "the imported image on screen");

            string btx = Path.Combine(dir, "out.btx");
            Press("Save_btx", ("Save BTX File as...", btx, "Save"));
            byte[] saved = File.ReadAllBytes(btx);
            Assert.Equal(708, saved.Length);
            Assert.Equal(header, saved.Take(164));
            Func<int, int, int> index = (x, y) => colourAt(x, y) == 16 ? 0 : colourAt(x, y);
            for (int i = 0; i < 512; i++) {
                int x = i % 16 * 2, y = i / 16;
                Assert.Equal(index(x, y) | index(x + 1, y) << 4, saved[164 + i]);
            }
            for (int k = 0; k < 16; k++) {
                Assert.Equal(Word(k), BitConverter.ToUInt16(saved, 676 + 2 * k));
            }

            // Saved over the file it was opened from, the BTX keeps that file's header.
            Press("Save_btx", ("Save BTX File as...", opened, "Save"), ("Save", null, "OK"));
            Assert.Equal(saved, File.ReadAllBytes(opened));
        }

        [Fact]
        public void OpenBtxOfAnUnknownSizeShowsAnErrorAndCloses() {
            Press("Open_btx", ("Open BTX File", WriteBtx(new byte[700]), "Open"), ("Error", null, "OK"));
            Assert.True(form.IsDisposed, "the form is still open");
        }
    }
}
