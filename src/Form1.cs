/*
 * Shows a borderless splash form that updates and then starts a companion application in the
 * sibling app folder. Load writes an installer stamp and shows the first image for the selected
 * language, then a one-second timer gives the splash time on screen before calling newVersion.
 * When newVersion reports a change, the package is downloaded asynchronously into memory, saved as
 * bratavex.zip, unpacked by 7za.exe, and Finish runs. Finish shows the final image, starts
 * bratavex.exe through cmd and closes the form, which ends the program. Finish is also reached
 * when no update is needed, when the tick handler's update step fails, and after a download error.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Collections.Specialized;

namespace miritra
{
    public class Form1 : Form
    {
        private IContainer components = null;
        /// <summary>
        /// Read once when the form is built, so marker files changed later have no effect on this
        /// run; Program.Language only returns "es", "en" or "pt", so one of the image branches
        /// always matches.
        /// </summary>
        String language = Program.Language;
        Process xapp = null;
        /// <summary>
        /// Counts timer ticks; only timer1_Tick uses it, to delay the update check.
        /// </summary>
        int counter = 0;
        public Form1()
        {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // Overwrites the stamp file on every start, so it always holds this fixed value.
            System.IO.File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + @"..\app\version_installer.txt", "20150623_1739");
            if (language == "es")
                pictureBox1.Image = Image.FromFile(AppDomain.CurrentDomain.BaseDirectory + @"1.png");

            if (language == "en")
                pictureBox1.Image = Image.FromFile(AppDomain.CurrentDomain.BaseDirectory + @"1en.png");

            if (language == "pt")
                pictureBox1.Image = Image.FromFile(AppDomain.CurrentDomain.BaseDirectory + @"1pt.png");

            // With the 1000 ms interval set in InitializeComponent, the update check starts on the
            // sixth tick.
            timer1.Enabled = true;
            timer1.Start();
        }

        /// <summary>
        /// Returns true when an update should be downloaded. It posts an empty form to the remote
        /// version file and parses the reply as an integer. It then compares that number with the
        /// one stored in ..\app\numero.txt, creating the file with "0" if it is absent. When the
        /// numbers differ, the remote file is copied over the local one before returning true.
        /// </summary>
        private Boolean newVersion()
        {
            Uri address = new Uri("http://updates.example:8080/soft/numero.txt");
            MyWebClient webClient = new MyWebClient();
            NameValueCollection data = new NameValueCollection();
            // Stays 0 when every attempt fails, so an unreachable server with a local "0" means no
            // update.
            int version = 0;
            try
            {
                byte[] resul = null;
                Boolean completo = false;
                int intentos = 0;
                // Each failed attempt adds one and sleeps a second; after the sixth failure
                // intentos is 6 (> 5) and the loop stops with resul still null. With MyWebClient's
                // 120 s timeout, the worst case is about 6 × 121 s of blocking on the UI thread.
                do
                {
                    try
                    {
                        resul = webClient.UploadValues(address, data);
                        completo = true;

                    }
                    catch
                    {
                        intentos++;
                        Thread.Sleep(1000);
                    }
                    if (intentos > 5)
                        completo = true;

                } while (!completo);

                if (resul != null)
                {
                    String resp = System.Text.Encoding.ASCII.GetString(resul);
                    // A non-numeric reply throws here and is reported by the catch below, leaving
                    // version at 0.
                    version = int.Parse(resp);
                }

            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(@"Error al verificar versión - " + ex.Message);
                System.IO.File.AppendAllText(AppDomain.CurrentDomain.BaseDirectory + @"miritra.log", "[ERROR start 1] - " + System.DateTime.Now.ToString() + " - " + ex.Message + "\r\n");
            }
            String configFile = AppDomain.CurrentDomain.BaseDirectory + @"..\app\numero.txt";
            if (!System.IO.File.Exists(configFile))
            {
                try
                {
                    System.IO.File.AppendAllText(configFile, "0");
                }
                catch (Exception ex)
                {
                    System.IO.File.AppendAllText(AppDomain.CurrentDomain.BaseDirectory + @"miritra.log", "[ERROR start 2] - " + System.DateTime.Now.ToString() + " - " + ex.Message + "\r\n");
                }
            }
            try
            {
                int olderVersion = int.Parse(System.IO.File.ReadAllText(configFile));

                if (version != olderVersion)
                {
                    // Replaces the stored number before the package download has started; download
                    // and extract failures undo this by deleting numero.txt.
                    webClient.DownloadFile(address.ToString(), configFile);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure to read, parse or download resets the stored number to "0" and still
                // asks for an update.
                System.IO.File.Delete(configFile);
                System.IO.File.AppendAllText(configFile, "0");
                return true;
            }
            return false;
        }

        private void LaunchApp()
        {

            try
            {
                // The relative ..\app path resolves against the launcher's own directory, so the
                // launcher must sit beside the app folder.
                String pathEXE = string.Concat(AppDomain.CurrentDomain.BaseDirectory, @"..\app\bratavex.exe");
                FireUpProcess(pathEXE, true, ProcessWindowStyle.Hidden);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("3");
                System.IO.File.AppendAllText(AppDomain.CurrentDomain.BaseDirectory + @"miritra.log", "[ERROR start 3] - " + System.DateTime.Now.ToString() + " - " + ex.Message + "\r\n");
            }
        }
        /// <summary>
        /// Starts path through "cmd /c" with the path quoted, so paths with spaces still work. The
        /// window style applies to the cmd window, not to the program it runs. Any exception from
        /// Start propagates to the caller. Otherwise the method returns true, and the process
        /// object is kept in xapp.
        /// </summary>
        public bool FireUpProcess(string path, bool enableRaisingEvents, ProcessWindowStyle windowStyle)
        {
            xapp = new Process();
            ProcessStartInfo _si = new ProcessStartInfo("cmd", @"/c""" + path + @"""");
            // Running from the exe's folder lets it find files next to it by relative path.
            _si.WorkingDirectory = Path.GetDirectoryName(path);
            _si.WindowStyle = windowStyle;
            xapp.EnableRaisingEvents = enableRaisingEvents;
            xapp.StartInfo = _si;
            xapp.Start();
            return true;
        }

        /// <summary>
        /// Runs 7za.exe to unpack bratavex.zip into ..\app: "x" keeps folder structure, "-y"
        /// answers yes to overwrite prompts, and "-o" must be followed directly by the output
        /// folder. Both paths are quoted. WaitForExit blocks the UI thread until extraction ends.
        /// </summary>
        private void MyExtract()
        {
            ProcessStartInfo proc = new ProcessStartInfo();
            String fuente = string.Empty;
            String destino = string.Empty;
            try
            {
                fuente = @"""" + AppDomain.CurrentDomain.BaseDirectory + @"..\app\bratavex.zip" + @"""";
                proc.FileName = AppDomain.CurrentDomain.BaseDirectory + @"7za.exe";
                destino = @"""" + AppDomain.CurrentDomain.BaseDirectory + @"..\app" + @"""";
                proc.Arguments = "x " + fuente + " -y -o" + destino;
                Process exec = Process.Start(proc);
                exec.WaitForExit();
                // If the archive put the resources DLL in the app root, it is moved into the en
                // subfolder. The old copy is deleted first because File.Move fails when the
                // destination exists.
                if (System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + @"..\app\BrataVex.resources.dll"))
                {
                    System.IO.File.Delete(AppDomain.CurrentDomain.BaseDirectory + @"..\app\en\BrataVex.resources.dll");
                    System.IO.File.Move(AppDomain.CurrentDomain.BaseDirectory + @"..\app\BrataVex.resources.dll",
                        AppDomain.CurrentDomain.BaseDirectory + @"..\app\en\BrataVex.resources.dll");
                }
            }
            catch (Exception ex)
            {
                // Removing the stored number makes the next run see "0", so the update is
                // attempted again.
                if (System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + @"..\app\numero.txt"))
                    System.IO.File.Delete(AppDomain.CurrentDomain.BaseDirectory + @"..\app\numero.txt");
                System.IO.File.AppendAllText(AppDomain.CurrentDomain.BaseDirectory + @"miritra.log", "[ERROR start 4] - " + System.DateTime.Now.ToString() + @" - Error al intentar descomprimir - " + fuente + @" - " + proc.FileName + @" - " + destino + " - " + ex.Message + "\r\n");
            }
        }


        private void se_ExtractionFinished(object sender, EventArgs e)
        {
            System.Windows.Forms.MessageBox.Show("listo");
        }

        /// <summary>
        /// Only the address is passed to the download. Progress and completion events are raised
        /// back on the UI thread, because the call is made from it.
        /// </summary>
        private void DescargarArchivo(string ficFTP, string user, string pass, string dirLocal)
        {
            WebClient wc = new WebClient();
            wc.DownloadProgressChanged += new DownloadProgressChangedEventHandler(client_DownloadProgressChanged);
            wc.DownloadDataCompleted += new DownloadDataCompletedEventHandler(client_DownloadDataCompleted);
            wc.DownloadDataAsync(new Uri(ficFTP));
        }

        private void client_DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            // A cancelled download does nothing, leaving the form open without launching the app.
            if (!e.Cancelled)
            {
                if (language == "es")
                    pictureBox1.Image = Image.FromFile(AppDomain.CurrentDomain.BaseDirectory + @"3.png");

                if (language == "en")
                    pictureBox1.Image = Image.FromFile(AppDomain.CurrentDomain.BaseDirectory + @"3en.png");

                if (language == "pt")
                    pictureBox1.Image = Image.FromFile(AppDomain.CurrentDomain.BaseDirectory + @"3pt.png");

                // Pumps messages so the new image paints before the blocking extraction.
                Application.DoEvents();
                Application.DoEvents();
                if (e.Error == null)
                {
                    System.IO.File.WriteAllBytes(AppDomain.CurrentDomain.BaseDirectory + @"..\app\bratavex.zip", e.Result);
                    MyExtract();
                }
                else
                {
                    // Deletes the stored number so the failed update is retried on the next start;
                    // Finish still launches whatever version is installed.
                    System.IO.File.Delete(AppDomain.CurrentDomain.BaseDirectory + @"..\app\numero.txt");
                    System.IO.File.AppendAllText(AppDomain.CurrentDomain.BaseDirectory + @"miritra.log", "[ERROR start 4] - " + System.DateTime.Now.ToString() + " - " + e.Error.Message + "\r\n");
                }
                Finish();
            }
        }

        /// <summary>
        /// Copies bratavex.zip from the launcher folder into ..\app and gunzips it to
        /// bratavex.zip.txt. File.Copy without overwrite throws if the target already exists.
        /// </summary>
        private void MyExtract2()
        {
            String source = AppDomain.CurrentDomain.BaseDirectory + @"bratavex.zip";
            String dest = AppDomain.CurrentDomain.BaseDirectory + @"..\app\bratavex.zip";
            System.IO.File.Copy(source,dest);
            UncompressFile(dest);
        }

        /// <summary>
        /// Gzips the whole file into path + ".gz", reading it in a single buffer sized to its
        /// length.
        /// </summary>
        public static void CompressFile(string path)
        {
            FileStream sourceFile = File.OpenRead(path);
            FileStream destFile = File.Create(path + ".gz");

            byte[] buffer = new byte[sourceFile.Length];
            sourceFile.Read(buffer, 0, buffer.Length);

            using (GZipStream output = new GZipStream(destFile,
                CompressionMode.Compress))
            {
                Console.WriteLine("Compressing {0} to {1}.", sourceFile.Name, destFile.Name, false);

                output.Write(buffer, 0, buffer.Length);
            }
            sourceFile.Close();
            destFile.Close();
        }

        /// <summary>
        /// Gunzips path into path + ".txt" in 4096-byte chunks until Read returns 0.
        /// </summary>
        public static void UncompressFile(string path)
        {
            FileStream sourceFile = File.OpenRead(path);
            FileStream destFile = File.Create(path + ".txt");

            byte[] buffer = new byte[4096];
            int bytesRead;
            using (destFile)
            using (GZipStream input = new GZipStream(sourceFile,
                CompressionMode.Decompress, false))
            {
                Console.WriteLine("Decompressing {0} to {1}.", sourceFile.Name,
                    destFile.Name);

                while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
                    destFile.Write(buffer, 0, bytesRead);
            }

            sourceFile.Close();
            destFile.Close();
        }

        private void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {

        }

        private void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // ProgressPercentage runs 0–100, matching the bar's default range.
            progressBar1.Value = e.ProgressPercentage;
        }


        /// <summary>
        /// The first five ticks only count. On the sixth, the timer is stopped before any blocking
        /// work, so the DoEvents calls cannot dispatch another Tick and restart the check.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            try
            {
                counter++;
                //ESPERAMOS SOLO 5 SEGUNDOS
                if (counter > 5)
                {
                    timer1.Stop();
                    timer1.Enabled = false;
                    // Shows the form normally and in the taskbar while the update runs.
                    this.WindowState = FormWindowState.Normal;
                    this.ShowInTaskbar = true;
                    Application.DoEvents();
                    Application.DoEvents();
                    Application.DoEvents();
                    try
                    {
                        if (newVersion())
                        {
                            if (language == "es")
                                pictureBox1.Image = Image.FromFile(AppDomain.CurrentDomain.BaseDirectory + @"2.png");

                            if (language == "en")
                                pictureBox1.Image = Image.FromFile(AppDomain.CurrentDomain.BaseDirectory + @"2en.png");

                            if (language == "pt")
                                pictureBox1.Image = Image.FromFile(AppDomain.CurrentDomain.BaseDirectory + @"2pt.png");
                            progressBar1.Visible = true;
                            
                            Application.DoEvents();
                            Application.DoEvents();
                            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory + @"..\app");
                            // The method returns right after starting the asynchronous download;
                            // client_DownloadDataCompleted continues the flow, so Finish is not
                            // called here.
                            DescargarArchivo("http://updates.example:8080/soft/package.zip", "USER_PLACEHOLDER", "PASSWORD_PLACEHOLDER", AppDomain.CurrentDomain.BaseDirectory);
                        }
                        else
                            Finish();
                    }
                    catch (Exception ex)
                    {
                        System.IO.File.AppendAllText(AppDomain.CurrentDomain.BaseDirectory + @"miritra.log", "[ERROR start 25] - " + System.DateTime.Now.ToString() + " - " + ex.Message + "\r\n");
                        Finish();
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("5");
                System.IO.File.AppendAllText(AppDomain.CurrentDomain.BaseDirectory + @"miritra.log", "[ERROR start 5] - " + System.DateTime.Now.ToString() + " - " + ex.Message + "\r\n");
                System.Windows.Forms.MessageBox.Show(ex.Message);
                this.Close();
            }
        }

        /// <summary>
        /// Every path that launches the app passes through here. Closing the main form ends
        /// Application.Run, so nothing runs after this.
        /// </summary>
        private void Finish()
        {
            if (language == "es")
                pictureBox1.Image = Image.FromFile(AppDomain.CurrentDomain.BaseDirectory + @"4.png");

            if (language == "en")
                pictureBox1.Image = Image.FromFile(AppDomain.CurrentDomain.BaseDirectory + @"4en.png");

            if (language == "pt")
                pictureBox1.Image = Image.FromFile(AppDomain.CurrentDomain.BaseDirectory + @"4pt.png");

            Application.DoEvents();
            Application.DoEvents();
            LaunchApp();
            this.Close();
        }

        /// <summary>
        /// Its 1000 ms interval and Tick handler are set in InitializeComponent.
        /// </summary>
        private System.Windows.Forms.Timer timer1;

        /// <summary>
        /// AutoSize lets each language image set the control's size.
        /// </summary>
        private System.Windows.Forms.PictureBox pictureBox1;



        private ProgressBar progressBar1;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Location = new System.Drawing.Point(22, 14);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(290, 265);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(47, 299);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(244, 23);
            this.progressBar1.TabIndex = 1;
            this.progressBar1.Visible = false;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(335, 334);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Don Mate";
            this.TransparencyKey = System.Drawing.SystemColors.Control;
            this.Load += new System.EventHandler(this.Form1_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }


        #endregion
    }
}
