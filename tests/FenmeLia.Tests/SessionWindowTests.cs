using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace FenmeLia.Tests
{
    public class SessionWindowTests
    {
        /// <summary>
        /// Invoking Control's protected handler dispatches to the view's override, so the view
        /// reacts as to real input without the local pointer being moved by the test.
        /// </summary>
        private static void Raise(Control target, string handler, EventArgs e)
        {
            typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, new object[] { e });
        }

        [Fact]
        public void SessionTabShowsTheRemoteScreenDrivesItsPointerAndMarksADisconnect()
        {
            Rectangle screen = TestEnv.OnUi(delegate { return Screen.PrimaryScreen.Bounds; });
            using (HostServer host = HostServerTests.StartHost("acesso1", TestEnv.NewTempDir()))
            {
                RemoteClient client = HostServerTests.Connect(host, "acesso1", "SCREEN");
                RemoteSessionForm form = TestEnv.OnUi(delegate
                {
                    RemoteSessionForm f = RemoteSessionForm.OpenSessionTab(null, client, TestEnv.NewTempDir(), "Teste", "Tec", new AppConfig());
                    // The right half of the screen, so the pointer the host moves stays off the picture.
                    f.WindowState = FormWindowState.Normal;
                    f.Bounds = new Rectangle(screen.Width / 2, 0, screen.Width / 2, screen.Height);
                    return f;
                });
                try
                {
                    RemoteScreenView view = TestEnv.OnUi(delegate { return TestEnv.Find<RemoteScreenView>(form, delegate (RemoteScreenView v) { return true; }); });
                    // Host and test share one machine, so the first full frame has the size of the
                    // local primary screen.
                    Assert.True(TestEnv.WaitUntil(delegate { return TestEnv.OnUi(delegate { return view.Image != null && view.Image.Size == screen.Size; }); }));

                    TestEnv.OnUi(delegate
                    {
                        // A quarter of the drawn picture maps to a quarter of the host screen: on
                        // 1920x1080 the expected point is (480, 270), left of this window.
                        Rectangle r = (Rectangle)typeof(RemoteScreenView).GetMethod("GetImageRectangle", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(view, null);
                        MouseEventArgs click = new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 4, r.Y + r.Height / 4, 0);
                        // Move comes before down and up, in the order a real click arrives.
                        Raise(view, "OnMouseMove", click);
                        Raise(view, "OnMouseDown", click);
                        Raise(view, "OnMouseUp", click);
                    });
                    Point expected = new Point(screen.Width / 4, screen.Height / 4);
                    Assert.True(TestEnv.WaitUntil(delegate
                    {
                        Point p = TestEnv.OnUi(delegate { return Cursor.Position; });
                        // Three pixels of slack absorb rounding when picture coordinates are
                        // scaled back to the screen.
                        return Math.Abs(p.X - expected.X) <= 3 && Math.Abs(p.Y - expected.Y) <= 3;
                    }), "pointer at " + Cursor.Position);

                    TabControl tabs = TestEnv.OnUi(delegate { return TestEnv.Find<TabControl>(form, delegate (TabControl t) { return true; }); });
                    // Only a change of the tab title is asserted, not its new wording.
                    string before = TestEnv.OnUi(delegate { return tabs.TabPages[0].Text; });
                    host.DisconnectAllClients();
                    Assert.True(TestEnv.WaitUntil(delegate { return TestEnv.OnUi(delegate { return tabs.TabPages[0].Text; }) != before; }));
                }
                finally
                {
                    // Closed even when an assertion fails, so the window does not stay on the
                    // shared UI thread for later tests.
                    TestEnv.OnUi(delegate { form.Close(); });
                }
            }
        }
    }
}
