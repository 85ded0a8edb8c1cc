using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace FenmeLia
{
    /// <summary>
    /// Non-modal directory of saved clients plus the computers found on the LAN and on the
    /// logged cloud account. Every store change calls the owner's changed callback.
    /// </summary>
    public sealed class ClientsDirectoryDialog : Form
    {
        private readonly ClientStore _store;
        private readonly string _localDeviceId;
        private readonly Func<SavedClient, string> _statusProvider;
        private readonly Action<SavedClient, string> _connect;
        private readonly Action _changed;

        private TextBox _txtSearch;
        private ListView _lvClients;
        private ListView _lvFound;
        private Label _lblCount;
        private Label _lblFoundStatus;
        private GradientButton _btnScan;
        private bool _scanning;

        /// <summary>
        /// statusProvider supplies the Status text for each client. connect receives the client and
        /// "SCREEN" or "FILES".
        /// </summary>
        public ClientsDirectoryDialog(ClientStore store, string localDeviceId, Func<SavedClient, string> statusProvider,
            Action<SavedClient, string> connect, Action changed)
        {
            _store = store;
            _localDeviceId = localDeviceId ?? "";
            _statusProvider = statusProvider;
            _connect = connect;
            _changed = changed;

            InitializeUi();
            RefreshDirectory();
        }

        private void InitializeUi()
        {
            Text = "★ Clientes Cadastrados";
            Size = new Size(900, 640);
            MinimumSize = new Size(760, 520);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = UiTheme.BgDeep;
            ForeColor = UiTheme.TextPrimary;
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            ShowInTaskbar = true;

            GradientHeaderPanel header = new GradientHeaderPanel();
            header.Dock = DockStyle.Top;
            header.Height = 58;

            Label lblTitle = new Label();
            lblTitle.Text = "★ Clientes Cadastrados";
            lblTitle.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            lblTitle.ForeColor = UiTheme.TextCyan;
            lblTitle.BackColor = Color.Transparent;
            lblTitle.Location = new Point(18, 14);
            lblTitle.AutoSize = true;

            Label lblSearch = new Label();
            lblSearch.Text = "Buscar:";
            lblSearch.ForeColor = UiTheme.TextSecondary;
            lblSearch.BackColor = Color.Transparent;
            lblSearch.AutoSize = true;
            lblSearch.Anchor = AnchorStyles.Top | AnchorStyles.Right;

            _txtSearch = new TextBox();
            _txtSearch.Width = 260;
            _txtSearch.BackColor = UiTheme.BgInput;
            _txtSearch.ForeColor = Color.White;
            _txtSearch.BorderStyle = BorderStyle.FixedSingle;
            _txtSearch.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Each keystroke reloads the list from the store.
            _txtSearch.TextChanged += delegate { RefreshDirectory(); };

            header.Controls.Add(lblTitle);
            header.Controls.Add(lblSearch);
            header.Controls.Add(_txtSearch);
            // Right-aligned search box, placed from the header's width.
            header.Resize += delegate
            {
                // The box has an 18 px right margin, and the label sits 6 px to its left.
                _txtSearch.Location = new Point(header.ClientSize.Width - _txtSearch.Width - 18, 17);
                lblSearch.Location = new Point(_txtSearch.Left - lblSearch.Width - 6, 20);
            };

            // Toolbar of the saved list.
            FlowLayoutPanel toolbar = new FlowLayoutPanel();
            toolbar.Dock = DockStyle.Fill;
            toolbar.WrapContents = false;
            toolbar.BackColor = UiTheme.BgDeep;
            toolbar.Padding = new Padding(0, 8, 0, 0);

            GradientButton btnAccess = new GradientButton("▶ Acessar", UiTheme.BlueStart, UiTheme.BlueEnd, 110, 34);
            btnAccess.Click += delegate { ConnectSelected("SCREEN"); };
            GradientButton btnFiles = new GradientButton("Arquivos", UiTheme.TealStart, UiTheme.TealEnd, 100, 34);
            btnFiles.Click += delegate { ConnectSelected("FILES"); };
            GradientButton btnNew = new GradientButton("+ Novo", UiTheme.PurpleStart, UiTheme.PurpleEnd, 90, 34);
            btnNew.Click += new EventHandler(OnNewClick);
            GradientButton btnEdit = new GradientButton("Editar", UiTheme.SlateStart, UiTheme.SlateEnd, 90, 34);
            btnEdit.Click += new EventHandler(OnEditClick);
            GradientButton btnDelete = new GradientButton("Excluir", UiTheme.RoseStart, UiTheme.RoseEnd, 90, 34);
            btnDelete.Click += new EventHandler(OnDeleteClick);

            _lblCount = new Label();
            _lblCount.AutoSize = true;
            _lblCount.ForeColor = UiTheme.TextSecondary;
            _lblCount.Margin = new Padding(14, 9, 0, 0);

            toolbar.Controls.Add(btnAccess);
            toolbar.Controls.Add(btnFiles);
            toolbar.Controls.Add(btnNew);
            toolbar.Controls.Add(btnEdit);
            toolbar.Controls.Add(btnDelete);
            toolbar.Controls.Add(_lblCount);
            // Only buttons get the 8 px gap; the count label keeps its own margin.
            foreach (Control c in toolbar.Controls)
            {
                if (c is Button) c.Margin = new Padding(0, 0, 8, 0);
            }

            // Status must stay the fourth column, because the row builder and
            // UpdateOnlineStatusesInPlace use index 3.
            _lvClients = CreateListView();
            _lvClients.Columns.Add("Nome", 220);
            _lvClients.Columns.Add("ID / IP", 150);
            _lvClients.Columns.Add("Grupo", 130);
            _lvClients.Columns.Add("Status", 150);
            _lvClients.Columns.Add("Último Acesso", 130);
            _lvClients.DoubleClick += delegate { ConnectSelected("SCREEN"); };
            _lvClients.KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    // Marked as handled so that Enter only connects.
                    e.Handled = true;
                    ConnectSelected("SCREEN");
                }
            };

            // Bar of the found computers.
            FlowLayoutPanel foundBar = new FlowLayoutPanel();
            foundBar.Dock = DockStyle.Fill;
            foundBar.WrapContents = false;
            foundBar.BackColor = UiTheme.BgDeep;
            foundBar.Padding = new Padding(0, 8, 0, 0);

            Label lblFound = new Label();
            lblFound.Text = "Computadores encontrados";
            lblFound.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            lblFound.ForeColor = UiTheme.TextCyan;
            lblFound.AutoSize = true;
            lblFound.Margin = new Padding(0, 7, 12, 0);

            _btnScan = new GradientButton("Buscar Computadores", UiTheme.BlueStart, UiTheme.BlueEnd, 170, 34);
            _btnScan.Margin = new Padding(0, 0, 8, 0);
            _btnScan.Click += delegate { StartScan(); };

            GradientButton btnSaveFound = new GradientButton("+ Salvar", UiTheme.PurpleStart, UiTheme.PurpleEnd, 90, 34);
            btnSaveFound.Margin = new Padding(0, 0, 8, 0);
            btnSaveFound.Click += delegate { SaveSelectedFound(); };

            _lblFoundStatus = new Label();
            _lblFoundStatus.AutoSize = false;
            _lblFoundStatus.AutoEllipsis = true;
            _lblFoundStatus.Height = 22;
            _lblFoundStatus.ForeColor = UiTheme.TextSecondary;
            _lblFoundStatus.Margin = new Padding(6, 9, 0, 0);
            _lblFoundStatus.Text = "Procura na rede local e na sua conta.";
            // The status takes whatever width the bar has left.
            foundBar.Resize += delegate
            {
                // The status is never narrower than 80 px.
                _lblFoundStatus.Width = Math.Max(80, foundBar.ClientSize.Width - _lblFoundStatus.Left - 4);
            };

            foundBar.Controls.Add(lblFound);
            foundBar.Controls.Add(_btnScan);
            foundBar.Controls.Add(btnSaveFound);
            foundBar.Controls.Add(_lblFoundStatus);

            _lvFound = CreateListView();
            _lvFound.Columns.Add("Nome", 200);
            _lvFound.Columns.Add("ID", 110);
            _lvFound.Columns.Add("IP", 130);
            _lvFound.Columns.Add("Técnico", 150);
            _lvFound.Columns.Add("Versão", 80);
            _lvFound.Columns.Add("Origem", 100);
            _lvFound.DoubleClick += delegate { SaveSelectedFound(); };

            TableLayoutPanel body = new TableLayoutPanel();
            body.Dock = DockStyle.Fill;
            body.ColumnCount = 1;
            body.RowCount = 4;
            body.Padding = new Padding(16, 4, 16, 16);
            body.BackColor = UiTheme.BgDeep;
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The toolbar (50 px) and the found bar (54 px) are fixed; the two lists split the
            // rest 60 / 40.
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 50f));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 60f));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 54f));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 40f));
            body.Controls.Add(toolbar, 0, 0);
            body.Controls.Add(_lvClients, 0, 1);
            body.Controls.Add(foundBar, 0, 2);
            body.Controls.Add(_lvFound, 0, 3);

            // The header is added last so it docks first, above the body.
            Controls.Add(body);
            Controls.Add(header);
        }

        private static ListView CreateListView()
        {
            ListView lv = new ListView();
            lv.Dock = DockStyle.Fill;
            lv.View = View.Details;
            lv.FullRowSelect = true;
            // Single selection, so SelectedItems[0] is the selected row.
            lv.MultiSelect = false;
            // The selection stays visible while another control has focus.
            lv.HideSelection = false;
            lv.BackColor = UiTheme.BgInput;
            lv.ForeColor = UiTheme.TextPrimary;
            lv.BorderStyle = BorderStyle.FixedSingle;
            lv.Margin = new Padding(0);
            return lv;
        }

        /// <summary>Rebuilds the saved list from the store, keeping the search and the selection.</summary>
        public void RefreshDirectory()
        {
            // The owner may call this after the dialog is closed.
            if (IsDisposed) return;
            // Taken before Clear and restored below by object reference. This works because
            // GetSnapshot returns the store's own objects.
            SavedClient selected = GetSelectedClient();
            List<SavedClient> clients = _store.GetSnapshot(_txtSearch.Text);
            _lvClients.BeginUpdate();
            try
            {
                _lvClients.Items.Clear();
                foreach (SavedClient c in clients)
                {
                    ListViewItem item = new ListViewItem(c.Name ?? "");
                    // Without this, the Status cell colour would be ignored.
                    item.UseItemStyleForSubItems = false;
                    item.SubItems.Add(FormatTarget(c.AddressOrId));
                    item.SubItems.Add(c.Group ?? "");
                    ListViewItem.ListViewSubItem statusCell = item.SubItems.Add("");
                    item.SubItems.Add(string.IsNullOrEmpty(c.LastConnected) ? "—" : c.LastConnected);
                    item.Tag = c;
                    ApplyStatus(statusCell, c);
                    _lvClients.Items.Add(item);
                    if (c == selected)
                    {
                        item.Selected = true;
                    }
                }
            }
            finally
            {
                _lvClients.EndUpdate();
            }
            int total = _store.Clients != null ? _store.Clients.Count : 0;
            // For example, "3 de 10 cliente(s)" while a filter hides seven.
            _lblCount.Text = clients.Count == total ? total + " cliente(s)" : clients.Count + " de " + total + " cliente(s)";
        }

        /// <summary>Rewrites only the Status cells, so the selection and scroll stay put.</summary>
        public void UpdateOnlineStatusesInPlace()
        {
            if (IsDisposed) return;
            foreach (ListViewItem item in _lvClients.Items)
            {
                SavedClient c = item.Tag as SavedClient;
                // Rows with fewer than four cells have no Status cell and are skipped.
                if (c != null && item.SubItems.Count > 3)
                {
                    ApplyStatus(item.SubItems[3], c);
                }
            }
        }

        private void ApplyStatus(ListViewItem.ListViewSubItem cell, SavedClient c)
        {
            string status = "";
            // A null result or an exception from the provider shows an empty status.
            try { status = _statusProvider != null ? (_statusProvider(c) ?? "") : ""; } catch { }
            // Text and colour are assigned only when they differ, so unchanged cells are left
            // alone.
            if (cell.Text != status)
            {
                cell.Text = status;
            }
            // Text starting with Online is green and text starting with Offline uses
            // TextSecondary. Anything else, including empty text, is cyan.
            Color color = status.StartsWith("Online", StringComparison.OrdinalIgnoreCase) ? UiTheme.TextGreen
                : status.StartsWith("Offline", StringComparison.OrdinalIgnoreCase) ? UiTheme.TextSecondary
                : UiTheme.TextCyan;
            if (cell.ForeColor != color)
            {
                cell.ForeColor = color;
            }
            cell.BackColor = UiTheme.BgInput;
        }

        private static string FormatTarget(string target)
        {
            string clean = Protocol.StripSeparators(target);
            // Nine-digit IDs are shown formatted; anything else is shown as typed.
            return Protocol.IsNineDigitId(clean) ? Protocol.FormatDeviceId(clean) : (target ?? "");
        }

        private SavedClient GetSelectedClient()
        {
            if (_lvClients == null || _lvClients.SelectedItems.Count == 0) return null;
            return _lvClients.SelectedItems[0].Tag as SavedClient;
        }

        private SavedClient RequireSelectedClient()
        {
            SavedClient c = GetSelectedClient();
            if (c == null)
            {
                MessageBox.Show(this, "Selecione um cliente na lista.", "FenmeLia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return c;
        }

        private void ConnectSelected(string mode)
        {
            SavedClient c = RequireSelectedClient();
            if (c != null && _connect != null)
            {
                _connect(c, mode);
            }
        }

        private void OnNewClick(object sender, EventArgs e)
        {
            // New clients start in the "Clientes" group.
            using (ClientEditDialog dlg = new ClientEditDialog(new SavedClient { Group = "Clientes" }, true))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    SaveClient(dlg.ResultClient);
                }
            }
        }

        private void OnEditClick(object sender, EventArgs e)
        {
            SavedClient c = RequireSelectedClient();
            if (c == null) return;
            // The dialog edits the stored object itself. On OK, AddOrUpdateClient finds it already
            // in the list and just saves.
            using (ClientEditDialog dlg = new ClientEditDialog(c, false))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    SaveClient(dlg.ResultClient);
                }
            }
        }

        private void OnDeleteClick(object sender, EventArgs e)
        {
            SavedClient c = RequireSelectedClient();
            if (c == null) return;
            DialogResult answer = MessageBox.Show(this, "Excluir o cliente \"" + c.Name + "\" (" + c.AddressOrId + ") da lista?",
                "FenmeLia — Excluir Cliente", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer == DialogResult.Yes)
            {
                DeleteClient(c);
            }
        }

        private void SaveClient(SavedClient c)
        {
            if (c == null) return;
            _store.AddOrUpdateClient(c);
            NotifyChanged();
            RefreshDirectory();
            // RefreshDirectory rebuilt the rows, so the saved client is selected again by
            // reference. It is found only if the search filter shows it.
            SelectClient(c);
        }

        private void DeleteClient(SavedClient c)
        {
            if (c == null) return;
            _store.RemoveClient(c);
            NotifyChanged();
            RefreshDirectory();
        }

        private void NotifyChanged()
        {
            if (_changed != null)
            {
                // Errors from the owner's callback are ignored so the dialog keeps working.
                try { _changed(); } catch { }
            }
        }

        private void SelectClient(SavedClient c)
        {
            foreach (ListViewItem item in _lvClients.Items)
            {
                if (item.Tag == c)
                {
                    item.Selected = true;
                    item.EnsureVisible();
                    return;
                }
            }
        }

        private void StartScan()
        {
            // Blocks a second scan while one is running; the button is disabled as well.
            if (_scanning) return;
            _scanning = true;
            _btnScan.Enabled = false;
            _lblFoundStatus.ForeColor = UiTheme.TextAmber;
            _lblFoundStatus.Text = "Buscando computadores...";

            // Settings are read on the UI thread before the worker starts.
            string email = (_store.Config.CloudAccountUser ?? "").Trim().ToLowerInvariant();
            string key = (_store.Config.CloudAccountKey ?? "").Trim();
            string relay = (_store.Config.RelayServerAddress ?? "").Trim();
            // The account is queried only with a valid e-mail, a key and a relay address.
            bool useAccount = Protocol.IsValidEmail(email) && key.Length > 0 && relay.Length > 0;

            Thread t = new Thread(delegate ()
            {
                List<DiscoveredPeer> result = new List<DiscoveredPeer>();
                string accountError = null;
                try
                {
                    // Merging with null removes duplicate LAN answers by device ID.
                    result = MergePeers(Protocol.DiscoverLanPeers(1500, _localDeviceId), null);
                    if (useAccount)
                    {
                        List<DiscoveredPeer> accountPeers;
                        // On failure, accountError is filled and the LAN results are kept.
                        if (RelayConnector.QueryAccountPeers(relay, email, key, _localDeviceId, out accountPeers, out accountError))
                        {
                            result = MergePeers(result, accountPeers);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception ends the scan. result keeps what was gathered before it, and
                    // the message is shown as the account error.
                    accountError = ex.Message;
                }

                // BeginInvoke fails once the handle is gone; the catch below covers a close that
                // happens after this check.
                if (IsDisposed) return;
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        // Checked again on the UI thread, since the form may have closed while the
                        // call was queued.
                        if (IsDisposed) return;
                        _scanning = false;
                        _btnScan.Enabled = true;
                        ShowFoundPeers(result, accountError, useAccount);
                    });
                }
                catch { }
            });
            // A background thread does not keep the process alive when the app exits.
            t.IsBackground = true;
            t.Name = "FenmeLia-DirectoryScan";
            t.Start();
        }

        /// <summary>LAN entries come first; an account peer with the same ID marks the LAN entry.</summary>
        private static List<DiscoveredPeer> MergePeers(List<DiscoveredPeer> lan, List<DiscoveredPeer> account)
        {
            List<DiscoveredPeer> merged = new List<DiscoveredPeer>();
            // Peers are keyed by ordinal device ID. The first one seen is kept, and a later
            // duplicate only adds its IsSameAccount flag.
            Dictionary<string, DiscoveredPeer> byId = new Dictionary<string, DiscoveredPeer>(StringComparer.Ordinal);
            foreach (List<DiscoveredPeer> source in new List<DiscoveredPeer>[] { lan, account })
            {
                if (source == null) continue;
                foreach (DiscoveredPeer p in source)
                {
                    DiscoveredPeer existing;
                    if (byId.TryGetValue(p.DeviceId, out existing))
                    {
                        // This changes the LAN peer object itself, which then shows as "LAN +
                        // Conta".
                        existing.IsSameAccount = existing.IsSameAccount || p.IsSameAccount;
                        continue;
                    }
                    byId[p.DeviceId] = p;
                    merged.Add(p);
                }
            }
            return merged;
        }

        private void ShowFoundPeers(List<DiscoveredPeer> peers, string accountError, bool usedAccount)
        {
            _lvFound.BeginUpdate();
            try
            {
                _lvFound.Items.Clear();
                foreach (DiscoveredPeer p in peers)
                {
                    string origin = p.IsLan && p.IsSameAccount ? "LAN + Conta" : (p.IsLan ? "LAN" : "Conta");
                    ListViewItem item = new ListViewItem(p.MachineName ?? "");
                    item.SubItems.Add(Protocol.FormatDeviceId(p.DeviceId));
                    item.SubItems.Add(string.IsNullOrEmpty(p.IpAddress) ? "—" : p.IpAddress);
                    item.SubItems.Add(string.IsNullOrEmpty(p.TechnicianName) ? "—" : p.TechnicianName);
                    item.SubItems.Add(string.IsNullOrEmpty(p.Version) ? "—" : p.Version);
                    item.SubItems.Add(origin);
                    item.Tag = p;
                    _lvFound.Items.Add(item);
                }
            }
            finally
            {
                _lvFound.EndUpdate();
            }

            string text = peers.Count + " encontrado(s)" + (usedAccount ? " (rede local e conta)." : " na rede local.");
            if (!string.IsNullOrEmpty(accountError))
            {
                text += " Conta: " + accountError;
            }
            // Amber whenever the account lookup reported an error, even when LAN peers were found.
            _lblFoundStatus.ForeColor = string.IsNullOrEmpty(accountError) ? UiTheme.TextGreen : UiTheme.TextAmber;
            _lblFoundStatus.Text = text;
        }

        private void SaveSelectedFound()
        {
            if (_lvFound.SelectedItems.Count == 0)
            {
                MessageBox.Show(this, "Selecione um computador encontrado.", "FenmeLia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            DiscoveredPeer peer = _lvFound.SelectedItems[0].Tag as DiscoveredPeer;
            if (peer == null) return;

            // A peer whose ID is already saved is selected instead of being added twice. It can be
            // selected only if the current search shows it.
            SavedClient existing = _store.FindByTarget(peer.DeviceId);
            if (existing != null)
            {
                MessageBox.Show(this, "Este computador já está cadastrado como \"" + existing.Name + "\".", "FenmeLia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                SelectClient(existing);
                return;
            }

            // Prefilled from the peer; nothing is stored unless the dialog returns OK.
            SavedClient c = new SavedClient { Name = peer.MachineName, AddressOrId = peer.DeviceId, Group = "Clientes" };
            using (ClientEditDialog dlg = new ClientEditDialog(c, true))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    SaveClient(dlg.ResultClient);
                }
            }
        }
    }
}
