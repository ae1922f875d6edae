/*
 * A tray-resident Windows Forms window that opens a Postgres connection on load and shows its
 * host, database and program name. It then builds the owner record, retrying only on socket
 * errors, and starts two timers. The main timer runs, and the manual button reuses, a cycle that
 * is refused while the database reports a communication in progress: otherwise it logs, sends
 * invoices, queries their status and checks partner tax numbers. The presence timer reports
 * through pc that the program is running. Errors go to MultiDebug and Fendalor's two error logs,
 * plus a message box on developer machines.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

using Soltetor.OnlineSzamla.Data.Base;
using Soltetor.OnlineSzamla.Data.V2;
using Soltetor.Utils;


namespace OnlineSzamla.V2
{
	public class FormMain : Form
	{
		/// <summary>
		/// Created in FormMain_Load; every timer and button handler passes it on.
		/// </summary>
		private PostgresConnection pc = null;
		/// <summary>
		/// Set only after a connection attempt succeeds, so the error logging in FormMain_Load
		/// passes it while it is still null.
		/// </summary>
		private Tulajdonos tulajdonos = null;

		private System.Windows.Forms.Button AdoszamButton;
		private System.Windows.Forms.Label labelDatabase;
		private System.Windows.Forms.Label labelDatabaseCaption;
		private System.Windows.Forms.Label labelHost;
		private System.Windows.Forms.Label labelHostCaption;
		private System.Windows.Forms.Button buttonKuldes;
		private System.Windows.Forms.TextBox textBoxEredmeny;
		private System.Windows.Forms.Timer timerMain;
		private System.Windows.Forms.Timer timerJelenlet;
		private System.Windows.Forms.NotifyIcon notifyIconMain;
		private System.Windows.Forms.ContextMenuStrip contextMenuStripSmallIcon;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemRestore;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemExit;
		private System.Windows.Forms.Label labelProgram;
		private System.Windows.Forms.Label labelProgramCaption;
		private System.ComponentModel.IContainer components = null;

		public FormMain()
		{
			InitializeComponent();

			SetWindow();
		}

		/// <summary>
		/// Any setup failure closes the window before either timer starts, and FormMain_FormClosing
		/// relies on that so the close is not cancelled.
		/// </summary>
		private void FormMain_Load(object sender, EventArgs e)
		{
			try
			{
				pc = new PostgresConnection();
				labelHost.Text = pc.Host;
				labelDatabase.Text = pc.Database;
				labelProgram.Text = pc.MainProgramName;

				MultiDebug.Init(pc.Database);
			}
			catch (Exception ex)
			{
				MultiDebug.WriteException(ex);
				Fendalor.FendalorHibaNaplozas(tulajdonos,
					String.Format("FormMain:198: {0} Message : {1} Detail: {2}", ex.GetType().Name, ex.Message, ex.StackTrace.ToString()));
				Fendalor.HibaNaplozas(pc, String.Format("{0} Message : {1}", ex.GetType().Name, ex.Message));
				Close();
				return;
			}

			// Only a SocketException (Npgsql throws it as the inner exception) is retried: at most
			// 5 attempts, 10 s apart, so up to 40 s of waiting on the UI thread. Any other error
			// closes at once.
			var cntTry = 1;

			// The loop ends only when this becomes true or a catch returns after Close().
			var connected = false;
			do
			{
				try
				{
					MultiDebug.WriteInfo(String.Format("Kapcsolódási kísérlet a szerverhez, {0}.", cntTry));
					tulajdonos = new Tulajdonos(pc);
					// This runs inside the same try, so its exceptions are sorted into the retry
					// and close branches exactly like connection errors.
					Directories.CreateXMLDirectory();
					connected = true;
				}
				catch (Exception ex) when (ex is System.Net.Sockets.SocketException || ex.InnerException is System.Net.Sockets.SocketException)
				{
					MultiDebug.WriteException(ex);
					Fendalor.FendalorHibaNaplozas(tulajdonos,
						String.Format("FormMain:224: {0} Message : {1} Detail: {2}", ex.GetType().Name, ex.Message, ex.StackTrace.ToString()));
					Fendalor.HibaNaplozas(pc, String.Format("{0} Message : {1}", ex.GetType().Name, ex.Message));

					cntTry++;
					if (cntTry <= 5)
						System.Threading.Thread.Sleep(10000);
					else
					{
						MultiDebug.WriteError("A program végzetes kapcsolódási hiba miatt leáll.");
						Close();
						return;
					}
				}
				catch (Exception ex)
				{
					MultiDebug.WriteException(ex);
					Fendalor.FendalorHibaNaplozas(tulajdonos,
						String.Format("FormMain:247: {0} Message : {1} Detail: {2}", ex.GetType().Name, ex.Message, ex.StackTrace.ToString()));
					Fendalor.HibaNaplozas(pc, String.Format("{0} Message : {1}", ex.GetType().Name, ex.Message));
					Close();
					return;
				}
			} while (connected == false);

			MultiDebug.WriteInfo("A program elindult");

			var navParam = new NavParameter(pc);

			// The value is in seconds, and 0 turns periodic sending off. For example 300 gives
			// 300000 ms.
			if (navParam.RepeatTimer != 0)
			{
				timerMain.Interval = navParam.RepeatTimer * 1000;
				timerMain.Start();
			}

			// The first presence report comes 5 s after startup, and timerJelenlet_Tick then
			// lengthens the interval to 30 s.
			timerJelenlet.Interval = 5000;
			timerJelenlet.Start();
		}

		/// <summary>
		/// On non-developer machines the window starts minimized and out of the taskbar, so only
		/// the tray icon's menu reaches it.
		/// </summary>
		private void SetWindow()
		{
			if (!MultiEnvironment.IsDeveloperMachine())
			{
				ShowInTaskbar = false;
				MinimizeBox = false;
				WindowState = FormWindowState.Minimized;
			}
		}

		/// <summary>
		/// Passed as a callback to InvoiceManager and TaxPayerManager, so their progress lands both
		/// in the debug log and in the text box.
		/// </summary>
		private void LogInfo(string message)
		{
			MultiDebug.WriteInfo(message);
			textBoxEredmeny.AppendText($"{message} {Environment.NewLine}");
		}

		private void LogException(Exception ex)
		{
			MultiDebug.WriteException(ex);
			Fendalor.FendalorHibaNaplozas(tulajdonos,
				String.Format("FormMain:77: {0} Message : {1} Detail: {2}", ex.GetType().Name, ex.Message, ex.StackTrace.ToString()));
			Fendalor.HibaNaplozas(pc, String.Format("{0} Message : {1}", ex.GetType().Name, ex.Message));
			if (MultiEnvironment.IsDeveloperMachine())
			{
				MultiMessageBox.MsgError(ex.ToString());
			}
		}

		/// <summary>
		/// Returns null when the error body cannot be read, and callers then log the web error
		/// itself instead.
		/// </summary>
		private GeneralErrorResponse GetWebErrorResponse(WebException ex)
		{
			GeneralErrorResponse webError = null;
			try
			{
				webError = ex.GetWebErrorResponse();
			}
			catch (System.NullReferenceException nullEx)
			{
				LogException(nullEx);
			}
			catch (Exception e)
			{
				LogException(e);
			}
			return webError;
		}

		/// <summary>
		/// Exceptions are swallowed here so that timerMain_Tick still goes on to Fogadas after a
		/// failed send. A readable server error body is shown and written to file, and anything
		/// else gets full logging.
		/// </summary>
		private void Kuldes()
		{
			try
			{
				var invoiceManager = new InvoiceManager(pc, LogInfo);
				invoiceManager.SzamlakKuldese();
				LogInfo("A számlák küldése megtörtént!");
			}
			catch (WebException webException)
			{
				var webError = GetWebErrorResponse(webException);
				if (webError != null)
				{
					// No newline is added, so the next output continues on the same line.
					textBoxEredmeny.AppendText(webError.result.message);
					webError.LogErrorToFile();
				}
				else
					LogException(webException);
			}
			catch (Exception e)
			{
				LogException(e);
			}
		}

		/// <summary>
		/// The message box appears even when the cycle was refused or failed, because
		/// timerMain_Tick catches every exception itself.
		/// </summary>
		private void buttonKuldes_Click(object sender, EventArgs e)
		{
			timerMain_Tick(sender, e);
			MultiDebug.WriteInfo("A számlák kézi küldése / üzenetek fogadása megtörtént!");
			MultiMessageBox.MsgInfo("A számlák kézi küldése / üzenetek fogadása megtörtént!");
		}

		/// <summary>
		/// Same error handling as Kuldes, except that the server error body is only shown, not
		/// written to file.
		/// </summary>
		private void Fogadas()
		{
			try
			{
				var invoiceManager = new InvoiceManager(pc, LogInfo);
				invoiceManager.SzamlakAllapotanakLekerdezese();
				LogInfo("A számlák állapotának lekérdezése megtörtént!");
			}
			catch (WebException webException)
			{
				var webError = GetWebErrorResponse(webException);
				if (webError != null)
				{
					textBoxEredmeny.AppendText(webError.result.message);
				}
				else
					LogException(webException);
			}
			catch (Exception e)
			{
				LogException(e);
			}
		}

		/// <summary>
		/// The timer is stopped for the whole cycle so no tick fires while it runs, and restarting
		/// it makes the next interval count from the cycle's end.
		/// </summary>
		private void timerMain_Tick(object sender, EventArgs e)
		{
			// With periodic sending off the timer never ran, and a manual run leaves it off.
			var timerMainRunning = timerMain.Enabled;
			try
			{
				timerMain.Stop();

				// Any non-zero count refuses the run and only writes a notice to the text box.
				var cOnlineSzamlaKuldoProgramKommunikacioFolyamatban = Fendalor.OnlineSzamlaKuldoProgramKommunikacioFolyamatban(pc);

				if (cOnlineSzamlaKuldoProgramKommunikacioFolyamatban == 0)
				{
					Directories.CreateXMLDirectory();
					// The start mark is written before any logging or sending takes place.
					Fendalor.OnlineSzamlaKuldoProgramKommunikacioKezdetJelzo(pc);

					textBoxEredmeny.AppendText(@"Fendalor naplózás indul!" + Environment.NewLine);
					Fendalor.FendalorNaplozas(pc, tulajdonos);

					textBoxEredmeny.AppendText(@"Számlák küldése indul!" + Environment.NewLine);
					Kuldes();

					textBoxEredmeny.AppendText(@"Számlák fogadása indul!" + Environment.NewLine);
					Fogadas();

					// Unlike the two steps before it, this call has no handler of its own, so its
					// exceptions reach the catch below.
					TaxPayerManager.PartnerAdoszamokEllenorzese(pc, LogInfo);
				}
				else
				{
					textBoxEredmeny.AppendText(@"Az indítás nem lehetséges! (nem régen indult egy kommunikációs folyamat)" + Environment.NewLine);
				}
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
			finally
			{
				if (timerMainRunning)
					timerMain.Start();
			}
		}

		/// <summary>
		/// Restarting in the finally block keeps the presence reports going even after a failed
		/// report.
		/// </summary>
		private void timerJelenlet_Tick(object sender, EventArgs e)
		{
			try
			{
				timerJelenlet.Stop();

				timerJelenlet.Interval = 30000;

				Fendalor.OnlineSzamlaKuldoProgramMukodesJelzo(pc);
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
			finally
			{
				timerJelenlet.Start();
			}
		}

		private void toolStripMenuItemRestore_Click(object sender, EventArgs e)
		{
			Show();
			WindowState = FormWindowState.Normal;
			BringToFront();
		}

		private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (MultiEnvironment.IsDeveloperMachine())
			{
				// On developer machines the window closes normally.
				return;
			}

			// On non-developer machines, closing the window only hides it. The program ends
			// through the tray menu's exit, whose close reason is not cancelled here, or when
			// startup fails: the heartbeat timer starts only once startup has succeeded.
			if (e.CloseReason == CloseReason.UserClosing && timerJelenlet.Enabled)
			{
				e.Cancel = true;
				Hide();
			}
		}

		private void FormMain_FormClosed(object sender, FormClosedEventArgs e)
		{
			// Removing the tray icon here keeps it from lingering after the window is gone.
			notifyIconMain.Visible = false;
			notifyIconMain.Dispose();
		}

		private void toolStripMenuItemExit_Click(object sender, EventArgs e)
		{
			// Mono's Application.Exit raises no FormClosed, so the tray icon goes here too.
			notifyIconMain.Dispose();
			Application.Exit();
		}

		private void AdoszamButton_Click(object sender, EventArgs e)
		{
			// Runs only the tax-number check, without the in-progress guard or any exception
			// handling of its own.
			TaxPayerManager.PartnerAdoszamokEllenorzese(pc, LogInfo);
		}

		private void labelHost_Click( object sender, EventArgs e)
		{

		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The timers, tray icon and context menu are created in the components container, so the
		/// Dispose method above releases them together with it.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
			this.AdoszamButton = new System.Windows.Forms.Button();
			this.labelDatabase = new System.Windows.Forms.Label();
			this.labelDatabaseCaption = new System.Windows.Forms.Label();
			this.labelHost = new System.Windows.Forms.Label();
			this.labelHostCaption = new System.Windows.Forms.Label();
			this.buttonKuldes = new System.Windows.Forms.Button();
			this.textBoxEredmeny = new System.Windows.Forms.TextBox();
			this.timerMain = new System.Windows.Forms.Timer(this.components);
			this.timerJelenlet = new System.Windows.Forms.Timer(this.components);
			this.notifyIconMain = new System.Windows.Forms.NotifyIcon(this.components);
			this.contextMenuStripSmallIcon = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.toolStripMenuItemRestore = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.toolStripMenuItemExit = new System.Windows.Forms.ToolStripMenuItem();
			this.labelProgram = new System.Windows.Forms.Label();
			this.labelProgramCaption = new System.Windows.Forms.Label();
			this.contextMenuStripSmallIcon.SuspendLayout();
			this.SuspendLayout();
			// 
			// AdoszamButton
			// 
			this.AdoszamButton.Location = new System.Drawing.Point(280, 16);
			this.AdoszamButton.Name = "AdoszamButton";
			this.AdoszamButton.Size = new System.Drawing.Size(75, 23);
			this.AdoszamButton.TabIndex = 14;
			this.AdoszamButton.Text = "Adószám";
			this.AdoszamButton.UseVisualStyleBackColor = true;
			this.AdoszamButton.Click += new System.EventHandler(this.AdoszamButton_Click);
			// 
			// labelDatabase
			// 
			this.labelDatabase.AutoSize = true;
			this.labelDatabase.Location = new System.Drawing.Point(79, 55);
			this.labelDatabase.Name = "labelDatabase";
			this.labelDatabase.Size = new System.Drawing.Size(81, 13);
			this.labelDatabase.TabIndex = 13;
			this.labelDatabase.Text = "DatabaseName";
			// 
			// labelDatabaseCaption
			// 
			this.labelDatabaseCaption.AutoSize = true;
			this.labelDatabaseCaption.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
			this.labelDatabaseCaption.Location = new System.Drawing.Point(19, 55);
			this.labelDatabaseCaption.Name = "labelDatabaseCaption";
			this.labelDatabaseCaption.Size = new System.Drawing.Size(56, 13);
			this.labelDatabaseCaption.TabIndex = 12;
			this.labelDatabaseCaption.Text = "Database:";
			// 
			// labelHost
			// 
			this.labelHost.AutoSize = true;
			this.labelHost.Location = new System.Drawing.Point(79, 42);
			this.labelHost.Name = "labelHost";
			this.labelHost.Size = new System.Drawing.Size(57, 13);
			this.labelHost.TabIndex = 11;
			this.labelHost.Text = "HostName";
			this.labelHost.Click += new System.EventHandler(this.labelHost_Click);
			// 
			// labelHostCaption
			// 
			this.labelHostCaption.AutoSize = true;
			this.labelHostCaption.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
			this.labelHostCaption.Location = new System.Drawing.Point(43, 42);
			this.labelHostCaption.Name = "labelHostCaption";
			this.labelHostCaption.Size = new System.Drawing.Size(32, 13);
			this.labelHostCaption.TabIndex = 10;
			this.labelHostCaption.Text = "Host:";
			// 
			// buttonKuldes
			// 
			this.buttonKuldes.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
			this.buttonKuldes.ForeColor = System.Drawing.Color.Red;
			this.buttonKuldes.Location = new System.Drawing.Point(18, 16);
			this.buttonKuldes.Name = "buttonKuldes";
			this.buttonKuldes.Size = new System.Drawing.Size(256, 23);
			this.buttonKuldes.TabIndex = 8;
			this.buttonKuldes.Text = "AZONNALI Küldés / Fogadás";
			this.buttonKuldes.UseVisualStyleBackColor = true;
			this.buttonKuldes.Click += new System.EventHandler(this.buttonKuldes_Click);
			// 
			// textBoxEredmeny
			// 
			this.textBoxEredmeny.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.textBoxEredmeny.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
			this.textBoxEredmeny.Location = new System.Drawing.Point(18, 83);
			this.textBoxEredmeny.Multiline = true;
			this.textBoxEredmeny.Name = "textBoxEredmeny";
			this.textBoxEredmeny.Size = new System.Drawing.Size(337, 437);
			this.textBoxEredmeny.TabIndex = 9;
			// 
			// timerMain
			// 
			this.timerMain.Tick += new System.EventHandler(this.timerMain_Tick);
			// 
			// timerJelenlet
			// 
			this.timerJelenlet.Tick += new System.EventHandler(this.timerJelenlet_Tick);
			// 
			// notifyIconMain
			// 
			this.notifyIconMain.ContextMenuStrip = this.contextMenuStripSmallIcon;
			this.notifyIconMain.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIconMain.Icon")));
			this.notifyIconMain.Text = "Online Számla";
			this.notifyIconMain.Visible = true;
			// 
			// contextMenuStripSmallIcon
			// 
			this.contextMenuStripSmallIcon.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItemRestore,
            this.toolStripSeparator1,
            this.toolStripMenuItemExit});
			this.contextMenuStripSmallIcon.Name = "contextMenuStripSmallIcon";
			this.contextMenuStripSmallIcon.Size = new System.Drawing.Size(187, 54);
			// 
			// toolStripMenuItemRestore
			// 
			this.toolStripMenuItemRestore.Name = "toolStripMenuItemRestore";
			this.toolStripMenuItemRestore.Size = new System.Drawing.Size(186, 22);
			this.toolStripMenuItemRestore.Text = "Ablak megjelenítése";
			this.toolStripMenuItemRestore.Click += new System.EventHandler(this.toolStripMenuItemRestore_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(183, 6);
			// 
			// toolStripMenuItemExit
			// 
			this.toolStripMenuItemExit.Name = "toolStripMenuItemExit";
			this.toolStripMenuItemExit.Size = new System.Drawing.Size(186, 22);
			this.toolStripMenuItemExit.Text = "Kilépés a programból";
			this.toolStripMenuItemExit.Click += new System.EventHandler(this.toolStripMenuItemExit_Click);
			// 
			// labelProgram
			// 
			this.labelProgram.AutoSize = true;
			this.labelProgram.Location = new System.Drawing.Point(277, 55);
			this.labelProgram.Name = "labelProgram";
			this.labelProgram.Size = new System.Drawing.Size(68, 13);
			this.labelProgram.TabIndex = 16;
			this.labelProgram.Text = "labelProgram";
			// 
			// labelProgramCaption
			// 
			this.labelProgramCaption.AutoSize = true;
			this.labelProgramCaption.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
			this.labelProgramCaption.Location = new System.Drawing.Point(222, 55);
			this.labelProgramCaption.Name = "labelProgramCaption";
			this.labelProgramCaption.Size = new System.Drawing.Size(49, 13);
			this.labelProgramCaption.TabIndex = 15;
			this.labelProgramCaption.Text = "Program:";
			// 
			// FormMain
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(372, 537);
			this.Controls.Add(this.labelProgram);
			this.Controls.Add(this.labelProgramCaption);
			this.Controls.Add(this.AdoszamButton);
			this.Controls.Add(this.labelDatabase);
			this.Controls.Add(this.labelDatabaseCaption);
			this.Controls.Add(this.labelHost);
			this.Controls.Add(this.labelHostCaption);
			this.Controls.Add(this.buttonKuldes);
			this.Controls.Add(this.textBoxEredmeny);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "FormMain";
			this.Text = "Soltetor Online Számla Rendszer V2";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormMain_FormClosing);
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormMain_FormClosed);
			this.Load += new System.EventHandler(this.FormMain_Load);
			this.contextMenuStripSmallIcon.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
