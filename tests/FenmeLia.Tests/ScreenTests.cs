using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace FenmeLia.Tests
{
    public class ScreenTests
    {
        private static Size JpegSize(byte[] jpeg, int offset)
        {
            // The offset skips any header before the JPEG data. Deltas use 12.
            using (Image img = Image.FromStream(new MemoryStream(jpeg, offset, jpeg.Length - offset)))
                return img.Size;
        }

        [Fact]
        public void StreamsTheScreenAsFramesThenDeltasOfWhatChanged()
        {
            Rectangle screen = TestEnv.OnUi(delegate { return Screen.PrimaryScreen.Bounds; });
            using (HostServer host = HostServerTests.StartHost("acesso1", TestEnv.NewTempDir()))
            using (RemoteClient client = HostServerTests.Connect(host, "acesso1", "SCREEN"))
            {
                List<byte[]> frames = new List<byte[]>();
                List<byte[]> deltas = new List<byte[]>();
                client.OnFrameReceived += delegate (byte[] f) { lock (frames) frames.Add(f); };
                client.OnFrameDeltaReceived += delegate (byte[] d) { lock (deltas) deltas.Add(d); };
                Assert.True(TestEnv.WaitUntil(delegate { lock (frames) return frames.Count > 0; }));
                // The first frame covers the whole primary screen.
                lock (frames) Assert.Equal(screen.Size, JpegSize(frames[0], 0));

                client.SendQuality(60, 30, 50);
                Size half = new Size(screen.Width / 2, screen.Height / 2);
                // After this quality request frames come at half size, with integer halving, e.g.
                // 1920x1080 gives 960x540.
                Assert.True(TestEnv.WaitUntil(delegate { lock (frames) return frames.Count > 1 && JpegSize(frames[frames.Count - 1], 0) == half; }));

                Form marker = TestEnv.OnUi(delegate
                {
                    // A borderless magenta window at (100,100), 200x150, changes the screen so
                    // that the host sends a delta.
                    Form f = new Form { FormBorderStyle = FormBorderStyle.None, BackColor = Color.Magenta, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(100, 100, 200, 150) };
                    f.Show();
                    return f;
                });
                try
                {
                    // Clearing first means the delta counted is one that came after the marker
                    // appeared.
                    lock (deltas) deltas.Clear();
                    Assert.True(TestEnv.WaitUntil(delegate { lock (deltas) return deltas.Count > 0; }));
                    int fullW, fullH, x, y, w, h;
                    lock (deltas) Assert.True(Protocol.ParseFrameDeltaHeader(deltas[0], out fullW, out fullH, out x, out y, out w, out h));
                    Assert.Equal(half, new Size(fullW, fullH));
                    // The changed rectangle must lie inside the full frame, and the JPEG after the
                    // 12-byte header must be exactly its size.
                    Assert.True(x + w <= fullW && y + h <= fullH);
                    lock (deltas) Assert.Equal(new Size(w, h), JpegSize(deltas[0], 12));
                }
                finally
                {
                    TestEnv.OnUi(delegate { marker.Close(); });
                }
            }
        }

        [Fact]
        public void MouseMovesTheHostPointerAndAudioArrivesInFrames()
        {
            Rectangle screen = TestEnv.OnUi(delegate { return Screen.PrimaryScreen.Bounds; });
            using (HostServer host = HostServerTests.StartHost("acesso1", TestEnv.NewTempDir()))
            using (RemoteClient client = HostServerTests.Connect(host, "acesso1", "SCREEN"))
            {
                // 16384 and 49152 are expected to land a quarter and three quarters across, e.g.
                // 1920x1080 gives (479, 809). One pixel of slack absorbs rounding.
                Point target = new Point((screen.Width - 1) / 4, (screen.Height - 1) * 3 / 4);
                client.SendMouse(Protocol.MouseMove, 16384, 49152, 0);
                Assert.True(TestEnv.WaitUntil(delegate
                {
                    Point p = TestEnv.OnUi(delegate { return Cursor.Position; });
                    return Math.Abs(p.X - target.X) <= 1 && Math.Abs(p.Y - target.Y) <= 1;
                }), "pointer at " + Cursor.Position);

                List<byte> shapes = new List<byte>();
                client.OnCursorShapeReceived += delegate (byte shape) { lock (shapes) shapes.Add(shape); };
                Form controls = TestEnv.OnUi(delegate
                {
                    Form f = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = screen };
                    // The text box sits around the quarter-height point and the button around the
                    // target, so each move below puts the pointer over one of them.
                    f.Controls.Add(new TextBox { Multiline = true, Bounds = new Rectangle(target.X - 50, screen.Height / 4 - 30, 100, 60) });
                    f.Controls.Add(new Button { Cursor = Cursors.Hand, Bounds = new Rectangle(target.X - 50, target.Y - 30, 100, 60) });
                    f.Show();
                    return f;
                });
                try
                {
                    client.SendMouse(Protocol.MouseMove, 16384, 16384, 0);
                    // Shape 1 is the I-beam shown over the text box.
                    Assert.True(TestEnv.WaitUntil(delegate { lock (shapes) return shapes.Contains(1); }), "no I-beam over the text box");
                    client.SendMouse(Protocol.MouseMove, 16384, 49152, 0);
                    // Only the latest shape counts, because shapes seen before this move are still
                    // in the list. Shape 2 is the hand cursor.
                    Assert.True(TestEnv.WaitUntil(delegate { lock (shapes) return shapes[shapes.Count - 1] == 2; }), "no hand over the button");
                }
                finally
                {
                    TestEnv.OnUi(delegate { controls.Close(); });
                }

                List<int> audio = new List<int>();
                client.OnAudioFrameReceived += delegate (byte[] pcm) { lock (audio) audio.Add(pcm.Length); };
                client.SendAudioControl(true);
                Assert.True(TestEnv.WaitUntil(delegate { lock (audio) return audio.Count >= 3; }), "audio frames: " + audio.Count);
                // Every audio frame must be exactly 3200 bytes of PCM.
                lock (audio) Assert.All(audio, delegate (int n) { Assert.Equal(3200, n); });
                client.SendAudioControl(false);
            }
        }
    }
}
