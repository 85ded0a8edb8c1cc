using System;
using System.Windows.Forms;
using Xunit;

namespace FenmeLia.Tests
{
    public class ManagementWindowTests
    {
        [Fact]
        public void DirectoryShowsStatusesConnectsAndDeletes()
        {
            // Each test gets a new settings folder, so stores created here start empty and never
            // see clients saved by other tests.
            TestEnv.UseNewSettingsFolder();
            ClientStore store = new ClientStore();
            store.AddOrUpdateClient(new SavedClient { Name = "Loja", AddressOrId = "123456789", Password = "a", Group = "Clientes" });
            store.AddOrUpdateClient(new SavedClient { Name = "Escritório", AddressOrId = "10.0.0.9", Password = "b", Group = "Clientes" });
            int changed = 0;
            string connected = null;
            ClientsDirectoryDialog dialog = TestEnv.OnUi(delegate
            {
                // The status callback gives Loja "Online • v2.6.6" and every other client "IP
                // Direto". The check below reads that text back from the fourth column.
                ClientsDirectoryDialog d = new ClientsDirectoryDialog(store, "", delegate (SavedClient c) { return c.Name == "Loja" ? "Online • v2.6.6" : "IP Direto"; },
                    delegate (SavedClient c, string mode) { connected = c.Name + "/" + mode; }, delegate { changed++; });
                d.Show();
                return d;
            });
            ListView list = TestEnv.Field<ListView>(dialog, "_lvClients");
            // Buttons are found by exact caption on the UI thread, so a caption change, even to
            // the arrow, breaks these lookups.
            Func<string, Button> button = delegate (string text) { return TestEnv.OnUi(delegate { return TestEnv.Find<Button>(dialog, delegate (Button b) { return b.Text == text; }); }); };
            Action<string> select = delegate (string name)
            {
                TestEnv.OnUi(delegate { foreach (ListViewItem i in list.Items) i.Selected = i.Text == name; });
            };

            string status = TestEnv.OnUi(delegate
            {
                foreach (ListViewItem i in list.Items) if (i.Text == "Loja") return i.SubItems[3].Text;
                return null;
            });
            Assert.Equal("Online • v2.6.6", status);

            select("Escritório");
            TestEnv.OnUi(delegate { button("▶ Acessar").PerformClick(); });
            // "Acessar" passes the mode "SCREEN" along with the selected client to the connect
            // callback.
            Assert.Equal("Escritório/SCREEN", connected);

            select("Loja");
            // Deleting asks for confirmation. Answering Yes must remove the client from the store,
            // fire the change callback exactly once and leave one row in the list.
            Assert.Equal(1, TestEnv.ClickAnswering(button("Excluir"), DialogResult.Yes));
            Assert.Null(store.FindByTarget("123456789"));
            Assert.Equal(1, changed);
            Assert.Equal(1, TestEnv.OnUi(delegate { return list.Items.Count; }));
            TestEnv.OnUi(delegate { dialog.Close(); });
        }

        [Fact]
        public void SettingsSaveHandsTheNewRelayToTheHost()
        {
            TestEnv.UseNewSettingsFolder();
            ClientStore store = new ClientStore();
            int port = TestEnv.FreeTcpPort();
            using (RelayServer relay = new RelayServer(port))
            using (HostServer host = HostServerTests.StartHost("acesso1", TestEnv.NewTempDir()))
            {
                SettingsDialog dialog = TestEnv.OnUi(delegate { SettingsDialog d = new SettingsDialog(store, host, "[10:00:00] log"); d.Show(); return d; });
                TestEnv.OnUi(delegate
                {
                    TestEnv.Field<TextBox>(dialog, "_txtRelay").Text = "127.0.0.1:" + port;
                    ((Button)dialog.AcceptButton).PerformClick();
                });
                Assert.Equal(DialogResult.OK, TestEnv.OnUi(delegate { return dialog.DialogResult; }));
                // A new ClientStore reads the config from disk, so this proves Save wrote the
                // relay address to disk and did not just change it in memory.
                Assert.Equal("127.0.0.1:" + port, new ClientStore().Config.RelayServerAddress);
                // The relay only gets a host if the dialog passed the new address to the running
                // host. Saving it alone is not enough.
                Assert.True(TestEnv.WaitUntil(delegate { return relay.RegisteredHostCount == 1; }));
                TestEnv.OnUi(delegate { dialog.Close(); });
            }
        }

        [Fact]
        public void CloudAccountCreatedOnOnePcBringsItsClientsToAnother()
        {
            int port = TestEnv.FreeTcpPort();
            using (RelayServer relay = new RelayServer(port))
            {
                TestEnv.UseNewSettingsFolder();
                ClientStore first = new ClientStore();
                first.Config.RelayServerAddress = "127.0.0.1:" + port;
                first.AddOrUpdateClient(new SavedClient { Name = "Loja", AddressOrId = "123456789", Password = "a" });
                Act(first, "Criar Nova Conta");
                // Creating the account runs in the background, so the test waits until the account
                // key shows up in the config.
                Assert.True(TestEnv.WaitUntil(delegate { return !string.IsNullOrEmpty(first.Config.CloudAccountKey); }));

                // Switching folders makes the second store act like another PC with no clients.
                // The clients can only come from the account on the relay.
                TestEnv.UseNewSettingsFolder();
                ClientStore second = new ClientStore();
                second.Config.RelayServerAddress = "127.0.0.1:" + port;
                Act(second, "Entrar na Conta");
                Assert.True(TestEnv.WaitUntil(delegate { return second.FindByTarget("123456789") != null; }));
                Assert.Equal("ana@exemplo.com", second.Config.CloudAccountUser);
            }
        }

        private static void Act(ClientStore store, string buttonText)
        {
            TestEnv.OnUi(delegate
            {
                CloudAccountDialog d = new CloudAccountDialog(store);
                d.Show();
                TestEnv.Field<TextBox>(d, "_txtEmail").Text = "ana@exemplo.com";
                TestEnv.Field<TextBox>(d, "_txtPassword").Text = "senha123";
                TestEnv.Find<Button>(d, delegate (Button b) { return b.Text == buttonText; }).PerformClick();
            });
        }
    }
}
