using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

namespace FenmeLia.Tests
{
    public class WindowTests
    {
        [Fact]
        public void HostChatSendsTheTypedMessageToTheTechnicianOnlyDuringASession()
        {
            using (HostServer host = HostServerTests.StartHost("acesso1", TestEnv.NewTempDir()))
            using (RemoteClient client = HostServerTests.Connect(host, "acesso1", "SCREEN"))
            {
                string received = null;
                client.OnChatMessageReceived += delegate (string sender, string text) { received = sender + ": " + text; };
                // The session is marked active first, as sending is tested only during a session.
                HostChatForm chat = TestEnv.OnUi(delegate { HostChatForm f = new HostChatForm(host); f.Show(); f.SetSessionState(true, "Tec"); return f; });
                Button send = TestEnv.OnUi(delegate { return TestEnv.Find<Button>(chat, delegate (Button b) { return b.Text == "Enviar"; }); });
                TestEnv.OnUi(delegate
                {
                    TestEnv.Field<TextBox>(chat, "_txtMessage").Text = "Olá, técnico";
                    send.PerformClick();
                });
                // The chat handler runs off the test thread, so the result is polled.
                Assert.True(TestEnv.WaitUntil(delegate { return received != null; }));
                // The sender is the local user name, as host and technician run on one machine.
                Assert.Equal(Environment.UserName + ": Olá, técnico", received);

                TestEnv.OnUi(delegate { chat.NotifyTechnicianDisconnected("Tec", 0, ""); });
                Assert.False(TestEnv.OnUi(delegate { return send.Enabled; }));
                TestEnv.OnUi(delegate { chat.Close(); });
                // Close alone leaves the chat form undisposed; AllowDispose is needed before it
                // really closes.
                Assert.False(TestEnv.OnUi(delegate { return chat.IsDisposed; }));
                TestEnv.OnUi(delegate { chat.AllowDispose(); chat.Close(); });
            }
        }

        [Fact]
        public void ClientEditDialogNeedsANameAndEditsTheGivenClient()
        {
            // An empty name is the only invalid field, so the first save must be refused.
            SavedClient client = new SavedClient { Name = "", AddressOrId = "123456789", Password = "x", Group = "Clientes" };
            ClientEditDialog dialog = TestEnv.OnUi(delegate { ClientEditDialog d = new ClientEditDialog(client, true); d.Show(); return d; });
            Button save = TestEnv.OnUi(delegate { return (Button)dialog.AcceptButton; });

            // Exactly one message box appears and the dialog stays open with no result.
            Assert.Equal(1, TestEnv.ClickAnswering(save, DialogResult.OK));
            Assert.Equal(DialogResult.None, TestEnv.OnUi(delegate { return dialog.DialogResult; }));

            TestEnv.OnUi(delegate { TestEnv.Field<TextBox>(dialog, "_txtName").Text = "Padaria"; });
            // With a name set, saving opens no box and closes with OK.
            Assert.Equal(0, TestEnv.ClickAnswering(save, DialogResult.OK));
            Assert.Equal(DialogResult.OK, TestEnv.OnUi(delegate { return dialog.DialogResult; }));
            // The dialog edits the given object in place rather than returning a new one.
            Assert.Same(client, dialog.ResultClient);
            Assert.Equal("Padaria", client.Name);
            TestEnv.OnUi(delegate { dialog.Close(); });
        }
        [Fact]
        public void FileTransferWindowListsTheSharedFolderAndDownloadsIntoTheLocalOne()
        {
            string shared = TestEnv.NewTempDir();
            string local = TestEnv.NewTempDir();
            System.IO.File.WriteAllText(System.IO.Path.Combine(shared, "nota.txt"), "do cliente");
            using (HostServer host = HostServerTests.StartHost("acesso1", shared))
            {
                RemoteClient client = HostServerTests.Connect(host, "acesso1", "FILES");
                FileTransferForm form = TestEnv.OnUi(delegate { FileTransferForm f = new FileTransferForm(client, true, local, "Cliente"); f.Show(); return f; });
                ListView list = TestEnv.Field<ListView>(form, "_lvRemoteFiles");
                // The shared folder holds only the one file written above.
                Assert.True(TestEnv.WaitUntil(delegate { return TestEnv.OnUi(delegate { return list.Items.Count == 1; }); }));
                TestEnv.OnUi(delegate
                {
                    list.Items[0].Selected = true;
                    TestEnv.Field<Button>(form, "_btnDownload").PerformClick();
                });
                string saved = System.IO.Path.Combine(local, "nota.txt");
                // The content is checked too, so a file that exists but is only partly written
                // does not pass.
                Assert.True(TestEnv.WaitUntil(delegate { return System.IO.File.Exists(saved) && System.IO.File.ReadAllText(saved) == "do cliente"; }));
                TestEnv.OnUi(delegate { form.Close(); });
                // Closing the window must also end the session on the host.
                Assert.True(TestEnv.WaitUntil(delegate { return host.ActiveSessionCount == 0; }));
            }
        }
    }
}
