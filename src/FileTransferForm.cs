using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FenmeLia
{
    public sealed class FileTransferForm : Form
    {
        private readonly RemoteClient _client;
        private readonly bool _ownsClient;
        private readonly string _localFolder;
        private readonly string _targetTitle;

        private ListView _lvRemoteFiles;
        private Button _btnRefresh;
        private Button _btnUpload;
        private Button _btnDownload;
        private Button _btnOpenLocal;
        private ProgressBar _progressBar;
        private Label _lblStatus;
        private Label _lblFolderHint;

        public FileTransferForm(RemoteClient client, bool ownsClient, string localFolder, string targetTitle)
        {
            _client = client;
            _ownsClient = ownsClient;
            // A null or empty folder falls back to the configured default shared folder.
            _localFolder = string.IsNullOrEmpty(localFolder) ? AppConfig.GetDefaultSharedFolder() : localFolder;
            // The title falls back to the remote machine name, then to the resolved IP.
            _targetTitle = targetTitle ?? client.RemoteMachineName ?? client.ResolvedIp;

            if (!Directory.Exists(_localFolder))
            {
                // A failed create is ignored here; OnOpenLocalClick tries again and reports the
                // error.
                try { Directory.CreateDirectory(_localFolder); } catch { }
            }

            InitializeUi();
            BindEvents();
            // Requested after BindEvents, once the window has its handle (Load), so the reply has a
            // handler and a window to reach.
            Load += delegate { _client.RequestFileList(); };
        }

        private void InitializeUi()
        {
            Text = "FenmeLia Arquivos — " + _targetTitle;
            Size = new Size(740, 500);
            MinimumSize = new Size(600, 400);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(18, 22, 31);
            ForeColor = Color.FromArgb(226, 232, 240);
            Font = new Font("Segoe UI", 9.5F);
            AllowDrop = true;

            Panel header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 52,
                BackColor = Color.FromArgb(27, 34, 48),
                Padding = new Padding(12, 9, 12, 9)
            };
            _btnUpload = CreateButton("Enviar Arquivo(s)...", Color.FromArgb(37, 99, 235), 145);
            _btnUpload.Location = new Point(12, 9);
            _btnUpload.Click += OnUploadClick;

            _btnDownload = CreateButton("Baixar Selecionado", Color.FromArgb(16, 185, 129), 150);
            _btnDownload.Location = new Point(165, 9);
            _btnDownload.Click += OnDownloadClick;

            _btnRefresh = CreateButton("Atualizar Lista", Color.FromArgb(51, 65, 85), 120);
            _btnRefresh.Location = new Point(323, 9);
            _btnRefresh.Click += (s, e) => _client.RequestFileList();

            _btnOpenLocal = CreateButton("Abrir Pasta Local", Color.FromArgb(51, 65, 85), 135);
            _btnOpenLocal.Location = new Point(451, 9);
            _btnOpenLocal.Click += OnOpenLocalClick;

            header.Controls.Add(_btnUpload);
            header.Controls.Add(_btnDownload);
            header.Controls.Add(_btnRefresh);
            header.Controls.Add(_btnOpenLocal);

            Panel folderBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 30,
                BackColor = Color.FromArgb(22, 28, 40),
                Padding = new Padding(12, 5, 12, 5)
            };
            _lblFolderHint = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(148, 163, 184),
                Text = "Arraste arquivos para cá para enviar • Recebidos salvos em: " + _localFolder,
                TextAlign = ContentAlignment.MiddleLeft
            };
            folderBar.Controls.Add(_lblFolderHint);

            _lvRemoteFiles = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                GridLines = false,
                BackColor = Color.FromArgb(15, 19, 26),
                ForeColor = Color.FromArgb(226, 232, 240),
                BorderStyle = BorderStyle.None
            };
            _lvRemoteFiles.Columns.Add("Arquivo na Pasta Remota", 380);
            _lvRemoteFiles.Columns.Add("Tamanho", 120);
            _lvRemoteFiles.Columns.Add("Modificado", 180);
            // Double-clicking a row downloads it, the same as the Download button.
            _lvRemoteFiles.DoubleClick += OnDownloadClick;

            Panel footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 56,
                BackColor = Color.FromArgb(27, 34, 48),
                Padding = new Padding(12, 8, 12, 8)
            };
            _lblStatus = new Label
            {
                Dock = DockStyle.Top,
                Height = 20,
                ForeColor = Color.FromArgb(148, 163, 184),
                Text = "Conectado a " + _targetTitle + " (" + _client.ResolvedIp + ":" + _client.ResolvedPort + ")"
            };
            _progressBar = new ProgressBar
            {
                Dock = DockStyle.Bottom,
                Height = 16,
                Minimum = 0,
                Maximum = 100,
                Value = 0
            };
            // The label docks to the top and the progress bar to the bottom of the footer.
            footer.Controls.Add(_lblStatus);
            footer.Controls.Add(_progressBar);

            // Docking is laid out from the last-added control backwards. Footer docks first, then
            // header at the top, folder bar below it, and the fill list, added first, takes the
            // remaining space.
            Controls.Add(_lvRemoteFiles);
            Controls.Add(folderBar);
            Controls.Add(header);
            Controls.Add(footer);

            DragEnter += (s, e) =>
            {
                // Only file drops get the Copy effect; other data keeps None, so DragDrop does not
                // fire for it.
                if (e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    e.Effect = DragDropEffects.Copy;
                }
            };
            DragDrop += OnFilesDropped;
        }

        private static Button CreateButton(string text, Color back, int width)
        {
            Button btn = new Button
            {
                Text = text,
                Width = width,
                Height = 32,
                BackColor = back,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize = 0;
            return btn;
        }

        private void BindEvents()
        {
            _client.OnFileListReceived += HandleFileList;
            _client.OnFileTransferProgress += HandleProgress;
            _client.OnFileTransferCompleted += HandleCompleted;
            _client.OnDisconnected += HandleDisconnected;
        }

        private void UnbindEvents()
        {
            _client.OnFileListReceived -= HandleFileList;
            _client.OnFileTransferProgress -= HandleProgress;
            _client.OnFileTransferCompleted -= HandleCompleted;
            _client.OnDisconnected -= HandleDisconnected;
        }

        private void HandleFileList(List<RemoteFileEntry> entries)
        {
            if (IsDisposed) return;
            try
            {
                // Client events are raised off the UI thread, so updates are marshalled with
                // BeginInvoke. It throws if the window handle is missing or already destroyed, and
                // the catch drops that update.
                BeginInvoke((MethodInvoker)delegate
                {
                    // Checked again because the form can close between queueing this delegate and
                    // running it.
                    if (IsDisposed) return;
                    _lvRemoteFiles.BeginUpdate();
                    _lvRemoteFiles.Items.Clear();
                    for (int i = 0; i < entries.Count; i++)
                    {
                        RemoteFileEntry entry = entries[i];
                        ListViewItem item = new ListViewItem(entry.Name);
                        item.SubItems.Add(Protocol.FormatBytes(entry.Size));
                        item.SubItems.Add(entry.LastModified);
                        // The entry is kept in Tag so a download uses its exact remote name.
                        item.Tag = entry;
                        _lvRemoteFiles.Items.Add(item);
                    }
                    _lvRemoteFiles.EndUpdate();
                    _lblStatus.Text = entries.Count + " arquivo(s) encontrado(s) na pasta remota.";
                });
            }
            catch { }
        }

        private void HandleProgress(string fileName, long transferred, long total, bool isUpload)
        {
            if (IsDisposed) return;
            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    if (IsDisposed) return;
                    // Percent is clamped to 0..100 because ProgressBar.Value throws outside
                    // Minimum..Maximum. For example, 512 of 2048 bytes gives 25; a total of 0
                    // shows 100; an overshoot such as 2100 of 2048 is capped at 100.
                    int percent = total > 0 ? (int)Math.Min(100L, (transferred * 100L) / total) : 100;
                    _progressBar.Value = percent;
                    string direction = isUpload ? "Enviando" : "Baixando";
                    _lblStatus.Text = direction + " " + fileName + ": " + Protocol.FormatBytes(transferred) + " / " + Protocol.FormatBytes(total) + " (" + percent + "%)";
                });
            }
            catch { }
        }

        private void HandleCompleted(string fileName, string detail, bool isUpload, bool ok)
        {
            if (IsDisposed) return;
            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    if (IsDisposed) return;
                    _progressBar.Value = ok ? 100 : 0;
                    if (ok)
                    {
                        _lblStatus.Text = (isUpload ? "Enviado: " : "Baixado: ") + fileName + " -> " + detail;
                        // The remote list is refreshed after a successful upload so the new file
                        // appears.
                        if (isUpload) _client.RequestFileList();
                    }
                    else
                    {
                        _lblStatus.Text = "Falha em " + fileName + ": " + detail;
                    }
                });
            }
            catch { }
        }

        private void HandleDisconnected(string reason)
        {
            if (IsDisposed) return;
            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    if (IsDisposed) return;
                    _lblStatus.Text = reason;
                    // Open Local Folder stays enabled because it needs no connection.
                    _btnUpload.Enabled = false;
                    _btnDownload.Enabled = false;
                    _btnRefresh.Enabled = false;
                });
            }
            catch { }
        }

        private void OnUploadClick(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Selecionar arquivos para enviar ao cliente remoto";
                dialog.Multiselect = true;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    SendFilesBatch(dialog.FileNames);
                }
            }
        }

        private void OnFilesDropped(object sender, DragEventArgs e)
        {
            if (e.Data == null) return;
            // A null result means the dropped data was not a file list.
            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths != null && paths.Length > 0)
            {
                SendFilesBatch(paths);
            }
        }

        private void SendFilesBatch(string[] paths)
        {
            // When disconnected, the request is ignored without any message.
            if (!_client.IsConnected) return;
            // SendFileSync blocks, so uploads run on a background thread, one file after another.
            // IsBackground keeps the thread from holding the process open after exit.
            new System.Threading.Thread(delegate()
            {
                for (int i = 0; i < paths.Length; i++)
                {
                    // Rechecked per file so the rest of a batch stops once the connection drops.
                    if (!_client.IsConnected) break;
                    // Paths that are not existing files, such as dropped folders, are skipped.
                    if (File.Exists(paths[i]))
                    {
                        _client.SendFileSync(paths[i]);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private void OnDownloadClick(object sender, EventArgs e)
        {
            // MultiSelect is off, so index 0 is the only possible selection.
            if (_lvRemoteFiles.SelectedItems.Count == 0)
            {
                MessageBox.Show(this, "Selecione um arquivo na lista para baixar.", "FenmeLia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            RemoteFileEntry entry = _lvRemoteFiles.SelectedItems[0].Tag as RemoteFileEntry;
            if (entry != null)
            {
                // The download saves into the local folder; success or failure comes back through
                // HandleCompleted.
                _client.RequestFileDownload(entry.Name, _localFolder);
            }
        }

        private void OnOpenLocalClick(object sender, EventArgs e)
        {
            try
            {
                if (!Directory.Exists(_localFolder))
                    Directory.CreateDirectory(_localFolder);
                System.Diagnostics.Process.Start("explorer.exe", _localFolder);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Não foi possível abrir a pasta: " + ex.Message, "FenmeLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Handlers are removed before any dispose, so late client events no longer reach this
            // closing form. The client is disposed only when this form owns it; a shared client
            // stays open.
            UnbindEvents();
            if (_ownsClient)
            {
                _client.Dispose();
            }
            base.OnFormClosing(e);
        }
    }
}
