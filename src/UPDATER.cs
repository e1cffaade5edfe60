/*
 * Updates an application in place from a WinForms dialog that starts as soon as it is shown. It
 * removes a previous updater folder, copies the install folder into a backup, and deletes the old
 * files. It then downloads a zip from the configured URL, extracts it and copies its contents over
 * the folder, cleans up, and launches the new loader. Each step is awaited in a fixed order from
 * one handler, and a label and progress bar report each stage. If any step throws, files are
 * copied back from the backup, but only once the backup has been completed.
 */
using MetroFramework;
using MetroFramework.Controls;
using MetroFramework.Forms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Snake_UPDATER
{
    public class UPDATER : MetroForm
    {
        /// <summary>
        /// Every other path is built under this directory, so the update always targets the folder
        /// the updater's executable runs from.
        /// </summary>
        private readonly string AppFolder = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string BackupFolder;
        private readonly string OldUpdaterFolder;
        private readonly string ZipFilePath;
        private readonly string ExtractPath;
        /// <summary>
        /// Set only after the backup copy finishes, so a failure before or during the backup makes
        /// the restore step skip a backup that could be partial.
        /// </summary>
        private bool BackupCreated;

        private MetroLabel LabelStatus;
        private MetroProgressBar ProgressBarUpdate;

        private IContainer components = null;

        public UPDATER()
        {
            InitializeComponent();
            BackupFolder = Path.Combine(AppFolder, "Backup_OldVersion");
            OldUpdaterFolder = Path.Combine(AppFolder, "SNAKE UPDATER");
            ZipFilePath = Path.Combine(AppFolder, "UpdateSnakeLoader.zip");
            ExtractPath = Path.Combine(AppFolder, "Snake-Loader-main");
            // Starting on Shown rather than in the constructor lets the window paint before the
            // file work begins.
            Shown += (s, e) => StartUpdateProcess();
        }

        /// <summary>
        /// This is async void and the Shown handler's entry point, so exceptions must be caught
        /// here; the catch receives any exception thrown by the awaited steps.
        /// </summary>
        private async void StartUpdateProcess()
        {
            try
            {
                ProgressBarUpdate.Value = 0;
                await RemoveOldUpdater();
                await HandleBackup();
                await CleanInstallationFolder();
                await DownloadRepo();
                await ExtractAndInstallUpdate();
                await FinalizeUpdate();
            }
            catch (Exception ex)
            {
                // Restore copies backed-up files over the current ones but does not delete files
                // that came from the new version.
                await RestoreBackup();
                UpdateStatus("Erreur lors de la mise à jour, le backup a été restauré.", Color.Red);
                MessageBox.Show($"Erreur lors du lancement de la nouvelle mise à jour.\nLe backup a été restauré.\nVeuillez réessayer ultérieurement.\n{ex.Message}", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async Task RemoveOldUpdater()
        {
            if (Directory.Exists(OldUpdaterFolder))
            {
                UpdateStatus("Ancien UPDATER détecté, suppression en cours...", Color.Snow);
                await Task.Delay(1000);
                Directory.Delete(OldUpdaterFolder, true);
                UpdateStatus("Ancien UPDATER supprimé.", Color.Green);
                await Task.Delay(1000);
            }
        }

        /// <summary>
        /// Any earlier backup is deleted first, so only one backup exists and it always reflects
        /// the installation just before this run.
        /// </summary>
        private async Task HandleBackup()
        {
            if (Directory.Exists(BackupFolder))
            {
                UpdateStatus("Ancien backup détecté, suppression en cours...", Color.Snow);
                UpdateProgress(10);
                await Task.Delay(1000);
                Directory.Delete(BackupFolder, true);
                UpdateStatus("Ancien backup supprimé.", Color.Green);
                UpdateProgress(20);
                await Task.Delay(1000);
            }

            UpdateStatus("Création du backup en cours...", Color.Snow);
            UpdateProgress(30);
            await Task.Delay(1000);

            await BackupInstallation();
            BackupCreated = true;

            UpdateStatus("Backup terminé avec succès.", Color.Green);
            UpdateProgress(100);
            await Task.Delay(1000);
        }

        /// <summary>
        /// The copy runs synchronously on the calling thread, and the trailing await only satisfies
        /// the async signature. Entries whose path contains the backup folder are skipped so the
        /// backup is not copied into itself.
        /// </summary>
        private async Task BackupInstallation()
        {
            Directory.CreateDirectory(BackupFolder);
            UpdateProgress(40);

            string[] files = Directory.GetFiles(AppFolder, "*", SearchOption.TopDirectoryOnly)
                                      .Where(file => !file.Contains(BackupFolder))
                                      .ToArray();

            string[] directories = Directory.GetDirectories(AppFolder, "*", SearchOption.TopDirectoryOnly)
                                            .Where(dir => !dir.Contains(BackupFolder))
                                            .ToArray();

            foreach (string filePath in files)
            {
                File.Copy(filePath, Path.Combine(BackupFolder, Path.GetFileName(filePath)), true);
            }

            foreach (string dirPath in directories)
            {
                CopyDirectory(dirPath, Path.Combine(BackupFolder, Path.GetFileName(dirPath)));
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Individual delete failures are reported on the label but not rethrown, so cleanup
        /// continues and the update proceeds over whatever remains.
        /// </summary>
        private async Task CleanInstallationFolder()
        {
            UpdateStatus("Nettoyage des anciens fichiers...", Color.Snow);
            ProgressBarUpdate.Value = 0;
            await Task.Delay(1000);

            string[] filesToKeep = { "unins000.dat", "unins000.exe" };

            // Exclusion is a case-sensitive substring test on the full path, not just the file
            // name; only the two uninstaller files are matched by name, ignoring case.
            var files = Directory.GetFiles(AppFolder, "*", SearchOption.AllDirectories)
                                 .Where(file => !file.Contains("UPDATER") && !file.Contains("Backup_OldVersion") &&
                                               !filesToKeep.Contains(Path.GetFileName(file), StringComparer.OrdinalIgnoreCase))
                                 .ToArray();

            foreach (var file in files)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    UpdateStatus($"Erreur suppression fichier : {ex.Message}", Color.Red);
                }
            }

            // Only top-level directories are listed here, each removed recursively. This also
            // removes any extraction folder left from an earlier run before the new zip is
            // extracted.
            var directories = Directory.GetDirectories(AppFolder)
                                       .Where(dir => !dir.Contains("UPDATER") && !dir.Contains("Backup_OldVersion"))
                                       .ToArray();

            foreach (var dir in directories)
            {
                try
                {
                    Directory.Delete(dir, true);
                }
                catch (Exception ex)
                {
                    UpdateStatus($"Erreur suppression dossier : {ex.Message}", Color.Red);
                }
            }
        }

        private async Task DownloadRepo()
        {
            try
            {
                ProgressBarUpdate.Value = 0;
                UpdateStatus("Téléchargement de la mise à jour en cours...", Color.Snow);

                using (HttpClient client = new HttpClient())
                {
                    // The whole response body is buffered in memory before being written. The URL
                    // comes from the UpdateUrl app setting.
                    byte[] fileBytes = await client.GetByteArrayAsync(System.Configuration.ConfigurationManager.AppSettings["UpdateUrl"]);
                    File.WriteAllBytes(ZipFilePath, fileBytes);
                }

                UpdateStatus("Mise à jour téléchargée avec succès.", Color.Green);
                UpdateProgress(100);
                await Task.Delay(1000);
            }
            catch (Exception ex)
            {
                // Wrapping keeps only the original message, and the rethrow sends control to the
                // restore path in StartUpdateProcess.
                throw new Exception("Erreur lors du téléchargement : " + ex.Message);
            }
        }

        private async Task RestoreBackup()
        {
            if (!BackupCreated) return;
            foreach (var file in Directory.GetFiles(BackupFolder, "*", SearchOption.AllDirectories))
            {
                // The relative path is found by cutting the backup folder and its separator. For
                // example, Backup_OldVersion\data\x.txt under the app folder maps back to
                // data\x.txt under the app folder.
                string destinationPath = Path.Combine(AppFolder, file.Substring(BackupFolder.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                try
                {
                    File.Copy(file, destinationPath, true);
                }
                catch (Exception ex)
                {
                    UpdateStatus($"Erreur restauration fichier : {ex.Message}", Color.Red);
                }
            }

            await Task.Delay(1000);
        }

        private async Task ExtractAndInstallUpdate()
        {
            UpdateStatus("Extraction de la mise à jour...", Color.Snow);
            // The zip must contain a top-level Snake-Loader-main folder, because ExtractPath is
            // built on that name and every following copy reads from it.
            System.IO.Compression.ZipFile.ExtractToDirectory(ZipFilePath, AppFolder);
            DirectoryInfo extractedFolder = new DirectoryInfo(ExtractPath);

            foreach (var file in extractedFolder.GetFiles("*", SearchOption.AllDirectories))
            {
                string relativePath = file.FullName.Substring(ExtractPath.Length + 1);
                string destinationPath = Path.Combine(AppFolder, relativePath);

                // Files whose destination path contains UPDATER are not copied, so those files
                // from the update stay only in the extracted folder, which FinalizeUpdate deletes.
                if (!destinationPath.Contains("UPDATER"))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                    file.CopyTo(destinationPath, true);
                }
            }

            UpdateStatus("Fichiers mis à jour.", Color.Green);
            await Task.Delay(1000);
        }

        private async Task FinalizeUpdate()
        {
            // The extracted folder and the zip are removed before the loader starts. If
            // Process.Start throws, the catch in StartUpdateProcess still restores the backup over
            // the new files.
            Directory.Delete(ExtractPath, true);
            File.Delete(ZipFilePath);

            UpdateStatus("Mise à jour terminée.", Color.Green);
            await Task.Delay(2000);

            System.Diagnostics.Process.Start(Path.Combine(AppFolder, "Snake Loader.exe"));
            Application.Exit();
        }

        /// <summary>
        /// Only files are enumerated, so empty subdirectories of the source are not recreated,
        /// apart from the top destination folder.
        /// </summary>
        private void CopyDirectory(string sourceDir, string destinationDir)
        {
            Directory.CreateDirectory(destinationDir);
            foreach (string file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                string relativePath = file.Substring(sourceDir.Length + 1);
                string destinationPath = Path.Combine(destinationDir, relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                File.Copy(file, destinationPath, true);
            }
        }

        private void UpdateStatus(string text, Color color)
        {
            // Invoke runs the update on the label's UI thread and waits for it to finish.
            LabelStatus.Invoke(new Action(() =>
            {
                LabelStatus.Text = text;
                LabelStatus.ForeColor = color;
            }));
        }

        private void UpdateProgress(int value)
        {
            // Values above 100 are clamped to 100, while lower values pass through unchanged.
            ProgressBarUpdate.Invoke(new Action(() => ProgressBarUpdate.Value = Math.Min(value, 100)));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The form has no control box and is hidden from the taskbar. It stays up until
        /// FinalizeUpdate exits the application or the error message has been shown.
        /// </summary>
        private void InitializeComponent()
        {
            this.LabelStatus = new MetroFramework.Controls.MetroLabel();
            this.ProgressBarUpdate = new MetroFramework.Controls.MetroProgressBar();
            this.SuspendLayout();
            // 
            // LabelStatus
            // 
            this.LabelStatus.AutoSize = true;
            this.LabelStatus.CustomForeColor = true;
            this.LabelStatus.FontWeight = MetroFramework.MetroLabelWeight.Regular;

            this.LabelStatus.Location = new System.Drawing.Point(25, 160);
            this.LabelStatus.Name = "LabelStatus";
            this.LabelStatus.Size = new System.Drawing.Size(79, 19);
            this.LabelStatus.TabIndex = 0;
            this.LabelStatus.Text = "LabelStatus";
            this.LabelStatus.Theme = MetroFramework.MetroThemeStyle.Dark;
            // 
            // ProgressBarUpdate
            // 
            this.ProgressBarUpdate.Location = new System.Drawing.Point(25, 100);
            this.ProgressBarUpdate.Name = "ProgressBarUpdate";
            this.ProgressBarUpdate.Size = new System.Drawing.Size(550, 25);
            this.ProgressBarUpdate.Style = MetroFramework.MetroColorStyle.Green;
            this.ProgressBarUpdate.TabIndex = 1;
            this.ProgressBarUpdate.Theme = MetroFramework.MetroThemeStyle.Dark;
            // 
            // UPDATER
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(600, 200);
            this.ControlBox = false;
            this.Controls.Add(this.ProgressBarUpdate);
            this.Controls.Add(this.LabelStatus);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UPDATER";
            this.Resizable = false;
            this.ShadowType = MetroFramework.Forms.MetroForm.MetroFormShadowType.None;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Style = MetroFramework.MetroColorStyle.Green;
            this.Text = "UPDATER";
            this.Theme = MetroFramework.MetroThemeStyle.Dark;
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
