/*
 * A tray application that watches a configured directory for trigger files, reads each file's text
 * as command-line arguments, and runs a configured executable with them. Watcher events go to
 * StartSybedorBatch, which reads the file (retrying on IO errors), adds the arguments to the
 * history menu, renames the trigger file and queues both the renamed path and the arguments.
 * RunSybedorBatch starts a process only while no batch is flagged as running. When the process
 * exits, SybedorProcess_Exited deletes the oldest renamed trigger, turns watcher events back on
 * and starts the next queued arguments.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Collections.Generic;
using MeltaVio;

namespace SybedorServer
{
	public class MainForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Loaded from Communic.cfg beside the executable; it supplies the trigger directory,
		/// filter, executable name and the history and retry settings.
		/// </summary>
		private Belrovik.Sybedor.Communication.Configuration Config;
		private NotifyIcon SybedorNotifyIcon;
		private MenuItem BreakCurrentBatchMenuItem;
		private FileSystemWatcher SybedorFileSystemWatcher;
		/// <summary>
		/// ArgumentsQueue holds argument strings waiting to run; TriggerFilesQueue holds renamed
		/// trigger paths, one of which is dequeued and deleted on each process exit.
		/// </summary>
		Queue<String> ArgumentsQueue = new Queue<string>();
		/// <summary>
		/// Holds the most recent arguments, capped at HistoryQueueLimit and shown newest first in
		/// the history submenu.
		/// </summary>
		Queue<String> ArgumentsHistoryQueue = new Queue<string>();
		Queue<String> TriggerFilesQueue = new Queue<string>();
		/// <summary>
		/// Set once a process starts and cleared in SybedorProcess_Exited; while it is set,
		/// RunSybedorBatch leaves queued arguments waiting.
		/// </summary>
		bool SybedorBatchRunning = false;
		bool FirstHide = true;
		/// <summary>
		/// Retry state for reading a locked trigger file; both fields are reset after a successful
		/// read or once MaxRetryCount is reached.
		/// </summary>
		bool DoRetry = false;
		int RetryCount = 0;
		/// <summary>
		/// These defaults stay in effect if the config lookups throw; because the settings are read
		/// in order, one failed read leaves all later ones at their defaults.
		/// </summary>
		int RetryWaitTime = 100;
		int MaxRetryCount = 10;
		private MenuItem BatchHistoryMenuItem;
		private int HistoryQueueLimit = 10;

		public MainForm()
		{
			// Relative paths then resolve against the executable's folder.
			Environment.CurrentDirectory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
					this.SybedorNotifyIcon.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Also re-run by ShowSettings; both file paths swap the module name inside the full
		/// executable path, e.g. C:\App\Server.exe becomes C:\App\Communic.cfg.
		/// </summary>
		private void InitializeComponent()
		{
			this.Config = new Belrovik.Sybedor.Communication.Configuration( Process.GetCurrentProcess().MainModule.FileName.Replace( Process.GetCurrentProcess().MainModule.ModuleName, "Communic.cfg" ) );
			this.Config.MergeConfiguration();
			Localization.Instance.LoadLocalization( Process.GetCurrentProcess().MainModule.FileName.Replace( Process.GetCurrentProcess().MainModule.ModuleName, this.Config.GetSetting("Localizations/@ActualFile") ) );
			this.components = new System.ComponentModel.Container();
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Text = "Sybedor server";
			this.ShowInTaskbar = false;
			this.CenterToScreen();
			this.Activated += new EventHandler(MainForm_Activated);

			this.SybedorNotifyIcon = new NotifyIcon();
			SybedorNotifyIcon.Text = Localization.Instance.Localize("Server.Title");
			SybedorNotifyIcon.Visible = true;
			SybedorNotifyIcon.Icon = new System.Drawing.Icon( this.GetType(), "SybedorServer.ico" );
			ContextMenu contextMenu = new ContextMenu();
			contextMenu.MenuItems.Add(Localization.Instance.Localize("Server.Settings") , ShowSettings);
			BreakCurrentBatchMenuItem = new MenuItem(Localization.Instance.Localize("Server.BreakCurrentBatch") , BreakCurrentBatch);
			BreakCurrentBatchMenuItem.Enabled = false;
			contextMenu.MenuItems.Add( BreakCurrentBatchMenuItem );
			BatchHistoryMenuItem = new MenuItem(Localization.Instance.Localize("Server.BatchHistory"));
			BatchHistoryMenuItem.Enabled = false;
			contextMenu.MenuItems.Add( BatchHistoryMenuItem );
			contextMenu.MenuItems.Add(Localization.Instance.Localize("Server.Exit") , SybedorNotifyIcon_Exit);
			SybedorNotifyIcon.ContextMenu = contextMenu;

			try
			{
				HistoryQueueLimit = Config.GetSettingInt("Server/@HistoryCount");
				RetryWaitTime = Config.GetSettingInt("Server/@RetryWaitTime");
				MaxRetryCount = Config.GetSettingInt("Server/@MaxRetryCount");
			}
			catch( Exception )
			{
			}
			this.SetTrigger();
		}
		#endregion

		private void MainForm_Activated( object sender, EventArgs e )
		{
			if( this.FirstHide )
			{
				// Hides the form on its first activation only, so the application lives in the
				// tray.
				this.Hide();
			}
			FirstHide = false;
		}

		/// <summary>
		/// The watcher is created only if the directory exists; otherwise a warning is shown and no
		/// events arrive. SynchronizingObject raises the events on the UI thread, so the handlers
		/// can touch the menus and queues directly.
		/// </summary>
		private void SetTrigger()
		{
			if( Directory.Exists( Config.GetSetting("Server/@TriggerDirectory") ) )
			{
				this.SybedorFileSystemWatcher = new FileSystemWatcher();
				this.SybedorFileSystemWatcher.SynchronizingObject = this;
				this.SybedorFileSystemWatcher.Path = Config.GetSetting("Server/@TriggerDirectory");
				this.SybedorFileSystemWatcher.IncludeSubdirectories = false;
				this.SybedorFileSystemWatcher.Filter = Config.GetSetting("Server/@TriggerFilter");
				this.SybedorFileSystemWatcher.EnableRaisingEvents = true;
				this.SybedorFileSystemWatcher.Created += new FileSystemEventHandler( SybedorFileSystemWatcher_Created );
				this.SybedorFileSystemWatcher.Changed += new FileSystemEventHandler( SybedorFileSystemWatcher_Changed );
				this.SybedorFileSystemWatcher.Renamed += new RenamedEventHandler( SybedorFileSystemWatcher_Renamed );
			}
			else
			{
				MessageBox.Show("Trigger directory '" + Config.GetSetting("Server/@TriggerDirectory") + "' does not exists!", "Warning");
			}
		}

		/// <summary>
		/// Created, Changed and Renamed all take the same path, marked as a fresh event.
		/// </summary>
		private void SybedorFileSystemWatcher_Renamed( object sender, RenamedEventArgs e )
		{
			this.StartSybedorBatch( e.FullPath, true );
		}

		private void SybedorFileSystemWatcher_Changed( object sender, FileSystemEventArgs e )
		{
			this.StartSybedorBatch( e.FullPath, true );
		}

		private void SybedorFileSystemWatcher_Created( object sender, FileSystemEventArgs e )
		{
			this.StartSybedorBatch( e.FullPath, true );
		}

		private void StartSybedorBatch( String triggerFile, bool isRaised )
		{
			try
			{
				// While events are off (a file is being handled or a batch is running), the call
				// returns without queuing anything.
				if( !SybedorFileSystemWatcher.EnableRaisingEvents )
				{
					return;
				}
				// A fresh event cancels any pending retry; a retry call continues only if DoRetry
				// is still set.
				if( isRaised )
				{
					DoRetry = false;
				}
				else
				{
					if( !DoRetry )
					{
						return;
					}
				}

				if( File.Exists( triggerFile ) )
				{
					String arguments;
					try
					{
						arguments = File.ReadAllText( triggerFile );

						BuildBatchHistoryMenu( arguments );
						// Turning events off keeps the rename and any further change events for
						// this file from starting it again.
						SybedorFileSystemWatcher.EnableRaisingEvents = false;
					}
					catch( IOException ex )
					{
						// For an IOException such as a sharing violation, the method waits
						// RetryWaitTime ms and calls itself again; with the defaults that is 10
						// tries of 100 ms before the error is reported.
						if( RetryCount < MaxRetryCount )
						{
							DoRetry = true;
							RetryCount++;
							System.Threading.Thread.CurrentThread.Join( RetryWaitTime );
							this.StartSybedorBatch( triggerFile, false );
							return;
						}
						else
						{
							DoRetry = false;
							RetryCount = 0;
							ErrorMessage.Write("File '" + triggerFile + "' cannot be accessed.", ex);
							return;
						}
					}
					DoRetry = false;
					RetryCount = 0;
					// The renamed path is queued so that SybedorProcess_Exited can delete it after
					// the batch ends.
					TriggerFilesQueue.Enqueue( RenameTriggerFile( triggerFile ) );
					ArgumentsQueue.Enqueue( arguments );
					this.RunSybedorBatch();
				}
			}
			catch( Exception ex )
			{
				ErrorMessage.Write( ex );
				// Turns events back on so later triggers are still seen after a failure, such as a
				// rename error.
				this.SybedorFileSystemWatcher.EnableRaisingEvents = true;
				// a trigger that was not renamed is not in the queue
				if( this.TriggerFilesQueue.Count > 0 && !File.Exists( triggerFile ) )
			    {
					this.TriggerFilesQueue.Dequeue();
			    }
			
			}
		}

		private void RunSybedorBatch()
		{
			// A batch is already running, so the arguments stay queued until SybedorProcess_Exited
			// picks them up.
			if( SybedorBatchRunning )
			{
				return;
			}
			String arguments = ArgumentsQueue.Dequeue().Trim();
			// The executable is looked up inside the trigger directory, which is also the working
			// directory.
			ProcessStartInfo pi = new ProcessStartInfo( Config.GetSetting("Server/@TriggerDirectory") + "/" + Config.GetSetting("Server/@Execute") );
			pi.ErrorDialog = true;
			pi.CreateNoWindow = false;
			pi.Arguments = arguments;
			pi.WorkingDirectory = Config.GetSetting("Server/@TriggerDirectory");
			// An "-e" anywhere in the arguments hides the process window.
			if( arguments.IndexOf( "-e" ) > -1 )
			{
				pi.WindowStyle = ProcessWindowStyle.Hidden;
			}

			SybedorProcess = new Process();
			this.SybedorProcess.SynchronizingObject = this;
			this.SybedorProcess.StartInfo = pi;
			this.SybedorProcess.EnableRaisingEvents = true;
			this.SybedorProcess.Exited += new EventHandler( SybedorProcess_Exited );
			this.SybedorProcess.Start();
			SybedorBatchRunning = true;
			this.SybedorProcess.PriorityClass = ProcessPriorityClass.RealTime;
			BreakCurrentBatchMenuItem.Enabled = true;
		}

		Process SybedorProcess;

		private void SybedorProcess_Exited( object sender, EventArgs e )
		{
			BreakCurrentBatchMenuItem.Enabled = false;
			((Process) sender).Dispose();
			SybedorProcess = null;

			SybedorBatchRunning = false;
			try
			{
				if( this.TriggerFilesQueue.Count > 0 )
				{
					String file = this.TriggerFilesQueue.Dequeue();
					if( File.Exists( file ) )
					{
						File.Delete( file );
					}
				}
			}
			catch( Exception ex )
			{
				ErrorMessage.Write( ex );
			}
			finally
			{
				// The watcher is null when the trigger directory did not exist.
				if( this.SybedorFileSystemWatcher != null )
				{
					SybedorFileSystemWatcher.EnableRaisingEvents = true;
				}
			}

			// Chains to the next queued arguments, so queued batches run one after another.
			if( this.ArgumentsQueue.Count > 0 )
			{
				this.RunSybedorBatch();
			}
		}

		private void BreakCurrentBatch( object sender, EventArgs e )
		{
			this.SybedorProcess.Kill();
			this.SybedorProcess.WaitForExit();
			this.SybedorProcess = null;
			BreakCurrentBatchMenuItem.Enabled = false;
		}

		//replaces the last character of the file extension with '$' (a file without one gets the extension '$')
		private String RenameTriggerFile( String triggerFile )
		{
			String oldExt = Path.GetExtension( triggerFile );
			// Example: "job.trg" becomes "job.tr$".
			String newExt = oldExt.Substring( 0, Math.Max( oldExt.Length-1, 0 ) ) + "$";
			String newFilename = Path.ChangeExtension( triggerFile, newExt );
			try
			{
				if( File.Exists( newFilename ) )
				{
					// File.Move throws if the destination exists, so a leftover renamed file is
					// removed first.
					File.Delete( newFilename );
				}
				File.Move( triggerFile, newFilename );
			}
			catch( IOException ioException )
			{
				// The wrapped exception reaches the outer catch in StartSybedorBatch, which turns
				// watcher events back on.
				throw Belrovik.Sybedor.Communication.SybedorException.Throw( "Cannot rename file '" + triggerFile + "'", ioException, "99" );
			}
			return newFilename;
		}

		private void ShowSettings( object sender, EventArgs e )
		{
			SettingsForm settings = new SettingsForm();
			if( settings.ShowDialog() == DialogResult.OK )
			{
				// Everything is rebuilt from the reloaded config; the old icon and watcher are
				// disposed first, so no second tray icon or watcher remains.
				this.Config.Reload();
				this.SybedorNotifyIcon.Dispose();
				if( this.SybedorFileSystemWatcher != null )
				{
					this.SybedorFileSystemWatcher.Dispose();
				}
				this.InitializeComponent();
			}
		}

		private void SybedorNotifyIcon_Exit( object sender, EventArgs e )
		{
			this.Close();
		}

		/// <summary>
		/// Example with a limit of 2 and arguments a, b, c: the queue holds b, c, and the menu
		/// lists "01. c" then "02. b".
		/// </summary>
		private void BuildBatchHistoryMenu( String newArguments )
		{
			ArgumentsHistoryQueue.Enqueue( newArguments );
			if( ArgumentsHistoryQueue.Count > HistoryQueueLimit )
			{
				this.ArgumentsHistoryQueue.Dequeue();
			}
			List<String> args = new List<String>();
			args.AddRange( ArgumentsHistoryQueue );
			args.Reverse();

			BatchHistoryMenuItem.MenuItems.Clear();
			int i = 1;
			foreach( var argument in args )
			{
				MenuItem mi = new MenuItem();
				mi.Text = i.ToString( "00" ) + ". " + argument;
				mi.Tag = argument;
				mi.Click += new EventHandler( RunBatchHistory );
				BatchHistoryMenuItem.MenuItems.Add( mi );
				i++;
			}
			if( BatchHistoryMenuItem.MenuItems.Count > 0 )
			{
				BatchHistoryMenuItem.Enabled = true;
				BatchHistoryMenuItem.MenuItems.Add("-");
				MenuItem clearHistory = new MenuItem(Localization.Instance.Localize("Server.ClearBatchHistory"), ClearBatchHistory);
				BatchHistoryMenuItem.MenuItems.Add( clearHistory );
			}
			else
			{
				BatchHistoryMenuItem.Enabled = false;
			}
		}

		private void RunBatchHistory( object sender, EventArgs e )
		{
			MenuItem mi = (MenuItem) sender;
			// Re-running queues the arguments without a trigger file and adds them to the history
			// again, so they show at the top; they start at once unless a batch is running.
			ArgumentsQueue.Enqueue( mi.Tag.ToString() );
			this.BuildBatchHistoryMenu( mi.Tag.ToString() );
			RunSybedorBatch();
		}

		private void ClearBatchHistory( object sender, EventArgs e )
		{
			// Only the history is cleared; arguments already queued still run.
			this.ArgumentsHistoryQueue.Clear();
			this.BatchHistoryMenuItem.MenuItems.Clear();
			this.BatchHistoryMenuItem.Enabled = false;
		}

	}
}
