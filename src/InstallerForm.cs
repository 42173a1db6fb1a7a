/*
 * Shows a borderless window that downloads and installs the game client into a chosen folder, then
 * offers to open the launcher. The start button runs Install, which holds a per-folder mutex on a
 * worker thread while it prepares the folder, reads the package catalog using a bundled public-key
 * resource, downloads the archive, installs its files and writes an installation record. Progress
 * from the worker thread goes through Report, which throttles it, marshals it onto the UI thread
 * and maps every phase onto one 0–1000 scale. The busy and finished flags decide what the start,
 * cancel and close actions do. Preview mode shows a fixed sample state and never installs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Solrovik
{
    internal sealed class InstallerForm : Form
    {
        private Image art;
        private Image emblem;
        private Label title;
        private Label detail;
        private Label meter;
        private Label steps;
        private TextBox folder;
        private Button browse;
        private Button start;
        private Button cancel;
        private CheckBox shortcut;
        private InstallProgress bar;
        /// <summary>
        /// True while Install runs. While it is set, the cancel button and window close cancel the
        /// token instead of closing the form.
        /// </summary>
        private bool busy;
        private bool committing;
        /// <summary>
        /// Set only by ShowCompleted. It turns the start button into CONCLUIR and keeps the folder
        /// button disabled from then on.
        /// </summary>
        private bool finished;
        /// <summary>
        /// In preview mode, Choose and Install return at once, and Shown fills the controls with
        /// sample download text.
        /// </summary>
        private bool preview;
        /// <summary>
        /// Records a close attempt made while busy, so the finally block of Install can close the
        /// form once the worker has stopped.
        /// </summary>
        private bool closeRequested;
        /// <summary>
        /// Highest progress reached in the current run, from 0 to 1000, where one tenth is the
        /// displayed percent. Install resets it, and Report only ever raises it, so the bar never
        /// moves backwards during a run.
        /// </summary>
        private int overallValue;
        private CancellationTokenSource source;
        /// <summary>
        /// Limits worker-thread updates to one every 100 ms, unless a report is forced.
        /// </summary>
        private readonly Stopwatch throttle = new Stopwatch();

        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        /// <summary>
        /// Sending the well-known non-client left-button-down message with the caption hit-test
        /// lets a click anywhere on the form drag the borderless window.
        /// </summary>
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, int w, int l);

        public InstallerForm(bool previewMode)
        {
            preview = previewMode;
            Text = "MU Solrovik • Instalar cliente";
            ClientSize = new Size(1040, 720);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            BackColor = Color.FromArgb(9, 12, 19);
            // Each image is copied into a new Bitmap. GDI+ needs the source stream open for the
            // whole life of an image made by Image.FromStream, and the copy lets the resource
            // stream be disposed right away.
            using (Stream iconStream = typeof(Core).Assembly.GetManifestResourceStream("app.ico")) Icon = new Icon(iconStream);
            using (Stream emblemStream = typeof(Core).Assembly.GetManifestResourceStream("app-emblem.png"))
            using (Image loadedEmblem = Image.FromStream(emblemStream)) emblem = new Bitmap(loadedEmblem);
            using (Stream artStream = typeof(Core).Assembly.GetManifestResourceStream("installer-background.png"))
            using (Image loadedArt = Image.FromStream(artStream)) art = new Bitmap(loadedArt);
            MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, 2, 0); } };

            LabelAt("MU SOLROVIK  •  INSTALADOR E DOWNLOADER", 28, 20, 580, 20, 8, Color.FromArgb(190, 227, 249));
            InstallerButton close = new InstallerButton { Text = "×", Bounds = new Rectangle(987, 12, 36, 30) };
            close.Click += (s, e) => Close(); Controls.Add(close);
            InstallerButton minimize = new InstallerButton { Text = "−", Bounds = new Rectangle(943, 12, 36, 30) };
            minimize.Click += (s, e) => WindowState = FormWindowState.Minimized; Controls.Add(minimize);

            Label wordmark = LabelAt("MU SOLROVIK", 465, 205, 535, 55, 32, Color.FromArgb(225, 240, 255)); wordmark.TextAlign = ContentAlignment.MiddleCenter;
            steps = LabelAt("01  BAIXAR     /     02  INSTALAR     /     03  ABRIR LAUNCHER", 465, 285, 535, 20, 8, Color.FromArgb(132, 205, 240));
            title = LabelAt("Sua jornada começa aqui", 463, 318, 537, 43, 23, Color.FromArgb(232, 244, 255));
            detail = LabelAt("Baixe e instale o cliente completo do MU Solrovik. Ao terminar, clique em CONCLUIR para abrir o launcher.", 465, 374, 535, 62, 10, Color.FromArgb(179, 185, 199));
            bar = new InstallProgress { Bounds = new Rectangle(465, 450, 535, 9) }; Controls.Add(bar);
            meter = LabelAt("Tudo pronto para começar  •  Download seguro e verificado", 465, 472, 535, 45, 9, Color.FromArgb(151, 161, 179));

            LabelAt("PASTA DE INSTALAÇÃO", 465, 530, 535, 18, 8, Color.FromArgb(174, 217, 242));
            folder = new TextBox { Text = @"C:\MuSolrovik", Bounds = new Rectangle(465, 554, 390, 29), ReadOnly = true, BackColor = Color.FromArgb(22, 25, 34), ForeColor = Color.FromArgb(224, 225, 232), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 11) }; Controls.Add(folder);
            browse = new InstallerButton { Text = "ALTERAR PASTA", Bounds = new Rectangle(867, 553, 133, 31) }; browse.Click += (s, e) => Choose(); Controls.Add(browse);
            shortcut = new CheckBox { Text = "Criar atalho do launcher na Área de Trabalho", Checked = true, Bounds = new Rectangle(465, 596, 535, 25), BackColor = Color.Transparent, ForeColor = Color.FromArgb(194, 198, 207), Font = new Font("Segoe UI", 9) }; Controls.Add(shortcut);
            LabelAt("INSTALADOR 1.0.4  •  CLIENTE COMPLETO", 640, 20, 285, 18, 8, Color.FromArgb(125, 135, 154));

            // When busy, this only requests cancellation and disables itself. Install's exception
            // handling then shows the paused state and re-enables the button.
            cancel = new InstallerButton { Text = "SAIR", Bounds = new Rectangle(465, 640, 150, 46) }; cancel.Click += (s, e) => { if (busy) { source.Cancel(); cancel.Enabled = false; } else Close(); }; Controls.Add(cancel);
            // The same button starts or resumes the install, and after success it concludes by
            // opening the launcher.
            start = new InstallerButton { Text = "BAIXAR E INSTALAR", Bounds = new Rectangle(635, 634, 365, 58), BackColor = Color.FromArgb(14, 89, 139), Font = new Font("Segoe UI", 12, FontStyle.Bold) }; start.Click += async (s, e) => { if (finished) Conclude(); else await Install(); }; Controls.Add(start);

            // Closing is refused while busy. The token is cancelled, and closeRequested makes
            // Install close the form after cleanup and mutex release.
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy) { closeRequested = true; source.Cancel(); e.Cancel = true; } };
            Shown += delegate(object s, EventArgs e)
            {
                if (!preview) return;
                title.Text = "Baixando o MU Solrovik"; detail.Text = "Seu próximo capítulo está a caminho. O download continua de onde parou se você precisar sair."; bar.Value = 110; meter.Text = "11% do total  •  734 MB de 1,56 GB baixados  •  12,4 MB/s"; start.Text = "BAIXANDO…"; start.Enabled = false; cancel.Text = "CANCELAR";
            };
        }

        /// <summary>
        /// Creates a transparent, ellipsis-trimmed Segoe UI label, adds it to the form and returns
        /// it so callers can keep or restyle it.
        /// </summary>
        private Label LabelAt(string text, int x, int y, int w, int h, float size, Color color)
        {
            Label label = new Label { Text = text, Bounds = new Rectangle(x, y, w, h), Font = new Font("Segoe UI", size), ForeColor = color, BackColor = Color.Transparent, AutoEllipsis = true };
            Controls.Add(label); return label;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            e.Graphics.DrawImage(art, new Rectangle(0, 0, 1040, 720));
            // The gradient runs from fully transparent at y 315 to opaque background colour at the
            // bottom edge. It darkens the art behind the text and controls in the lower part of
            // the window.
            using (LinearGradientBrush brush = new LinearGradientBrush(new Point(0, 315), new Point(0, 720), Color.FromArgb(0, 9, 12, 19), Color.FromArgb(255, 9, 12, 19))) { brush.WrapMode = WrapMode.TileFlipXY; e.Graphics.FillRectangle(brush, 0, 315, Width, Height - 315); }
            using (SolidBrush shade = new SolidBrush(Color.FromArgb(60, 5, 8, 14))) e.Graphics.FillRectangle(shade, 0, 0, Width, 50);
            e.Graphics.DrawImage(emblem, new Rectangle(664, 57, 136, 136));
            using (Pen border = new Pen(Color.FromArgb(76, 140, 180))) e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }

        private void Choose()
        {
            if (preview) return;
            using (FolderBrowserDialog picker = new FolderBrowserDialog { Description = "Escolha o local para a pasta MU Solrovik.", SelectedPath = folder.Text, ShowNewFolderButton = true })
            {
                if (picker.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    string selected = picker.SelectedPath;
                    // If the chosen folder neither contains main.exe nor is already named
                    // MuSolrovik, a MuSolrovik subfolder is appended. This keeps the install from
                    // spilling into an arbitrary folder like the Desktop.
                    if (!File.Exists(Path.Combine(selected, "main.exe")) && !Path.GetFileName(selected).Equals("MuSolrovik", StringComparison.OrdinalIgnoreCase)) selected = Path.Combine(selected, "MuSolrovik");
                    // ValidateRoot may normalise or reject the path. Its result becomes the shown
                    // folder, and a rejection message goes to the detail label without changing
                    // the folder.
                    folder.Text = InstallerEngine.ValidateRoot(selected);
                }
                catch (Exception exception) { detail.Text = exception.Message; }
            }
        }

        private void Report(string heading, string text, string progressText, int value, bool force)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                // Unforced calls from another thread are dropped while less than 100 ms has passed
                // since the last one was queued. The queued call is sent with force set, so it is
                // never dropped on the UI thread.
                if (!force && throttle.IsRunning && throttle.ElapsedMilliseconds < 100) return;
                throttle.Restart(); BeginInvoke(new Action(delegate { Report(heading, text, progressText, value, true); })); return;
            }
            // For example, a forced cancel report that passes bar.Value keeps the current position
            // rather than lowering it.
            overallValue = Math.Max(overallValue, value);
            title.Text = heading; detail.Text = text; meter.Text = (overallValue / 10) + "% do total  •  " + progressText; bar.Value = overallValue;
        }

        private static string Bytes(long bytes)
        {
            // Below 1 GiB, the value is shown in MB with one decimal; for example, 769654784 bytes
            // gives 734.0 MB. Larger values are shown in GB with two decimals. Both use the
            // current culture's number format.
            if (bytes < 1024L * 1024L * 1024L) return ((double)bytes / 1048576).ToString("0.0") + " MB";
            return ((double)bytes / 1073741824.0).ToString("0.00") + " GB";
        }

        private static int ProgressValue(long done, long total, int start, int end)
        {
            // Maps done/total linearly into the range from start to end, with done clamped to
            // 0..total. For example, 500 of 1000 bytes in 0..250 gives 125, which is 12%. A total
            // of zero or less gives start.
            return total <= 0 ? start : start + (int)(Math.Max(0, Math.Min(done, total)) * (end - start) / total);
        }

        private void ReportDownload(long done, long total, double speed)
        {
            // The final chunk is forced, so the throttle cannot swallow the last update.
            bool complete = done >= total;
            Report(complete ? "Conferindo o download" : "Baixando o MU Solrovik", complete ? "Download concluído. Verificando a integridade do pacote…" : "Você pode cancelar e continuar o download depois.", Bytes(done) + " de " + Bytes(total) + " baixados  •  " + Bytes((long)speed) + "/s", ProgressValue(done, total, 0, 250), complete);
        }

        private void ReportInstallation(int done, int total)
        {
            // Downloads fill 0–250 and file installation fills 250–980. The first and last file
            // counts are forced through.
            Report("Instalando o MU Solrovik", "Descompactando, conferindo e instalando os arquivos.", done.ToString("N0") + " de " + total.ToString("N0") + " arquivos instalados", ProgressValue(done, total, 250, 980), done == 0 || done == total);
        }

        private async Task Install()
        {
            // Guards against re-entry while a run is active, since the button is only disabled
            // after this point.
            if (busy || preview) return;
            string root;
            try { root = InstallerEngine.ValidateRoot(folder.Text); } catch (Exception exception) { detail.Text = exception.Message; return; }
            overallValue = 0; bar.Value = 0;
            busy = true; start.Text = "INSTALANDO…"; start.Enabled = false; browse.Enabled = false; shortcut.Enabled = false; cancel.Text = "CANCELAR";
            source = new CancellationTokenSource(); CancellationToken token = source.Token;
            // Read on the UI thread now, because the worker and the code after it must not depend
            // on the live checkbox.
            bool createShortcut = shortcut.Checked;
            // A cancel, or any failure after cancellation was requested, shows the paused state
            // and the CONTINUAR button. Other failures are logged and offer TENTAR NOVAMENTE.
            // Either way, the bar stays where it was.
            try
            {
                await Task.Run(delegate
                {
                    // The mutex is held across the whole worker body and released in its finally
                    // block, even on failure or cancel.
                    Mutex mutex = Core.Lock(root);
                    try
                    {
                        // These three steps run in this order, under the mutex, before anything is
                        // fetched from the network.
                        Core.EnsureClosed(root); InstallerEngine.PrepareDirectory(root); Core.Recover(root);
                        Report("Preparando sua instalação", "Conectando ao servidor oficial do MU Solrovik…", "Conferindo o pacote do cliente", 0, true);
                        Uri feed = Core.FeedUri(Core.Resource("installer-endpoint.txt"));
                        InstallerCatalog catalog = InstallerEngine.ReadCatalog(Core.GetBytes(feed, 16777216), Core.Resource("public-key.xml"));
                        token.ThrowIfCancellationRequested(); InstallerEngine.CheckSpace(root, catalog);
                        string work = InstallerEngine.Work(root, catalog);
                        // first stays -1 until the first progress callback. Speed then counts only
                        // bytes received in this session, so resumed bytes do not inflate it.
                        Stopwatch watch = Stopwatch.StartNew(); long first = -1;
                        string archive = InstallerEngine.Download(feed, catalog.Archive, work, token, delegate(long done, long total)
                        {
                            if (first < 0) first = done;
                            // Elapsed time is floored at 0.1 s to keep early readings from
                            // dividing by almost zero.
                            double speed = Math.Max(0, done - first) / Math.Max(0.1, watch.Elapsed.TotalSeconds);
                            ReportDownload(done, total, speed);
                        });
                        Invoke(new Action(delegate { committing = true; }));
                        // The total is the catalog file count plus one, so the first file report
                        // starts the install phase at 250.
                        ReportInstallation(0, catalog.Files.Count + 1);
                        InstallerEngine.InstallPackage(archive, root, catalog, Core.Resource("endpoint.txt"), token, delegate(int done, int total, string path) { ReportInstallation(done, total); }, delegate(string text) { Report("Instalando o MU Solrovik", text, "Download concluído e verificado", 250, true); });
                        // Written only after InstallPackage returns. It records the installer
                        // version, the archive hash and the UTC completion time in round-trip
                        // format.
                        Core.AtomicText(Core.SafePath(root, ".solrovik/installation.json"), Core.Json().Serialize(new { installerVersion = "1.0.4", package = catalog.Archive.Sha256, completedAtUtc = DateTimeOffset.UtcNow.ToString("o") }));
                        Report("Finalizando sua instalação", "Removendo os arquivos temporários da instalação…", "Cliente instalado e verificado", 980, true);
                        // Cleanup failures are only logged. They do not turn a finished install
                        // into an error.
                        try { InstallerEngine.CleanupWork(root, catalog); }
                        catch (Exception exception) { Core.Log(root, exception); }
                        try { Core.CleanupState(root); }
                        catch (Exception exception) { Core.Log(root, exception); }
                    }
                    finally { mutex.ReleaseMutex(); mutex.Dispose(); }
                });
                // The install is reported as complete first, so that a shortcut note is not
                // overwritten by the completion text.
                ShowCompleted(root);
                // Shortcut failure is logged and noted in the detail text, but the install still
                // counts as complete.
                if (createShortcut)
                {
                    try { CreateShortcut(root); }
                    catch (Exception exception) { Core.Log(root, exception); detail.Text = "Cliente instalado. O atalho não pôde ser criado; abra o launcher na pasta do jogo."; }
                }
            }
            catch (OperationCanceledException) { Report("Download pausado", "Clique em CONTINUAR para retomar a instalação.", "Seu download foi preservado", bar.Value, true); start.Text = "CONTINUAR"; }
            catch (Exception exception) { Core.Log(root, exception); if (token.IsCancellationRequested) { Report("Download pausado", "Clique em CONTINUAR para retomar a instalação.", "Seu download foi preservado", bar.Value, true); start.Text = "CONTINUAR"; } else { Report("Não foi possível concluir", exception.GetBaseException().Message, "Verifique a conexão, a pasta e o espaço disponível.", bar.Value, true); start.Text = "TENTAR NOVAMENTE"; } }
            finally { committing = false; busy = false; start.Enabled = true; browse.Enabled = !finished; shortcut.Enabled = true; cancel.Enabled = true; if (!finished) cancel.Text = "SAIR"; source.Dispose(); if (closeRequested) Close(); }
        }

        /// <summary>
        /// Puts the form into its finished state. The shortcut checkbox is reused to mean "open the
        /// launcher on conclude", and the bar is set to full.
        /// </summary>
        private void ShowCompleted(string root)
        {
            committing = false; finished = true; folder.Text = root; start.Text = "CONCLUIR"; start.Enabled = true; cancel.Text = "FECHAR"; shortcut.Text = "Abrir o launcher ao concluir"; shortcut.Checked = true; shortcut.Enabled = true;
            Report("Instalação concluída", "O MU Solrovik está instalado. Clique em CONCLUIR para continuar.", "Tudo pronto  •  " + root, 1000, true);
        }

        private void Conclude()
        {
            if (!finished) return;
            // The launcher is started only if the box is checked, and the object it returns is
            // disposed at once. The form closes only when launching does not throw, so a failure
            // leaves it open for another try.
            try { if (shortcut.Checked) using (InstallerEngine.Launch(folder.Text)) {} Close(); }
            catch (Exception exception) { Report("Cliente instalado", "Não foi possível abrir o launcher: " + exception.Message, "Clique em CONCLUIR para tentar novamente.", 1000, true); }
        }

        public static void CreateShortcut(string root)
        {
            object shell = null;
            object link = null;
            try
            {
                // WScript.Shell is used through late-bound COM calls. The .lnk goes to the
                // all-users desktop and points at SolrovikLauncher.exe in the root.
                Type type = Type.GetTypeFromProgID("WScript.Shell");
                shell = Activator.CreateInstance(type);
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "MU Solrovik.lnk");
                link = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
                Type linkType = link.GetType();
                linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { Path.Combine(root, "SolrovikLauncher.exe") });
                linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { root });
                linkType.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "MU Solrovik - Launcher e atualizações" });
                linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            finally
            {
                // Both COM objects are released in the finally block, even when a property set or
                // Save throws.
                if (link != null) Marshal.FinalReleaseComObject(link);
                if (shell != null) Marshal.FinalReleaseComObject(shell);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The two bitmaps copied from resources belong to the form and are disposed with it.
            if (disposing) { if (art != null) art.Dispose(); if (emblem != null) emblem.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
